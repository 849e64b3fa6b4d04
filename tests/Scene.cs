using Fendatro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The stand-in and AudioManager hold static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A scene in a fresh host folder: a Person wearing "Heels", whose preset lies in that folder.
public abstract class Scene : IDisposable {
	protected const string presetDir = "Saves/PluginData/Fendatro/HeelAdjust3";
	protected const string heelsPreset = "{\"footRotation\": [\"30\", \"0\", \"0\"], \"heelHeight\": \"0.09\"}";
	protected readonly SuperController host = new SuperController();
	protected readonly StringWriter output = new StringWriter();
	protected readonly Atom person;
	protected readonly DAZClothingItem heels;

	protected Scene() {
		Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
		Console.SetOut(output);
		WriteFile(presetDir + "/Heels.json", heelsPreset);
		person = host.AddAtom("Person", "Person");
		heels = Wear(person, "Heels");
	}

	public void Dispose() {
		foreach (var atom in host.GetAtoms()) host.RemoveAtom(atom);
	}

	protected static void WriteFile(string path, string text) {
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, text);
	}

	protected static DAZClothingItem Wear(Atom atom, string name) {
		var selector = atom.GetComponentInChildren<DAZCharacterSelector>();
		var item = selector.AddClothingItem(name);
		selector.SetActiveClothingItem(item, true);
		return item;
	}

	protected static MVRPluginManager Plugins(Atom atom) => (MVRPluginManager)atom.GetStorableByID("PluginManager");

	// Where the host loads the plug-in from: the test folder, beside the copied bundle.
	protected static readonly string pluginPath = Path.Combine(AppContext.BaseDirectory, "HeelAdjust3.cslist");

	// The plug-in on the atom, started by a few frames.
	protected static HeelAdjust3 Start(Atom atom) {
		var plugin = Plugins(atom).AddPlugin<HeelAdjust3>(pluginPath);
		Frames();
		return plugin;
	}

	protected static void Frames() {
		for (var i = 0; i < 3; i++) Engine.Frame(0.1f);
	}

	protected static Mechanics MechanicsOf(Atom atom) => (Mechanics)atom.GetStorableByID("HeelAdjust3");
	protected static Transform Part(Atom atom, string name) => atom.GetComponentsInChildren<Transform>().First(t => t.name == name);
	protected static float Pitch(Atom atom) => Part(atom, "lFootControl").localEulerAngles.x;
	protected static double Height(Atom atom, string part) => Math.Round(Part(atom, part).localPosition.y, 4);
	protected static T At<T>(HeelAdjust3 plugin, int index) => plugin.uiOrdered[index].GetComponent<T>();
	protected int Count(string text) => output.ToString().Split(text).Length - 1;

	// A heel of the atom touches the collider at 0.2 of speed; true when a step sounded.
	protected bool Sounds(Atom stepper, Collider collider) {
		var before = Count("speaker:");
		Part(stepper, "lHeel").gameObject.SendMessage("OnCollisionEnter", new Collision(collider, new Vector3(0f, 0.2f, 0f)));
		return Count("speaker:") > before;
	}
}
