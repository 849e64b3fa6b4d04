/*
 * Writes tagged errors and plain messages to the host's log.
 */
namespace Fendatro {
	public static class Log {
		public static void e(string tag, string msg) {
			SuperController.LogError(tag + " " + msg);
		}

		public static void u(string msg) {
			SuperController.LogMessage(msg);
		}
	}
}
