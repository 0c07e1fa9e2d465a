// Stand-in for BepInEx's PluginInfo (host loader, not rebuilt): what the chainloader knows about a loaded plug-in.
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new BepInDependency[0];

        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString()
        {
            return Metadata == null ? "(no metadata)" : $"{Metadata.Name} {Metadata.Version}";
        }
    }
}
