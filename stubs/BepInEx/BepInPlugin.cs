// Stand-in for BepInEx's plug-in attributes (host loader, not rebuilt): the metadata the chainloader reads.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version string that System.Version can't parse becomes 0.0 here; BepInEx tries a
            // semantic-version parse and otherwise keeps null.
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : new Version(0, 0);
        }

        public string GUID { get; protected set; }

        public string Name { get; protected set; }

        public Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; protected set; }

        public DependencyFlags Flags { get; protected set; }
    }
}
