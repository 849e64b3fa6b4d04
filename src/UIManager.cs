using System;
using System.Collections.Generic;
using UnityEngine;


namespace Fendatro {
	public class UIManager {
		// Set while controls are synced from code, so their listeners can tell it from user input.
		public static bool not_user_initiated_value_set_mode;

		readonly MVRScript plugin;
		readonly Func<Transform, bool, Transform> createUIElement;

		public UIManager(MVRScript plugin, Func<Transform, bool, Transform> createUIElement, List<Transform> leftUIElements, List<Transform> rightUIElements) {
			this.plugin = plugin;
			this.createUIElement = createUIElement;
		}

		public UIDynamicTextField CreateSimpleTextField(string text, bool rightSide, float height) {
			var field = createUIElement(plugin.manager.configurableTextFieldPrefab, rightSide).GetComponent<UIDynamicTextField>();
			field.text = text;
			field.height = height;
			return field;
		}
	}
}
