using Fendatro;
using SimpleJSON;
using Xunit;

public class PresetTests : Scene {
	[Fact]
	public void RescanPicksUpANewPreset() {
		File.Delete(presetDir + "/Heels.json");
		var plugin = Start(person);
		Assert.Equal(0f, Pitch(person));
		WriteFile(presetDir + "/Heels.json", heelsPreset);
		Assert.Equal("Rescan Presets", plugin.importPresetsButton.label);
		plugin.importPresetsButton.button.onClick.Invoke();
		Assert.Equal(30f, Pitch(person));
	}

	[Fact]
	public void ImportsPresetsAbsentHereFromTheScenePackage() {
		File.Move(presetDir + "/Heels.json", "Heels.json");
		WriteFile("AddonPackages/Pkg.1/" + presetDir + "/Heels.json", heelsPreset);
		var plugin = Start(host.AddAtom("Empty", "Empty"));
		plugin.UITransform.GetComponentInChildren<UIPopup>().currentValue = "Person";
		host.LoadScene("Pkg.1:/Saves/scene");
		plugin.UITransform.gameObject.SetActive(true);
		Assert.Equal("Import Absent Presets from Scene", plugin.importPresetsButton.label);
		plugin.importPresetsButton.button.onClick.Invoke();
		Assert.True(File.Exists(presetDir + "/Heels.json"));
		Assert.Equal((30f, "Rescan Presets"), (Pitch(person), plugin.importPresetsButton.label));
	}

	[Fact]
	public void ShortPresetLoadsAndUnreadableOneIsLogged() {
		WriteFile(presetDir + "/Heels.json", "{\"footRotation\": [\"25\", \"5\"], \"heelHeight\": \"0.09\"}");
		Wear(person, "Boots");
		WriteFile(presetDir + "/Boots.json", "not json");
		Start(person);
		Assert.Equal((25f, 5f), (Pitch(person), Part(person, "lFootControl").localEulerAngles.y));
		Assert.Contains("message: JSON data \"footRotation\" JA[2] != VectorN[3]", output.ToString());
		Assert.Contains("error: [HA?] preset Saves/PluginData/Fendatro/HeelAdjust3/Boots.json unreadable", output.ToString());
	}

	[Fact]
	public void VectorNClampsLoadsAndSaves() {
		var calls = 0;
		var v = new VectorN("v", new float[3], new[] {-1f, -1f, -1f}, new[] {1f, 1f, 1f}, _ => calls++);
		v.SetValue(0, 5f);
		v.SetValue(0, 5f);
		Assert.Equal((1f, 1), (v.val[0], calls));

		var saved = JSON.Parse("{\"v\": [\"0.5\", \"0.5\"]}").AsObject;
		v.val[2] = 0.7f;
		v.LoadJSON(saved, false);
		Assert.Equal(new[] {0.5f, 0.5f, 0.7f}, v.val);
		v.LoadJSON(saved);
		Assert.Equal(new[] {0.5f, 0.5f, 0f}, v.val);

		var defaults = new VectorN("d", new float[3], v.min, v.max, null);
		Assert.Equal((false, true), (defaults.SaveJSON(new JSONClass()), defaults.SaveJSON(new JSONClass(), true)));
	}
}
