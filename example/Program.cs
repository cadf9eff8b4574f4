using System;
using BRAMETO.BodyNet;
using UnityEngine;

// The host's part: a scene with one female person, BodyNet added to it as the host adds a plugin,
// then a few seconds of frames.
var person = SuperController.singleton.CreateAtom("Person", "Person");
var selector = new GameObject("geometry").AddComponent<DAZCharacterSelector>();
selector.transform.SetParent(person.transform);
selector.gender = DAZCharacterSelector.Gender.Female;

var manager = person.gameObject.AddComponent<MVRPluginManager>();
var bodyNet = person.gameObject.AddComponent<BodyNet>();
bodyNet.name = "plugin#0_BodyNet";
bodyNet.manager = manager;
bodyNet.Init();

while (Time.realtimeSinceStartup < 3f)
{
    Engine.RunFrame();
}

Console.WriteLine("enabled: " + bodyNet.enabled);
UnityEngine.Object.Destroy(bodyNet);
