/*
 * Keeps one heel adjustment per Person atom: Acquire finds the storable registered as
 * "HeelAdjust3" or creates and registers it, and counts its users so that Release tears it down
 * only for the last one. Create registers the params, nearly all of whose callbacks re-run Apply,
 * captures the feet's resting angles and hangs a sphere heel under each foot. When a worn clothing
 * item has a preset named after it, OnClothingItemAdd reads its heel height and foot rotation and
 * re-applies. Apply then pitches the feet, places the heels and lifts the hip or feet by the heel
 * height, but only while the adjustment is active and the item is worn. A heel's
 * FootStepEventHandler plays a clip when it strikes a sound-producing collider.
 */
using MVR.FileManagementSecure;
using SimpleJSON;
using System;
using System.Collections.Generic;
using UnityEngine;


namespace Fendatro {
	// The heel adjustment of one person, shared by every plugin instance that works on the atom.
	public class Mechanics: JSONStorable {
		/// <summary>
		/// Relative to the host's folder; GetScenePackagePresets also appends it to a package
		/// prefix such as "Pkg:/".
		/// </summary>
		internal const string presetDir = "Saves/PluginData/Fendatro/HeelAdjust3";

		/// <summary>
		/// Raised by each Acquire and lowered by each Release; teardown happens when it drops to
		/// zero.
		/// </summary>
		public int userCount;
		internal UIHook ui;
		public readonly AudioManager audio = new AudioManager();
		public event Action<Mechanics> onCurrentItemChanged;

		public JSONStorableBool enabledParam, autoCalculateDeltas, collisionEnabled, clothCollisionEnabled, showColliders, footStepsEnabled;
		public JSONStorableFloat lFootSlopeDelta, rFootSlopeDelta, footSlopeMax, spatialBlend;
		public JSONStorableStringChooser heightAdjustMode;
		public List<JSONStorableParam> storablesOrdered;

		// Preset data of the current item.
		public VectorN footRotation;
		/// <summary>
		/// From the preset's "heelHeight"; Apply uses it both as the heels' downward offset and as
		/// the lift.
		/// </summary>
		public float heelHeight;
		public DAZClothingItem currentItem;

		HeelAdjust3 plugin;
		/// <summary>
		/// Set by Activate and Deactivate; while false, Apply treats the item as not worn.
		/// </summary>
		bool active;
		internal bool footSteps;
		DAZCharacterSelector selector;
		Transform hip;
		/// <summary>
		/// lifted holds the transforms Apply last raised by lift; it starts empty so the first
		/// Apply takes nothing back.
		/// </summary>
		Transform[] feet, toes, lifted = new Transform[0];
		/// <summary>
		/// The feet's local angles captured in Create, put back whenever no item is worn.
		/// </summary>
		Vector3[] feetRotation;
		JSONStorableFloat[] slopeDeltas;
		GameObject[] heels;
		float lift;

		string logTag {
			get { return plugin != null? plugin.logTag: "[HA?]"; }
		}

		/// <summary>
		/// storeId and containingAtom are set before Create, which reads containingAtom, and
		/// registering afterwards lets the next Acquire on the atom find this instance. Example: a
		/// second Acquire on the same atom returns the same instance and userCount becomes 2.
		/// </summary>
		public static Mechanics Acquire(Atom atom) {
			var m = atom.GetStorableByID("HeelAdjust3") as Mechanics;
			if (m == null) {
				m = atom.gameObject.AddComponent<Mechanics>();
				m.storeId = "HeelAdjust3";
				m.containingAtom = atom;
				m.Create();
				atom.RegisterAdditionalStorable(m);
			}
			m.userCount++;
			return m;
		}

		/// <summary>
		/// Expects the atom to hold hipControl and both foot and toe controllers, since Controller
		/// reads the transform of the storable found under each id.
		/// </summary>
		void Create() {
			enabledParam = Bool("enabled", true);
			lFootSlopeDelta = Float("Left Foot Slope Delta", 0f, -30f, 30f);
			rFootSlopeDelta = Float("Right Foot Slope Delta", 0f, -30f, 30f);
			footSlopeMax = Float("Foot Slope Max", 60f, 0f, 90f);
			autoCalculateDeltas = Bool("Auto Calculate Deltas", false);
			heightAdjustMode = new JSONStorableStringChooser("Height Adjust Mode", new List<string> {"Off", "Hip", "Feet"}, "Feet", "Height Adjust Mode") {setCallbackFunction = v => Apply()};
			RegisterStringChooser(heightAdjustMode);
			collisionEnabled = Bool("Heel Collision", true);
			clothCollisionEnabled = Bool("Cloth Collision", true);
			showColliders = Bool("Show Colliders", false);
			footStepsEnabled = Bool("Foot Steps", true);
			// Replaces the Apply callback that Bool set, so toggling foot steps only updates
			// footSteps.
			footStepsEnabled.setCallbackFunction = SetFootStepsEnabled;
			spatialBlend = Float("Spatial Blend", 1f, 0f, 1f);
			RegisterStringChooser(audio.soundLibrary);
			RegisterStringChooser(audio.jsSoundProducers);
			RegisterStringChooser(audio.jsOnlyFromThis);
			RegisterFloat(audio.jsBaseVolume);
			RegisterFloat(audio.jsBasePitch);
			audio.ApplyProducers(audio.jsSoundProducers.val);

			// In the order of HeelAdjust3.CreateSceneUI; null where the control has no param.
			storablesOrdered = new List<JSONStorableParam> {
				lFootSlopeDelta, rFootSlopeDelta, footSlopeMax, null, autoCalculateDeltas, heightAdjustMode, null,
				collisionEnabled, clothCollisionEnabled, showColliders, null, null, null,
				footStepsEnabled, audio.soundLibrary, audio.jsBaseVolume, audio.jsBasePitch, spatialBlend, audio.jsSoundProducers, audio.jsOnlyFromThis
			};
			slopeDeltas = new[] {lFootSlopeDelta, rFootSlopeDelta};
			// Component 0 is the x angle, to which Apply adds the slope delta; the other two
			// components are copied to the feet as they are.
			footRotation = new VectorN("footRotation", new float[3], new[] {-90f, -90f, -90f}, new[] {90f, 90f, 90f}, v => Apply());

			selector = containingAtom.GetComponentInChildren<DAZCharacterSelector>();
			hip = Controller("hipControl");
			feet = new[] {Controller("lFootControl"), Controller("rFootControl")};
			toes = new[] {Controller("lToeControl"), Controller("rToeControl")};
			// Captured before the first Apply touches the feet, so these are their resting angles.
			feetRotation = new[] {feet[0].localEulerAngles, feet[1].localEulerAngles};
			heels = new[] {MakeHeel(feet[0], "lHeel"), MakeHeel(feet[1], "rHeel")};
			// active is still false here, so this leaves the feet at rest, hides and disables the
			// heels and lifts nothing.
			Apply();
		}

		JSONStorableFloat Float(string name, float val, float min, float max) {
			var p = new JSONStorableFloat(name, val, min, max) {setCallbackFunction = v => Apply()};
			RegisterFloat(p);
			return p;
		}

		JSONStorableBool Bool(string name, bool val) {
			var p = new JSONStorableBool(name, val) {setCallbackFunction = v => Apply()};
			RegisterBool(p);
			return p;
		}

		Transform Controller(string id) {
			return containingAtom.GetStorableByID(id).transform;
		}

		/// <summary>
		/// CreatePrimitive gives the sphere the Collider and Renderer that Apply switches; it
		/// starts at the foot's origin until Apply moves it down by heelHeight, and
		/// FootStepEventHandler plays through its AudioSource.
		/// </summary>
		GameObject MakeHeel(Transform foot, string name) {
			var heel = GameObject.CreatePrimitive(PrimitiveType.Sphere);
			heel.name = name;
			heel.transform.SetParent(foot);
			heel.AddComponent<AudioSource>();
			heel.AddComponent<FootStepEventHandler>().mechanics = this;
			return heel;
		}

		void Apply() {
			var worn = active && currentItem != null && currentItem.active;
			var r = footRotation.val;
			for (var i = 0; i < 2; i++) {
				// Pitch is capped only from above: r[0] 40 plus delta 25 with max 60 gives 60,
				// while r[0] -20 plus delta -30 stays -50.
				feet[i].localEulerAngles = worn? new Vector3(Mathf.Min(r[0] + slopeDeltas[i].val, footSlopeMax.val), r[1], r[2]): feetRotation[i];
				heels[i].transform.localPosition = new Vector3(0f, -heelHeight, 0f);
				heels[i].GetComponent<Collider>().enabled = worn && collisionEnabled.val;
				heels[i].GetComponent<Renderer>().enabled = worn && showColliders.val;
			}

			// The lift applied before is taken back first, so modes and repeats never add up.
			foreach (var t in lifted) t.localPosition -= new Vector3(0f, lift, 0f);
			lift = worn? heelHeight: 0f;
			// Example with heelHeight 0.08 and mode Feet: each foot sits 0.08 higher; switching to
			// Hip first lowers the feet by 0.08, then raises the hip by 0.08.
			switch (heightAdjustMode.val) {
				case "Hip": lifted = new[] {hip}; break;
				case "Feet": lifted = feet; break;
				default: lifted = new Transform[0]; break;
			}
			foreach (var t in lifted) t.localPosition += new Vector3(0f, lift, 0f);

			// The current item's cloth colliders follow the param even while the adjustment is
			// inactive or the item not worn.
			if (currentItem != null)
				foreach (var c in currentItem.GetComponentsInChildren<Collider>())
					c.enabled = clothCollisionEnabled.val;
		}

		public void Activate() {
			active = true;
			Apply();
		}

		public void Deactivate() {
			active = false;
			Apply();
		}

		/// <summary>
		/// Only the last user tears down. Deactivate runs first so the feet get their resting
		/// angles back and the lift is taken off; unregistering lets a later Acquire build a fresh
		/// instance.
		/// </summary>
		public void Release() {
			if (--userCount > 0) return;
			Deactivate();
			AudioManager.ReleaseBundle(this);
			foreach (var h in selector.GetComponentsInChildren<ClothingEquippedEventHandler>()) {
				h.mechanics = null;
				Destroy(h);
			}
			Destroy(selector.GetComponent<ChildrenChangedEventHandler>());
			foreach (var heel in heels) Destroy(heel);
			containingAtom.UnregisterAdditionalStorable(this);
			Destroy(this);
		}

		// Each foot's delta lets the heel reach the floor: asin(heel height / foot length) minus the preset's pitch.
		public void CalculateDeltasEx() {
			if (currentItem == null) return;
			for (var i = 0; i < 2; i++) {
				// Example with the feet at rest: foot (-0.1, 0.1, 0) and toe (-0.1, 0.02, 0.15)
				// give a length of 0.15; heelHeight 0.075 gives asin(0.5) = 30°, and a preset
				// pitch of 10 leaves a delta of 20.
				var d = toes[i].position - feet[i].position;
				// Only x and z count, so this is the foot's reach along the floor; Clamp01 keeps
				// Asin defined, giving 90° when the heel is at least that high.
				var length = Mathf.Sqrt(d.x * d.x + d.z * d.z);
				// Assigning val clamps to the param's -30 to 30 range and runs Apply through its
				// callback.
				slopeDeltas[i].val = Mathf.Asin(Mathf.Clamp01(heelHeight / length)) * Mathf.Rad2Deg - footRotation.val[0];
			}
		}

		/// <summary>
		/// Looks the item up by displayName; with no preset list or no match it returns at once,
		/// and on an unreadable file it logs and returns, leaving currentItem, heelHeight and
		/// footRotation as they were.
		/// </summary>
		public void OnClothingItemAdd(DAZClothingItem item) {
			string path;
			if (HeelAdjust3.existingPresets == null || !HeelAdjust3.existingPresets.TryGetValue(item.displayName, out path)) return;
			JSONClass preset;
			try {
				preset = SuperController.singleton.LoadJSON(path).AsObject;
				heelHeight = preset["heelHeight"].AsFloat;
			} catch (Exception e) {
				Log.e(logTag, "preset " + path + " unreadable: " + e.Message);
				return;
			}
			currentItem = item;
			footRotation.LoadJSON(preset);
			// Deltas are recalculated from the new heel height and pitch before the Apply below
			// uses them.
			if (autoCalculateDeltas.val) CalculateDeltasEx();
			Apply();
			onCurrentItemChanged?.Invoke(this);
		}

		/// <summary>
		/// Apply sees the item no longer active and restores the feet; removing any other item
		/// changes nothing.
		/// </summary>
		public void OnClothingItemRemove(DAZClothingItem item) {
			// currentItem stays, so the toggle button can put it back on.
			if (item == currentItem) Apply();
		}

		public void ToggleClothingItem(DAZClothingItem item) {
			if (item == null) return;
			selector.SetActiveClothingItem(item, !item.active);
		}

		/// <summary>
		/// Each worn item with a readable preset becomes currentItem in turn, so the last such item
		/// in clothingItems order wins.
		/// </summary>
		public void ApplyPresetToWornItems() {
			foreach (var item in selector.clothingItems)
				if (item.active) OnClothingItemAdd(item);
		}

		/// <summary>
		/// Items that already carry a handler are skipped, so repeated calls add none twice;
		/// handlers on worn items get OnEnable at once.
		/// </summary>
		public void AttachClothingHandlers() {
			foreach (var item in selector.clothingItems) {
				if (item.GetComponent<ClothingEquippedEventHandler>() != null) continue;
				var h = item.gameObject.AddComponent<ClothingEquippedEventHandler>();
				h.mechanics = this;
				h.initialized = true;
				if (item.active) h.OnEnable();
			}
			// Items added later arrive as new children of the selector.
			if (selector.GetComponent<ChildrenChangedEventHandler>() == null)
				selector.gameObject.AddComponent<ChildrenChangedEventHandler>().mechanics = this;
		}

		public void HandShakeWithFlexIt() {
			// Sends this instance to every storable whose id ends in "FlexIt"; DontRequireReceiver
			// lets storables without the handshake method pass silently.
			foreach (var id in containingAtom.GetStorableIDs())
				if (id.EndsWith("FlexIt"))
					containingAtom.GetStorableByID(id).SendMessage("HeelAdjustHandShake", this, SendMessageOptions.DontRequireReceiver);
		}

		public void MakePluginReference(HeelAdjust3 plugin) {
			this.plugin = plugin;
		}

		public void SetFootStepsEnabled(bool on) {
			// Foot steps stay off while the audio has no clips, whatever the param says.
			footSteps = on && audio.HasClips;
		}

		// One file per clothing item, "<displayName>.json", in the host's preset folder.
		public static Dictionary<string, string> GetExistingPresets(HeelAdjust3 plugin, out bool hasScenePackagePresets) {
			var presets = new Dictionary<string, string>();
			foreach (var path in FileManagerSecure.GetFiles(presetDir, "*.json"))
				presets[PresetName(path)] = path;
			Log.u(plugin.logTag + " " + presets.Count + " presets");
			// Package presets are only counted here: the dictionary is dropped and just
			// hasScenePackagePresets tells whether any exist.
			var absent = new Dictionary<string, string>();
			GetScenePackagePresets(absent);
			hasScenePackagePresets = absent.Count > 0;
			return presets;
		}

		// The presets in the same folder of the package the scene was loaded from, absent here.
		public static void GetScenePackagePresets(Dictionary<string, string> d) {
			var loadDir = SuperController.singleton.currentLoadDir;
			// Example: load dir "Pkg:/Saves/scene" gives "Pkg:/" plus presetDir; a null dir or one
			// without ":/" returns without adding anything, and names already present locally are
			// skipped.
			var idx = loadDir == null? -1: loadDir.IndexOf(":/");
			if (idx == -1) return;
			var dir = loadDir.Substring(0, idx + 2) + presetDir;
			if (!FileManagerSecure.DirectoryExists(dir)) return;
			foreach (var path in FileManagerSecure.GetFiles(dir, "*.json"))
				if (!FileManagerSecure.FileExists(presetDir + "/" + PresetName(path) + ".json"))
					d[PresetName(path)] = path;
		}

		public static void ImportScenePackagePresets() {
			var d = new Dictionary<string, string>();
			GetScenePackagePresets(d);
			foreach (var kv in d)
				FileManagerSecure.CopyFile(kv.Value, presetDir + "/" + kv.Key + ".json");
		}

		static string PresetName(string path) {
			// Example: "Saves/PluginData/Fendatro/HeelAdjust3/Heels.json" gives "Heels"; it
			// expects the .json ending that the GetFiles pattern ensures.
			var file = path.Substring(path.LastIndexOf('/') + 1);
			return file.Substring(0, file.Length - ".json".Length);
		}

		// The bundle lies beside the plugin's own files.
		public static string GetBundlePath(HeelAdjust3 plugin) {
			// Example: storeId "plugin#0_HeelAdjust3" gives id "plugin#0", whose recorded path
			// "../src/HeelAdjust3.cslist" yields "../src/footsteps.assetbundle".
			var id = plugin.storeId.Substring(0, plugin.storeId.IndexOf('_'));
			var path = plugin.manager.GetJSON()["plugins"][id].Value;
			return path.Substring(0, path.LastIndexOf('/') + 1) + "footsteps.assetbundle";
		}
	}

	public class FootStepEventHandler: MonoBehaviour {
		public Mechanics mechanics;

		/// <summary>
		/// Heels sound only while footSteps is on and the struck collider is a sound producer;
		/// volume grows with impact speed, so base volume 0.5 at 0.2 m/s gives 0.1.
		/// </summary>
		void OnCollisionEnter(Collision collision) {
			var audio = mechanics.audio;
			if (!mechanics.footSteps || !audio.IsSoundProducer(collision.collider)) return;
			var source = GetComponent<AudioSource>();
			source.pitch = audio.jsBasePitch.val;
			source.spatialBlend = mechanics.spatialBlend.val;
			source.PlayOneShot(audio.GetRandomClip(), audio.jsBaseVolume.val * collision.relativeVelocity.magnitude);
		}
	}
}
