using Fendatro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PanelTests : Scene {
	[Fact]
	public void PersonPanelHoldsTheSceneControls() {
		var plugin = Start(person);
		Assert.Equal(20, plugin.uiOrdered.Count);
		Assert.Equal("<b>Toggle</b> Heels", plugin.toggleItemButton.label);
		Assert.Equal(new[] {"heels", "flats"}, At<UIPopup>(plugin, 14).popupValues);
		At<Slider>(plugin, 0).value = 5f;
		Assert.Equal(5f, MechanicsOf(person).lFootSlopeDelta.val);
	}

	[Fact]
	public void SecondPersonPluginIsRefused() {
		Start(person);
		var second = Start(person);
		Assert.Contains("error: [HAP] Person init error: another person plugin installed already", output.ToString());
		Plugins(person).RemovePlugin(second);
		var third = Start(person);
		Assert.Equal((false, false, 30f), (second.enabled, third.enabled, Pitch(person)));
	}

	[Fact]
	public void CollidersShowOnlyWhileThePanelIsOpen() {
		var plugin = Start(person);
		var heel = Part(person, "lHeel").GetComponent<Renderer>();
		plugin.UITransform.gameObject.SetActive(true);
		At<Toggle>(plugin, UIHook.idxShowCollider).isOn = true;
		Frames();
		Assert.True(heel.enabled);
		plugin.UITransform.gameObject.SetActive(false);
		Frames();
		Assert.Equal((false, false), (heel.enabled, MechanicsOf(person).showColliders.val));
	}

	[Fact]
	public void SceneModeManagesEveryPerson() {
		var second = host.AddAtom("Person", "Person#2");
		Wear(second, "Heels");
		var plugin = Start(host.AddAtom("Empty", "Empty"));
		var chooser = plugin.UITransform.GetComponentInChildren<UIPopup>();
		Assert.Equal(new[] {"None", "Person", "Person#2"}, chooser.popupValues);
		foreach (var choice in new[] {"Person", "None", "Person#2"}) chooser.currentValue = choice;
		Assert.Equal(20, plugin.uiOrdered.Count);
		At<Toggle>(plugin, 7).isOn = false;
		Assert.Equal((true, false), (MechanicsOf(person).collisionEnabled.val, MechanicsOf(second).collisionEnabled.val));
		plugin.UITransform.GetComponentInChildren<Toggle>().isOn = false;
		Assert.Equal((30f, 0f), (Pitch(person), Pitch(second)));

		var later = host.AddAtom("Person", "Person#3");
		Assert.Equal(3, chooser.popupValues.Length);
		Frames();
		host.RenameAtom(later, "Anna");
		Assert.Equal(new[] {"None", "Person", "Person#2", "Anna"}, chooser.popupValues);
		host.RemoveAtom(later);
		Assert.Equal(3, chooser.popupValues.Length);

		MechanicsOf(second).footSlopeMax.slider = null;
		plugin.UITransform.gameObject.SetActive(true);
		At<Slider>(plugin, 2).value = 20f;
		Assert.Equal(20f, MechanicsOf(second).footSlopeMax.val);
	}
}
