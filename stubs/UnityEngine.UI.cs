// Stand-in for Unity's UI controls: plain replacements that keep a value and raise their events
// when it changes, so a test or the example can act as the user does.
using UnityEngine.Events;

namespace UnityEngine.UI {
	public class Text : Component {
		public string text;
		public int fontSize;
		public TextAnchor alignment;
	}

	public class LayoutElement : Component {
		public float minHeight, preferredHeight, minWidth, preferredWidth;
	}

	public class Button : Component {
		public readonly UnityEvent onClick = new UnityEvent();
	}

	public class Toggle : Component {
		public readonly UnityEvent<bool> onValueChanged = new UnityEvent<bool>();
		bool value;
		public bool isOn {
			get => value;
			set {
				if (this.value == value) return;
				this.value = value;
				onValueChanged.Invoke(value);
			}
		}
	}

	public class Slider : Component {
		public readonly UnityEvent<float> onValueChanged = new UnityEvent<float>();
		public float minValue, maxValue = 1f;
		float current;
		public float value {
			get => current;
			set {
				value = Mathf.Clamp(value, minValue, maxValue);
				if (current == value) return;
				current = value;
				onValueChanged.Invoke(value);
			}
		}
	}
}
