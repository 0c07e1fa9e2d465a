// The start: does the host's part and no more. It loads EndlessContainment.dll the way BepInEx's
// chainloader does, then hosts one endless session the way the game does and runs frames.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

string data = Path.Combine(Path.GetTempPath(), "endless-containment-example");
Paths.ConfigPath = Path.Combine(data, "config");
Application.persistentDataPath = Path.Combine(data, "save");

// BepInEx: the plug-in folder's assemblies, each BaseUnityPlugin type loaded onto the manager object.
foreach (string name in new[] { "Peers.dll", "EndlessContainment.dll" })
{
    Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, name));
    foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null))
    {
        Chainloader.Load(type);
    }
}
Host.Run(0.5f, 1f / 30f);
return 0;
