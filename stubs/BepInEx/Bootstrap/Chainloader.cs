// Stand-in for BepInEx's Chainloader (host loader, not rebuilt): loads a plug-in type onto a
// GameObject the way the real loader does and keeps PluginInfos by GUID.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        public static BaseUnityPlugin Load(Type pluginType, GameObject host = null)
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            if (metadata == null)
            {
                throw new ArgumentException($"{pluginType.FullName} has no BepInPlugin attribute.", nameof(pluginType));
            }
            PluginInfo info = Describe(pluginType, metadata);
            foreach (BepInDependency dependency in info.Dependencies)
            {
                // Only a hard dependency's GUID is checked here; BepInEx also checks minimum
                // dependency versions and incompatibilities before loading a plug-in.
                if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                    && !PluginInfos.ContainsKey(dependency.DependencyGUID))
                {
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: {dependency.DependencyGUID}");
                    return null;
                }
            }
            if (host == null)
            {
                if (ManagerObject == null)
                {
                    ManagerObject = new GameObject("BepInEx_Manager");
                }
                host = ManagerObject;
            }
            PluginInfos[metadata.GUID] = info;
            Log.LogInfo($"Loading [{info}]");
            try
            {
                return (BaseUnityPlugin)host.AddComponent(pluginType);
            }
            catch
            {
                PluginInfos.Remove(metadata.GUID);
                throw;
            }
        }

        internal static PluginInfo Describe(Type pluginType, BepInPlugin metadata)
        {
            return new PluginInfo
            {
                Metadata = metadata,
                Dependencies = Attribute.GetCustomAttributes(pluginType, typeof(BepInDependency)).Cast<BepInDependency>().ToArray()
            };
        }
    }
}
