// Does the host's part: from this folder (the host's folder, holding the preset for "Heels") it
// builds a scene, loads the plug-in on a Person (person mode) and on an Empty atom (scene mode),
// runs frames, lets a heel touch the floor, prints what came of it, then removes the plug-ins.
using Fendatro;
using UnityEngine;

var scene = new SuperController();
var floor = scene.AddAtom("Slate", "Slate");
var person = scene.AddAtom("Person", "Person");
var selector = person.GetComponentInChildren<DAZCharacterSelector>();
selector.SetActiveClothingItem(selector.AddClothingItem("Heels"), true);
scene.AddAtom("Person", "Person#2");
var empty = scene.AddAtom("Empty", "Empty");

const string pluginPath = "../src/HeelAdjust3.cslist";
var personPlugins = (MVRPluginManager)person.GetStorableByID("PluginManager");
var scenePlugins = (MVRPluginManager)empty.GetStorableByID("PluginManager");
var personPlugin = personPlugins.AddPlugin<HeelAdjust3>(pluginPath);
var scenePlugin = scenePlugins.AddPlugin<HeelAdjust3>(pluginPath);
for (var i = 0; i < 3; i++) Engine.Frame(0.1f);

var foot = person.GetStorableByID("lFootControl").transform;
Console.WriteLine($"left foot pitch {foot.localEulerAngles.x:0.##}, lift {foot.localPosition.y - 0.1f:0.##}");
Console.WriteLine("button: " + personPlugin.toggleItemButton.label);
var heel = person.GetComponentInChildren<FootStepEventHandler>();
heel.SendMessage("OnCollisionEnter", new Collision(floor.GetComponentInChildren<Collider>(), new Vector3(0f, -0.2f, 0f)), SendMessageOptions.RequireReceiver);

personPlugins.RemovePlugin(personPlugin);
scenePlugins.RemovePlugin(scenePlugin);
Console.WriteLine($"after removal: left foot pitch {foot.localEulerAngles.x:0.##}");
