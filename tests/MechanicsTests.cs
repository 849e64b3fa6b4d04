using Fendatro;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MechanicsTests : Scene {
	[Fact]
	public void PersonModeAdjustsTheFeetWhileEnabled() {
		Plugins(person).AddPlugin<FlexIt>("FlexIt.cs");
		var plugin = Start(person);
		Assert.Equal((30f, 0.19), (Pitch(person), Height(person, "lFootControl")));
		Assert.Contains("plugin#0_FlexIt handshake from HeelAdjust3", output.ToString());
		plugin.enabledJSON.val = false;
		Assert.Equal((0f, 0.1), (Pitch(person), Height(person, "lFootControl")));
		plugin.enabledJSON.val = true;
		Assert.Equal((30f, 0.19), (Pitch(person), Height(person, "lFootControl")));
	}

	[Fact]
	public void DeltasSlopeMaxAndHeightModes() {
		var plugin = Start(person);
		At<Button>(plugin, 3).onClick.Invoke();
		Assert.Equal(6.87, MechanicsOf(person).rFootSlopeDelta.val, 2);
		Assert.Equal(36.87, Pitch(person), 2);
		At<Slider>(plugin, 2).value = 20f;
		Assert.Equal(20f, Pitch(person));

		var mode = At<UIPopup>(plugin, 5);
		foreach (var (choice, hip, foot) in new[] {("Hip", 1.09, 0.1), ("Off", 1.0, 0.1), ("Feet", 1.0, 0.19)}) {
			mode.currentValue = choice;
			Assert.Equal((hip, foot), (Height(person, "hipControl"), Height(person, "lFootControl")));
		}
	}

	[Fact]
	public void ToggleButtonTakesTheItemOffAndOn() {
		WriteFile(presetDir + "/Boots.json", heelsPreset);
		var plugin = Start(person);
		plugin.toggleItemButton.button.onClick.Invoke();
		Assert.Equal((false, 0f, "<b>Toggle</b> Heels"), (heels.active, Pitch(person), plugin.toggleItemButton.label));
		plugin.toggleItemButton.button.onClick.Invoke();
		Assert.Equal((true, 30f), (heels.active, Pitch(person)));
		Wear(person, "Boots");
		Assert.Equal("<b>Toggle</b> Boots", plugin.toggleItemButton.label);
	}

	[Fact]
	public void CollisionTogglesSwitchTheHeelsAndTheItem() {
		var plugin = Start(person);
		var heel = Part(person, "rHeel").GetComponent<Collider>();
		var item = heels.GetComponent<Collider>();
		Assert.True(heel.enabled);
		At<Toggle>(plugin, 7).isOn = false;
		Assert.Equal((false, true), (heel.enabled, item.enabled));
		At<Toggle>(plugin, 8).isOn = false;
		Assert.False(item.enabled);
	}

	[Fact]
	public void SavedValueIsInForceAfterStart() {
		var plugin = Plugins(person).AddPlugin<HeelAdjust3>(pluginPath);
		var saved = new JSONClass();
		saved["HeelAdjust3"] = new JSONClass();
		saved["HeelAdjust3"]["Foot Slope Max"] = "20";
		person.Restore(saved);
		plugin.RestoreFromJSON(new JSONClass());
		Frames();
		Assert.Equal(20f, Pitch(person));
	}
}
