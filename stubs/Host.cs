// Stand-in for the host program's plug-in API: a plain scene of atoms, storables, params bound to
// UI controls, the plug-in manager, file access and asset bundles. The members marked "host side"
// do the host's part for the example and the tests.
using MVR.FileManagementSecure;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;

public class SuperController {
	public static SuperController singleton;
	public Action<Atom> onAtomAddedHandlers, onAtomRemovedHandlers;
	public Action<string, string> onAtomUIDRenameHandlers;
	public Action onSceneLoadedHandlers;
	public string currentLoadDir;
	readonly List<Atom> atoms = new List<Atom>();

	// Host side: an empty scene.
	public SuperController() {
		singleton = this;
		Engine.Reset();
	}

	public List<Atom> GetAtoms() => atoms.ToList();
	public List<string> GetAtomUIDs() => atoms.Select(a => a.uid).ToList();
	public Atom GetAtomByUid(string uid) => atoms.Find(a => a.uid == uid);
	public JSONNode LoadJSON(string path) => JSON.Parse(FileManagerSecure.ReadAllText(path));
	/// <summary>
	/// Prints to the console here, while the host shows errors in its own error log.
	/// </summary>
	public static void LogError(string message) => Console.WriteLine("error: " + message);
	public static void LogMessage(string message) => Console.WriteLine("message: " + message);

	// Host side: builds an atom of the type, with a Person's controllers and clothing selector.
	public Atom AddAtom(string type, string uid) {
		var atom = new GameObject(uid).AddComponent<Atom>();
		atom.type = type;
		atom.uid = uid;
		AddStorable<MVRPluginManager>(atom, "PluginManager", default);
		Child(atom.transform, "collider").AddComponent<Collider>();
		if (type == "Person") {
			AddStorable<FreeControllerV3>(atom, "hipControl", new Vector3(0f, 1f, 0f));
			AddStorable<FreeControllerV3>(atom, "lFootControl", new Vector3(-0.1f, 0.1f, 0f));
			AddStorable<FreeControllerV3>(atom, "rFootControl", new Vector3(0.1f, 0.1f, 0f));
			AddStorable<FreeControllerV3>(atom, "lToeControl", new Vector3(-0.1f, 0.02f, 0.15f));
			AddStorable<FreeControllerV3>(atom, "rToeControl", new Vector3(0.1f, 0.02f, 0.15f));
			Child(atom.transform, "geometry").AddComponent<DAZCharacterSelector>();
		}
		atoms.Add(atom);
		atom.containingAtom = atom;
		onAtomAddedHandlers?.Invoke(atom);
		return atom;
	}

	static GameObject Child(Transform parent, string name) {
		var go = new GameObject(name);
		go.transform.SetParent(parent);
		return go;
	}

	static void AddStorable<T>(Atom atom, string storeId, Vector3 at) where T : JSONStorable {
		var go = Child(atom.transform, storeId);
		go.transform.localPosition = at;
		var storable = go.AddComponent<T>();
		storable.storeId = storeId;
		storable.containingAtom = atom;
		atom.RegisterAdditionalStorable(storable);
		if (storable is FreeControllerV3) Child(go.transform, "control").AddComponent<Collider>();
	}

	// Host side.
	public void RemoveAtom(Atom atom) {
		atoms.Remove(atom);
		onAtomRemovedHandlers?.Invoke(atom);
		UnityEngine.Object.Destroy(atom.gameObject);
	}

	// Host side.
	public void RenameAtom(Atom atom, string uid) {
		var old = atom.uid;
		atom.uid = atom.name = uid;
		onAtomUIDRenameHandlers?.Invoke(old, uid);
	}

	// Host side: a scene loaded from loadDir.
	public void LoadScene(string loadDir) {
		currentLoadDir = loadDir;
		onSceneLoadedHandlers?.Invoke();
	}
}

public class Atom : MonoBehaviour {
	public string type, uid;
	public Atom containingAtom;
	public Transform reParentObject;
	readonly Dictionary<string, JSONStorable> storables = new Dictionary<string, JSONStorable>();
	JSONClass last;

	public List<string> GetStorableIDs() => storables.Keys.ToList();
	public JSONStorable GetStorableByID(string storeId) => storables.GetValueOrDefault(storeId);
	public void RegisterAdditionalStorable(JSONStorable storable) => storables[storable.storeId] = storable;
	public void UnregisterAdditionalStorable(JSONStorable storable) => storables.Remove(storable.storeId);

	public void RestoreFromLast(JSONStorable storable) {
		if (last != null && last.HasKey(storable.storeId)) storable.RestoreFromJSON(last[storable.storeId].AsObject);
	}

	// Host side: a saved scene's part for this atom, by storeId; kept for RestoreFromLast.
	public void Restore(JSONClass byStoreId) {
		last = byStoreId;
		foreach (var storable in storables.Values.ToList()) RestoreFromLast(storable);
	}
}

public class JSONStorable : MonoBehaviour {
	public string storeId;
	public Atom containingAtom;
	readonly List<JSONStorableParam> registered = new List<JSONStorableParam>();

	public void RegisterFloat(JSONStorableFloat param) => registered.Add(param);
	public void RegisterBool(JSONStorableBool param) => registered.Add(param);
	public void RegisterStringChooser(JSONStorableStringChooser param) => registered.Add(param);

	public virtual void RestoreFromJSON(JSONClass jc, bool restorePhysical = true, bool restoreAppearance = true, JSONArray presetAtoms = null, bool setMissingToDefault = true) {
		foreach (var param in registered) param.Restore(jc, setMissingToDefault);
	}
}

public abstract class JSONStorableParam {
	public string name;
	internal abstract void Restore(JSONClass jc, bool setMissingToDefault);
}

// A param's value, its default and callback; the bound control follows the value and the value
// follows the control, and null unbinds it.
public abstract class JSONStorableValue<T> : JSONStorableParam {
	public Action<T> setCallbackFunction;
	protected T defaultVal, value;

	public T val {
		get => value;
		set {
			value = Constrain(value);
			if (Equals(this.value, value)) return;
			valNoCallback = value;
			setCallbackFunction?.Invoke(value);
		}
	}

	public T valNoCallback {
		set {
			this.value = value;
			Show();
		}
	}

	protected virtual T Constrain(T v) => v;
	protected abstract void Show();
	protected abstract T Read(JSONNode node);
	protected void SetVal(T v) => val = v;

	internal override void Restore(JSONClass jc, bool setMissingToDefault) {
		if (jc.HasKey(name)) val = Read(jc[name]);
		else if (setMissingToDefault) val = defaultVal;
	}
}

public class JSONStorableFloat : JSONStorableValue<float> {
	readonly float min, max;
	readonly bool constrain;
	Slider bound;

	/// <summary>
	/// interactable is ignored in this stub; the host's param uses it for whether its control can
	/// be changed.
	/// </summary>
	public JSONStorableFloat(string paramName, float startingValue, float minValue, float maxValue, bool constrain = true, bool interactable = true) {
		name = paramName;
		defaultVal = value = startingValue;
		min = minValue;
		max = maxValue;
		this.constrain = constrain;
	}

	public Slider slider {
		get => bound;
		set {
			bound?.onValueChanged.RemoveListener(SetVal);
			bound = value;
			if (value == null) return;
			value.minValue = min;
			value.maxValue = max;
			Show();
			value.onValueChanged.AddListener(SetVal);
		}
	}

	protected override float Constrain(float v) => constrain ? Mathf.Clamp(v, min, max) : v;
	protected override void Show() { if (bound != null) bound.value = value; }
	protected override float Read(JSONNode node) => node.AsFloat;
}

public class JSONStorableBool : JSONStorableValue<bool> {
	Toggle bound;

	public JSONStorableBool(string paramName, bool startingValue) {
		name = paramName;
		defaultVal = value = startingValue;
	}

	public Toggle toggle {
		get => bound;
		set {
			bound?.onValueChanged.RemoveListener(SetVal);
			bound = value;
			Show();
			bound?.onValueChanged.AddListener(SetVal);
		}
	}

	protected override void Show() { if (bound != null) bound.isOn = value; }
	protected override bool Read(JSONNode node) => node.AsBool;
}

public class JSONStorableStringChooser : JSONStorableValue<string> {
	public delegate void SetStringCallback(string val);
	List<string> choiceList;
	UIPopup bound;

	/// <summary>
	/// displayName is ignored in this stub; the host uses it as the label shown for the chooser.
	/// </summary>
	public JSONStorableStringChooser(string paramName, List<string> choicesList, string startingValue, string displayName, SetStringCallback callback = null) {
		name = paramName;
		choiceList = choicesList;
		defaultVal = value = startingValue;
		if (callback != null) setCallbackFunction = callback.Invoke;
	}

	public List<string> choices {
		get => choiceList;
		set {
			choiceList = value;
			Show();
		}
	}

	public UIPopup popup {
		get => bound;
		set {
			if (bound != null) bound.onValueChangeHandlers -= SetVal;
			bound = value;
			Show();
			if (bound != null) bound.onValueChangeHandlers += SetVal;
		}
	}

	protected override void Show() {
		if (bound == null) return;
		bound.popupValues = (choiceList ?? new List<string>()).ToArray();
		bound.displayPopupValues = bound.popupValues.ToArray();
		bound.currentValueNoCallback = value;
	}

	protected override string Read(JSONNode node) => node.Value;
}

public class MVRScript : JSONStorable {
	public MVRPluginManager manager;
	public Transform UITransform;
	public JSONStorableBool enabledJSON;
	protected readonly List<Transform> leftUIElements = new List<Transform>(), rightUIElements = new List<Transform>();
	protected readonly Dictionary<UIDynamicPopup, JSONStorableStringChooser> popupToJSONStorableStringChooser = new Dictionary<UIDynamicPopup, JSONStorableStringChooser>();

	public virtual void Init() { }

	// Makes a control of the prefab's kind on the plug-in's panel.
	public Transform CreateUIElement(Transform prefab, bool rightSide) {
		var go = new GameObject(prefab.name);
		go.AddComponent<LayoutElement>();
		go.AddComponent(prefab.GetComponent<UIDynamic>().GetType());
		go.transform.SetParent(UITransform);
		(rightSide ? rightUIElements : leftUIElements).Add(go.transform);
		return go.transform;
	}

	T Create<T>(Transform prefab, bool rightSide) where T : UIDynamic => CreateUIElement(prefab, rightSide).GetComponent<T>();
	public UIDynamic CreateSpacer(bool rightSide = false) => Create<UIDynamic>(manager.configurableSpacerPrefab, rightSide);

	public UIDynamicButton CreateButton(string label, bool rightSide = false) {
		var button = Create<UIDynamicButton>(manager.configurableButtonPrefab, rightSide);
		button.label = label;
		return button;
	}

	public UIDynamicSlider CreateSlider(JSONStorableFloat jsf, bool rightSide = false) {
		var slider = Create<UIDynamicSlider>(manager.configurableSliderPrefab, rightSide);
		jsf.slider = slider.slider;
		return slider;
	}

	public UIDynamicToggle CreateToggle(JSONStorableBool jsb, bool rightSide = false) {
		var toggle = Create<UIDynamicToggle>(manager.configurableTogglePrefab, rightSide);
		toggle.label = jsb.name;
		jsb.toggle = toggle.toggle;
		return toggle;
	}

	public UIDynamicPopup CreatePopup(JSONStorableStringChooser jsc, bool rightSide = false) {
		var popup = Create<UIDynamicPopup>(manager.configurablePopupPrefab, rightSide);
		jsc.popup = popup.popup;
		return popup;
	}

	/// <summary>
	/// Gives a plain popup in this stub, unlike the host, whose filterable popup adds a filter
	/// field.
	/// </summary>
	public UIDynamicPopup CreateFilterablePopup(JSONStorableStringChooser jsc, bool rightSide = false) => CreatePopup(jsc, rightSide);
}

public class MVRPluginManager : JSONStorable {
	public readonly Transform configurableTogglePrefab = Prefab<UIDynamicToggle>(), configurableButtonPrefab = Prefab<UIDynamicButton>(),
		configurableSliderPrefab = Prefab<UIDynamicSlider>(), configurablePopupPrefab = Prefab<UIDynamicPopup>(),
		configurableTextFieldPrefab = Prefab<UIDynamicTextField>(), configurableSpacerPrefab = Prefab<UIDynamic>();
	readonly JSONClass plugins = new JSONClass();
	int count;

	static Transform Prefab<T>() where T : UIDynamic {
		var go = new GameObject(typeof(T).Name);
		go.SetActive(false);
		go.AddComponent<T>();
		return go.transform;
	}

	public JSONClass GetJSON() {
		var jc = new JSONClass();
		jc["plugins"] = plugins;
		return jc;
	}

	// Host side: loads the plug-in from path, its panel closed, then calls Init.
	public T AddPlugin<T>(string path) where T : MVRScript {
		var id = "plugin#" + count++;
		plugins[id] = path;
		var go = new GameObject(id);
		go.transform.SetParent(transform);
		var panel = new GameObject("UI");
		panel.SetActive(false);
		panel.transform.SetParent(go.transform);
		var plugin = go.AddComponent<T>();
		plugin.storeId = id + "_" + typeof(T).Name;
		plugin.containingAtom = containingAtom;
		plugin.manager = this;
		plugin.UITransform = panel.transform;
		plugin.enabledJSON = new JSONStorableBool("enabled", true) { setCallbackFunction = v => plugin.enabled = v };
		containingAtom.RegisterAdditionalStorable(plugin);
		plugin.Init();
		return plugin;
	}

	// Host side.
	public void RemovePlugin(MVRScript plugin) {
		containingAtom.UnregisterAdditionalStorable(plugin);
		UnityEngine.Object.Destroy(plugin.gameObject);
	}
}

public class UIDynamic : MonoBehaviour {
	public float height;
}

public class UIDynamicButton : UIDynamic {
	public Button button;
	Text buttonText;
	public string label { get => buttonText.text; set => buttonText.text = value; }
	void Awake() {
		button = gameObject.AddComponent<Button>();
		buttonText = gameObject.AddComponent<Text>();
	}
}

public class UIDynamicToggle : UIDynamic {
	public Toggle toggle;
	public string label;
	void Awake() => toggle = gameObject.AddComponent<Toggle>();
}

public class UIDynamicSlider : UIDynamic {
	public Slider slider;
	void Awake() => slider = gameObject.AddComponent<Slider>();
}

public class UIDynamicPopup : UIDynamic {
	public UIPopup popup;
	public float popupPanelHeight, labelWidth;
	void Awake() => popup = gameObject.AddComponent<UIPopup>();
}

public class UIDynamicTextField : UIDynamic {
	public Text UItext;
	public string text { get => UItext.text; set => UItext.text = value; }
	void Awake() => UItext = gameObject.AddComponent<Text>();
}

public class UIPopup : MonoBehaviour {
	public delegate void OnValueChange(string value);
	public OnValueChange onValueChangeHandlers;
	public Transform popupPanel;
	public string[] popupValues = new string[0], displayPopupValues = new string[0];
	string value;

	void Awake() {
		popupPanel = new GameObject("popupPanel").transform;
		popupPanel.SetParent(transform);
	}

	public int numPopupValues {
		get => popupValues.Length;
		set {
			Array.Resize(ref popupValues, value);
			Array.Resize(ref displayPopupValues, value);
		}
	}

	public void setPopupValue(int index, string text) => popupValues[index] = text;
	public void setDisplayPopupValue(int index, string text) => displayPopupValues[index] = text;
	public string currentValueNoCallback { set => this.value = value; }

	// What the user picks.
	public string currentValue {
		get => value;
		set {
			if (this.value == value) return;
			this.value = value;
			onValueChangeHandlers?.Invoke(value);
		}
	}
}

public class FreeControllerV3 : JSONStorable { }

public class DAZCharacterSelector : JSONStorable {
	public DAZClothingItem[] clothingItems => GetComponentsInChildren<DAZClothingItem>();
	public void SetActiveClothingItem(DAZClothingItem item, bool active) => item.gameObject.SetActive(active);

	// Host side: a new item, not worn, with a Collider.
	public DAZClothingItem AddClothingItem(string displayName) {
		var go = new GameObject(displayName);
		go.SetActive(false);
		go.AddComponent<Collider>();
		var item = go.AddComponent<DAZClothingItem>();
		item.displayName = displayName;
		go.transform.SetParent(transform);
		return item;
	}
}

public class DAZClothingItem : MonoBehaviour {
	public string displayName;
	public bool active => gameObject.activeSelf;
}

// Another plug-in that answers the heel plug-in's handshake.
public class FlexIt : MVRScript {
	void HeelAdjustHandShake(JSONStorable from) => SuperController.LogMessage(storeId + " handshake from " + from.storeId);
}

namespace MeshVR {
	public static class AssetLoader {
		public class AssetBundleFromFileRequest {
			public string path;
			public Action<AssetBundleFromFileRequest> callback;
			public AssetBundle assetBundle;
		}

		// Loads at once and calls back; the stand-in bundle is a zip whose entry names are the
		// asset names, and assetBundle stays null when the file is missing.
		public static void QueueLoadAssetBundleFromFile(AssetBundleFromFileRequest request) {
			// Runs on the caller's thread and calls back before returning, unlike the host, which
			// queues the request and calls back on a later frame.
			var file = FileManagerSecure.Local(request.path);
			if (File.Exists(file))
				using (var zip = System.IO.Compression.ZipFile.OpenRead(file))
					request.assetBundle = new AssetBundle(zip.Entries.Select(e => e.FullName).ToArray());
			request.callback(request);
		}

		// Nothing stays open once a bundle is read.
		public static void DoneWithAssetBundleFromFile(string path) { }
	}
}

namespace MVR.FileManagementSecure {
	// Paths are relative to the host's folder; a package path "Pkg:/rest" is AddonPackages/Pkg/rest.
	public static class FileManagerSecure {
		internal static string Local(string path) {
			var i = path.IndexOf(":/");
			return i < 0 ? path : "AddonPackages/" + path.Substring(0, i) + "/" + path.Substring(i + 2);
		}

		public static void CreateDirectory(string path) => Directory.CreateDirectory(Local(path));
		public static bool DirectoryExists(string path) => Directory.Exists(Local(path));
		public static bool FileExists(string path) => File.Exists(Local(path));
		public static string ReadAllText(string path) => File.ReadAllText(Local(path));
		public static void CopyFile(string oldPath, string newPath) => File.Copy(Local(oldPath), Local(newPath), true);
		public static string[] GetFiles(string dir, string pattern) =>
			Directory.GetFiles(Local(dir), pattern).Select(f => dir + "/" + Path.GetFileName(f)).ToArray();
	}
}
