// The start: does the host's part and no more. It loads EndlessContainment.dll the way BepInEx's
// chainloader does, hosts one endless session the way the game does, runs frames, and exits.
using System.IO;
using UnityEngine;

string data = Path.Combine(Path.GetTempPath(), "endless-containment-example");
if (Directory.Exists(data)) Directory.Delete(data, true);
HostSession.LoadPlugins(data);
HostSession.Start(0, true);
Host.Run(10f, HostSession.Frame);
HostSession.Stop();
return 0;
