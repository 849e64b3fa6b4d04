namespace Fendatro {
	// Person mode's panel: the scene mode's controls, bound to this person's Mechanics.
	public class UIHook {
		public const int idxShowCollider = 9;

		readonly HeelAdjust3 plugin;
		readonly Mechanics mechanics;

		public UIHook(HeelAdjust3 plugin, Mechanics mechanics) {
			this.plugin = plugin;
			this.mechanics = mechanics;
		}

		public void Init() {
			plugin.uiOrdered = plugin.CreateSceneUI(mechanics);
		}

		public void BindCallbacks() {
			mechanics.onCurrentItemChanged += plugin.UpdateToggleItemButton;
		}

		public void WarmStartItemLists() {
			AudioManager.LoadBundle(mechanics);
		}

		public void Update() {
			// Colliders are shown only while the panel is open.
			if (!plugin.UITransform.gameObject.activeInHierarchy)
				((UIDynamicToggle) plugin.uiOrdered[idxShowCollider]).toggle.isOn = false;
		}

		public void OnDestroy() {
			mechanics.onCurrentItemChanged -= plugin.UpdateToggleItemButton;
			plugin.ClearParamBindings(mechanics);
		}
	}
}
