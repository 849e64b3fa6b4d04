using System.IO.Compression;
using Fendatro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class FootstepTests : Scene {
	Collider AddFloor() => host.AddAtom("Slate", "Slate").GetComponentInChildren<Collider>();

	[Fact]
	public void HeelOnTheFloorPlaysAStepInBothModes() {
		var floor = AddFloor();
		var plugin = Start(person);
		Assert.True(Sounds(person, floor));
		Assert.Matches(@"speaker: assets/footsteps/heels/step\d\.wav volume 1 pitch 1 spatial blend 1", output.ToString());
		At<UIPopup>(plugin, 14).currentValue = "flats";
		Assert.True(Sounds(person, floor));
		Assert.Equal(1, Count("footsteps/flats/"));
		At<Toggle>(plugin, 13).isOn = false;
		Assert.False(Sounds(person, floor));

		Plugins(person).RemovePlugin(plugin);
		Start(host.AddAtom("Empty", "Empty"));
		Assert.True(Sounds(person, floor));
		Assert.Equal(2, Count("footsteps/heels/"));
	}

	[Fact]
	public void SoundProducersChooseWhatSounds() {
		var floor = AddFloor();
		var cua = host.AddAtom("CustomUnityAsset", "CUA").GetComponentInChildren<Collider>();
		var other = host.AddAtom("Person", "Person#2");
		var control = Part(other, "lFootControl").GetComponentInChildren<Collider>();
		var plugin = Start(person);
		At<UIPopup>(plugin, 18).currentValue = "CUAs";
		Assert.Equal((false, true), (Sounds(person, floor), Sounds(person, cua)));
		At<UIPopup>(plugin, 18).currentValue = "Only this...";
		Assert.Equal((false, false), (Sounds(person, floor), Sounds(person, cua)));
		At<UIPopup>(plugin, 19).currentValue = "Slate";
		Assert.Equal((true, false), (Sounds(person, floor), Sounds(person, cua)));
		At<UIPopup>(plugin, 19).currentValue = "Person#2";
		Assert.Equal((true, false), (Sounds(person, other.GetComponentInChildren<Collider>()), Sounds(person, control)));
	}

	[Fact]
	public void BundleIsSharedTillTheLastPersonGoes() {
		var floor = AddFloor();
		var second = host.AddAtom("Person", "Person#2");
		Wear(second, "Heels");
		Start(host.AddAtom("Empty", "Empty"));
		host.RemoveAtom(person);
		Assert.True(Sounds(second, floor));
		host.RemoveAtom(second);
		Assert.Null(AudioManager.footstepBundle);
	}

	[Fact]
	public void RandomClipNeverRepeatsAndASingleClipAlwaysReturns() {
		using (var zip = ZipFile.Open("rules.assetbundle", ZipArchiveMode.Create))
			foreach (var name in new[] {"heels/a", "heels/b", "heels/c", "one/a"})
				zip.CreateEntry("assets/footsteps/" + name + ".wav");
		var shipped = AudioManager.resolvedBundlePath;
		AudioManager.resolvedBundlePath = Path.GetFullPath("rules.assetbundle");
		try {
			Start(person);
			var audio = MechanicsOf(person).audio;
			var clips = Enumerable.Range(0, 30).Select(_ => audio.GetRandomClip().name).ToList();
			Assert.DoesNotContain(clips.Zip(clips.Skip(1)), pair => pair.First == pair.Second);
			audio.soundLibrary.val = "one";
			Assert.Equal(new[] {"assets/footsteps/one/a.wav", "assets/footsteps/one/a.wav"}, new[] {audio.GetRandomClip().name, audio.GetRandomClip().name});
		} finally {
			host.RemoveAtom(person);
			AudioManager.resolvedBundlePath = shipped;
		}
	}
}
