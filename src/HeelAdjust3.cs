/*
 * Heel adjustment plugin that runs either on a Person atom (person mode) or on any other atom
 * (scene mode). In person mode it acquires one shared Mechanics for its atom, attaches a UIHook
 * and activates or deactivates it with the plugin's enabled state. In scene mode it keeps a
 * Mechanics per Person atom, follows atom add, remove and rename events, and offers a person
 * chooser. A single set of scene controls is built on first selection and later rebound to the
 * chosen person by pairing each control with the storable at the same index. The small
 * MonoBehaviours at the end forward Unity enable, disable and child-change events into these
 * objects.
 */
using MVR.FileManagementSecure;
using SimpleJSON;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;


namespace Fendatro {
	using UIItem = MonoBehaviour;
	public class HeelAdjust3: MVRScript {
		internal string logTag = "[HA?]";
		bool initialized;

		bool sceneMode;
		readonly Dictionary<Atom, Mechanics> personMechanics = new Dictionary<Atom, Mechanics>();

		internal UIManager uiManager;
		internal UIHook ui;

		public override void Init() {
			// Scene mode applies when there is no containing atom or it is not a Person; logTag
			// then shows the mode.
			sceneMode = containingAtom == null || containingAtom.type != "Person";
			logTag = sceneMode? "[HAS]": "[HAP]";
			// The bundle path is static, so only the first instance to initialise resolves it.
			if (AudioManager.resolvedBundlePath == null) AudioManager.resolvedBundlePath = Mechanics.GetBundlePath(this);

			FileManagerSecure.CreateDirectory(Mechanics.presetDir);

			uiManager = new UIManager(this, CreateUIElement, leftUIElements, rightUIElements);
			existingPresets = Mechanics.GetExistingPresets(this, out hasScenePackagePresets);
		}

		bool sceneLoaded;

		void StartPerson(Mechanics mech) {
			// Mechanics instances are shared through Acquire, so only the first user attaches the
			// handshake, clothing handlers and plugin reference.
			if (mech.userCount > 1) return;
			mech.HandShakeWithFlexIt();
			mech.AttachClothingHandlers();
			mech.MakePluginReference(this);
			// Restores only once a scene has loaded, so persons set up during the first enable
			// scan skip it while later ones restore.
			if (sceneLoaded)
				mech.containingAtom.RestoreFromLast(mech);
		}

		internal Mechanics mechanics;
		public static Dictionary<string, string> existingPresets;
		internal static bool hasScenePackagePresets;

		public List<UIItem> uiOrdered;
		public UIDynamicButton toggleItemButton;
		public UIDynamicButton importPresetsButton;

		/// <summary>
		/// Set when Start fails; OnEnable then forces the plugin back to disabled.
		/// </summary>
		bool refuse = false;
		private void Start() {
			try {

			if (sceneMode) {
				SuperController.singleton.onAtomRemovedHandlers += OnAtomRemoved;
				SuperController.singleton.onAtomUIDRenameHandlers += OnAtomUIDRename;
				// The static counter registers the shared scene-loaded handler for the first scene
				// instance only and removes it with the last one in OnDestroy.
				if (sceneInstanceCount++ == 0)
					SuperController.singleton.onSceneLoadedHandlers += OnSceneLoadedStatic;

				CreatePersonChooserUI();
			} else {
				mechanics = Mechanics.Acquire(containingAtom);
				// A second person-mode instance on the same atom throws here and ends in the catch
				// below, which disables it.
				if (mechanics.ui != null) throw new Exception("another person plugin installed already");
				ui = mechanics.ui = new UIHook(this, mechanics);
				ui.Init();
				ui.BindCallbacks();
				ui.WarmStartItemLists();
				StartPerson(mechanics);
			}

			// Each time the plugin panel opens, the selected person's storables are rebound to
			// this panel's controls.
			UITransform.gameObject.AddComponent<UITransformOpenHook>().onOpen = () => {
				if (mechanics != null && uiOrdered != null)
					RehangSceneUI(mechanics);
			};

			initialized = true;
			// Unity's own OnEnable ran before Start while initialized was false and returned
			// early, so it is repeated here.
			OnEnable();
			} catch (Exception e) {
				Log.e(logTag, containingAtom?.name + " init error: " + e.Message + "; disabling "+logTag+" instance.");
				refuse = true;
				enabledJSON.val = false;
			}
		}

		void OnEnable() {
			if (refuse) {
				enabledJSON.val = false;
				return;
			}
			if (!initialized) return;
			if (sceneMode) {
				// Only persons whose own enabled parameter is on are reactivated.
				foreach (var kv in personMechanics)
					if (kv.Value.enabledParam.val)
						kv.Value.Activate();

				// Persons already in the scene but not yet tracked are set up now, before
				// sceneLoaded is set.
				foreach (var atom in SuperController.singleton.GetAtoms())
					if (atom.type == "Person" && !personMechanics.ContainsKey(atom))
						SetupPersonMechanics(atom);

				sceneLoaded = true;
				// Added atoms are only tracked while enabled; any missed while disabled are caught
				// by the scan above on the next enable.
				SuperController.singleton.onAtomAddedHandlers += OnAtomAdded;
			} else {
				mechanics.Activate();
			}
		}

		void OnDisable() {
			if (!initialized) return;
			if (sceneMode) {
				SuperController.singleton.onAtomAddedHandlers -= OnAtomAdded;

				foreach (var kv in personMechanics)
					if (kv.Value.enabledParam.val)
						kv.Value.Deactivate();

			} else {
				mechanics.Deactivate();
			}
		}

		void Update() {
			if (refuse || !initialized) return;
			if (!sceneMode) ui?.Update();
		}

		void OnDestroy() {
			if (sceneMode) {
				SuperController.singleton.onAtomRemovedHandlers -= OnAtomRemoved;
				SuperController.singleton.onAtomUIDRenameHandlers -= OnAtomUIDRename;
				if (--sceneInstanceCount == 0)
					SuperController.singleton.onSceneLoadedHandlers -= OnSceneLoadedStatic;

				foreach (var kv in personMechanics) {
					kv.Value.onCurrentItemChanged -= UpdateToggleItemButton;
					kv.Value.Release();
				}
				personMechanics.Clear();
			} else if (mechanics != null) {
				mechanics.Release();
				// Only the instance that owns the UIHook clears it, so a later person-mode
				// instance on this atom can attach its own while a refused one never does.
				if (ui != null) mechanics.ui = null;
				ui?.OnDestroy();
			}
		}

		public override void RestoreFromJSON(JSONClass jc, bool restorePhysical = true, bool restoreAppearance = true, JSONArray presetAtoms = null, bool setMissingToDefault = true) {
			base.RestoreFromJSON(jc, restorePhysical, restoreAppearance, presetAtoms, setMissingToDefault);
			// StartPerson checks this flag to decide whether to restore the person's last state.
			if (!sceneMode) sceneLoaded = true;
		}

		/// <summary>
		/// The person is stored only after StartPerson and LoadBundle succeed; on an exception it
		/// stays untracked, so the next enable scan retries it.
		/// </summary>
		void SetupPersonMechanics(Atom atom) {
			try {
				var m = Mechanics.Acquire(atom);
				StartPerson(m);
				AudioManager.LoadBundle(m);
				personMechanics[atom] = m;
				if (m.enabledParam.val)
					m.Activate();
				personChooser.choices.Add(atom.name);
				UpdateChooser(personChooser);
			} catch (Exception e) {
				Log.e(logTag, atom.name + " init error: " + e.Message + "; person skipped till re-enable.");
			}
		}

		void OnAtomAdded(Atom atom) {
			AudioManager.RescanSoundProducers();
			if (atom.type == "Person" && !personMechanics.ContainsKey(atom)) {
				// New persons are set up from a coroutine that waits until the atom is ready.
				StartCoroutine(SetupPerson(atom));
			}
		}

		void OnAtomRemoved(Atom atom) {
			AudioManager.RescanSoundProducers();
			if (personMechanics.TryGetValue(atom, out var m)) {
				// When the removed person is the one shown, its controls are unbound and the
				// chooser resets to None without firing OnPersonSelected.
				if (mechanics == m) {
					ClearParamBindings(m);
					mechanics = null;
					personChooser.valNoCallback = "None";
				}
				m.Release();
				personMechanics.Remove(atom);
				personChooser.choices.Remove(atom.name);
				UpdateChooser(personChooser);
			}
		}

		void OnAtomUIDRename(string oldName, string newName) {
			// Chooser entries must track atom names, because OnPersonSelected finds the atom by
			// name.
			var idx = personChooser.choices.IndexOf(oldName);
			if (idx == -1) return;
			personChooser.choices[idx] = newName;
			UpdateChooser(personChooser);
			if (personChooser.val == oldName)
				personChooser.valNoCallback = newName;
		}

		static void OnSceneLoadedStatic() {
			var d = new Dictionary<string, string>();
			Mechanics.GetScenePackagePresets(d);
			hasScenePackagePresets = d.Count > 0;
		}

		static int sceneInstanceCount;

		IEnumerator SetupPerson(Atom atom) {
			// Waits until the atom has a parent and a character selector, then a further 0.1
			// seconds before setup.
			yield return new WaitUntil(() => atom.containingAtom != null && atom.GetComponentInChildren<DAZCharacterSelector>() != null);
			yield return new WaitForSeconds(0.1f);

			SetupPersonMechanics(atom);

		}


		JSONStorableStringChooser personChooser;
		UIDynamicToggle personEnabledToggle;

		void CreatePersonChooserUI() {
			var choices = new List<string> {"None"};
			personChooser = new JSONStorableStringChooser("Person", choices, choices[0], "Person");
			personChooser.setCallbackFunction += OnPersonSelected;
			var popup = CreatePopup(personChooser);
			var layout = popup.GetComponent<LayoutElement>();
			layout.minHeight = 50;
			layout.preferredHeight = 50;

			var toggle = CreateToggle("Enabled", true);
			toggle.toggle.isOn = true;
			toggle.toggle.onValueChanged.AddListener(v => {
				// The guard skips the programmatic isOn set in OnPersonSelected. The enabled
				// parameter is still stored while the plugin is disabled, but activation only
				// follows when it is enabled.
				if (UIManager.not_user_initiated_value_set_mode || mechanics == null) return;
				mechanics.enabledParam.val = v;
				if (!enabled) return;
				if (v) mechanics.Activate();
				else mechanics.Deactivate();
			});

			personEnabledToggle = toggle;
		}

		void OnPersonSelected(string val) {
			// Unknown names other than None return early and leave the current binding in place.
			var atom = personMechanics.Keys.FirstOrDefault(a => a.name == val);
			if (atom == null && val != "None") return;
			if (mechanics != null) {
				ClearParamBindings(mechanics);
				mechanics.onCurrentItemChanged -= UpdateToggleItemButton;
			}
			// None unbinds the person shown before, so the controls reach no one.
			if (val == "None") {mechanics = null; return;}
			if (!personMechanics.TryGetValue(atom, out mechanics)) return;
			// Removing before adding keeps a single subscription when the same person is selected
			// again.
			mechanics.onCurrentItemChanged -= UpdateToggleItemButton;
			mechanics.onCurrentItemChanged += UpdateToggleItemButton;
			UIManager.not_user_initiated_value_set_mode = true;
			personEnabledToggle.toggle.isOn = mechanics.enabledParam.val;
			UIManager.not_user_initiated_value_set_mode = false;

			// Controls are created once, on the first selection; every later selection rebinds the
			// same controls.
			if (uiOrdered == null) uiOrdered = CreateSceneUI(mechanics);
			else RehangSceneUI(mechanics);
		}

		UIDynamicToggle CreateToggle(string name, bool rightSide = false) {
			var toggle = CreateUIElement(manager.configurableTogglePrefab.transform, rightSide).GetComponent<UIDynamicToggle>();
			toggle.label = name;
			return toggle;
		}

		/// <summary>
		/// Choices are edited in place, so the popup's value and display lists are rewritten from
		/// them in full.
		/// </summary>
		public static void UpdateChooser(JSONStorableStringChooser chooser) {
			if (chooser.popup == null) return;
			var c = chooser.choices;
			chooser.popup.numPopupValues = c.Count;
			for (var i = 0; i < c.Count; i++) {
				chooser.popup.setPopupValue(i, c[i]);
				chooser.popup.setDisplayPopupValue(i, c[i]);
			}
		}

		internal void TrackPopup(UIDynamicPopup popup, JSONStorableStringChooser jsc) {
			popupToJSONStorableStringChooser.Add(popup, jsc);
		}

		public List<UIItem> CreateSceneUI(Mechanics m) {
			// Clears old bindings first, so each Create call below binds the new control to a
			// storable with no control attached.
			ClearParamBindings(m);

			// RehangSceneUI pairs uiOrdered[i] with storablesOrdered[i], so entries here must
			// follow that list's order.
			var uiorder = new List<UIItem> {
				CreateSlider(m.lFootSlopeDelta),
				CreateSlider(m.rFootSlopeDelta, true),
				CreateSlider(m.footSlopeMax),
			};

			var recalcBtn = CreateButton("Recalculate Deltas");
			// These handlers read the mechanics field, not m, so they act on whoever is selected
			// at click time.
			recalcBtn.button.onClick.AddListener(() => mechanics?.CalculateDeltasEx());
			uiorder.Add(recalcBtn);

			uiorder.Add(CreateToggle(m.autoCalculateDeltas));
			var popup = CreatePopup(m.heightAdjustMode, true);
			var popupLayout = popup.GetComponent<LayoutElement>();
			popupLayout.minHeight = 55;
			popupLayout.preferredHeight = 55;
			popup.popupPanelHeight = 270f;
			popup.labelWidth = 200f;
			uiorder.Add(popup);
			toggleItemButton = CreateButton("", true);
			toggleItemButton.GetComponentInChildren<Text>().fontSize = 24;
			toggleItemButton.button.onClick.AddListener(() => mechanics?.ToggleClothingItem(mechanics.currentItem));
			UpdateToggleItemButton(m);
			uiorder.Add(toggleItemButton);

			uiorder.Add(CreateToggle(m.collisionEnabled, true));
			uiorder.Add(CreateToggle(m.clothCollisionEnabled, true));
			uiorder.Add(CreateToggle(m.showColliders, true));
			// Logs an error only; UIHook relies on the show-colliders toggle sitting at this
			// index.
			if (uiorder.Count != UIHook.idxShowCollider + 1) Log.e(logTag, "check UIHook.idxShowCollider");

			importPresetsButton = CreateButton("");
			importPresetsButton.button.onClick.AddListener(OnImportOrRescanPresets);
			UpdateImportPresetsButton();
			importPresetsButton.height = 40;
			uiorder.Add(importPresetsButton);

			var stepsText = uiManager.CreateSimpleTextField("Foot Steps", false, 40);
			stepsText.UItext.alignment = TextAnchor.MiddleCenter;
			var stepsLayout = stepsText.GetComponent<LayoutElement>();
			stepsLayout.minWidth = stepsLayout.preferredWidth = 1064f;
			uiorder.Add(stepsText);

			var spacer = CreateSpacer(true);
			spacer.height = 30;
			uiorder.Add(spacer);

			uiorder.Add(CreateToggle(m.footStepsEnabled));
			uiorder.Add(CreateFilterablePopup(m.audio.soundLibrary));
			uiorder.Add(CreateSlider(m.audio.jsBaseVolume));
			uiorder.Add(CreateSlider(m.audio.jsBasePitch));
			uiorder.Add(CreateSlider(m.spatialBlend));
			uiorder.Add(CreateFilterablePopup(m.audio.jsSoundProducers, true));

			var multipleAudioSrcSelector = CreateFilterablePopup(m.audio.jsOnlyFromThis, true);
			uiorder.Add(multipleAudioSrcSelector);
			multipleAudioSrcSelector.popupPanelHeight = 400f;

			m.audio.RefreshOnlyThis();

			return uiorder;
		}

		public void UpdateToggleItemButton(Mechanics m) {
			// With no current item the label reads "<b>Toggle</b> None".
			toggleItemButton.label = "<b>Toggle</b> " + (m.currentItem != null? m.currentItem.displayName: "None");
		}

		/// <summary>
		/// Scene package presets are imported first when present. The rescan then recomputes
		/// hasScenePackagePresets, which sets the button label.
		/// </summary>
		void OnImportOrRescanPresets() {
			if (hasScenePackagePresets) 
				Mechanics.ImportScenePackagePresets();
			existingPresets = Mechanics.GetExistingPresets(this, out hasScenePackagePresets);
			ApplyPresetsToWorn();
			UpdateImportPresetsButton();
		}

		void UpdateImportPresetsButton() {
			if (importPresetsButton == null) return;
			importPresetsButton.label = hasScenePackagePresets? "Import Absent Presets from Scene" : "Rescan Presets";
		}

		void ApplyPresetsToWorn() {
			foreach (var mech in personMechanics.Values)
				mech.ApplyPresetToWornItems();
			// Also covers a selected mechanics that the dictionary does not hold.
			if (mechanics != null && !personMechanics.ContainsValue(mechanics))
				mechanics.ApplyPresetToWornItems();
		}

		void RehangSceneUI(Mechanics m) {
			// Null controls or null storables at an index are skipped; otherwise the control is
			// cast to the kind matching the storable's type.
			for (int i=0; i < uiOrdered.Count; ++i) {
				var ui = uiOrdered[i];
				if (ui == null) continue;
				var p = m.storablesOrdered[i];
				if (p == null) continue;
				if (p is JSONStorableFloat) (p as JSONStorableFloat).slider = (ui as UIDynamicSlider).slider;
				else if (p is JSONStorableBool) (p as JSONStorableBool).toggle = (ui as UIDynamicToggle).toggle;
				else if (p is JSONStorableStringChooser) (p as JSONStorableStringChooser).popup = (ui as UIDynamicPopup).popup;
			}
			UpdateToggleItemButton(m);
			m.audio.RefreshOnlyThis();
			UpdateImportPresetsButton();
		}

		/// <summary>
		/// Detaching every control keeps one person's storables from driving the controls after
		/// another person is shown.
		/// </summary>
		public void ClearParamBindings(Mechanics m) {
			foreach (var p in m.storablesOrdered) {
				if (p is JSONStorableFloat) (p as JSONStorableFloat).slider = null;
				else if (p is JSONStorableBool) (p as JSONStorableBool).toggle = null;
				else if (p is JSONStorableStringChooser) (p as JSONStorableStringChooser).popup = null;
			}
		}


	}

	/// <summary>
	/// Runs onOpen and onClose whenever its GameObject is enabled or disabled; here it marks the
	/// plugin panel opening.
	/// </summary>
	public class UITransformOpenHook: MonoBehaviour {
		public Action onOpen, onClose;
		void OnEnable() {
			if (onOpen != null) onOpen();
		}

		void OnDisable() {
			if (onClose != null) onClose();
		}
	}

	/// <summary>
	/// Any change in the transform's children makes the mechanics reattach its clothing handlers.
	/// </summary>
	public class ChildrenChangedEventHandler: MonoBehaviour {
		public Mechanics mechanics;

		void OnTransformChildrenChanged() {
			if (mechanics == null) return;
			mechanics.AttachClothingHandlers();
		}
	}
	/// <summary>
	/// Reports the clothing item on this GameObject as added on enable and as removed on disable;
	/// nothing happens until initialized is set.
	/// </summary>
	public class ClothingEquippedEventHandler: MonoBehaviour {
		public Mechanics mechanics;
		public bool initialized;

		public void OnEnable() {
			if (!initialized) return;
			var item = gameObject.GetComponent<DAZClothingItem>();
			if (item == null) return;
			mechanics.OnClothingItemAdd(item);
		}

		void OnDisable() {
			if (!initialized || mechanics == null) return;
			var item = gameObject.GetComponent<DAZClothingItem>();
			mechanics.OnClothingItemRemove(item);
		}
	}
}
