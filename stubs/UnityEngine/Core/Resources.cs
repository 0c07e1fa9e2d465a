// Stand-in for UnityEngine's Resources (host engine, not rebuilt): Load/LoadAll answer from the assets
// the host's part registers with Host.AddResource(path, asset); FindObjectsOfTypeAll sees every live
// object, inactive ones and assets too.
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Load resolves only paths registered with the host, so a key must equal the path once
    /// backslashes become slashes and outer slashes are trimmed; unlike Unity's Resources, there is
    /// no LoadAsync, UnloadAsset or UnloadUnusedAssets.
    /// </summary>
    public static class Resources
    {
        private static string Clean(string path) => (path ?? string.Empty).Replace('\\', '/').Trim('/');

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type systemTypeInstance)
        {
            string p = Clean(path);
            foreach (var r in Host.Resources)
            {
                if (Clean(r.Key) != p || r.Value == null) continue;
                if (systemTypeInstance.IsInstanceOfType(r.Value)) return r.Value;
                if (r.Value is GameObject go && typeof(Component).IsAssignableFrom(systemTypeInstance))
                {
                    Component c = go.GetComponent(systemTypeInstance);
                    if (c != null) return c;
                }
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();

        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            string p = Clean(path);
            return Host.Resources
                .Where(r => r.Value != null && (p.Length == 0 || Clean(r.Key) == p || Clean(r.Key).StartsWith(p + "/")))
                .Select(r => systemTypeInstance.IsInstanceOfType(r.Value) ? r.Value
                    : r.Value is GameObject go && typeof(Component).IsAssignableFrom(systemTypeInstance) ? go.GetComponent(systemTypeInstance) : null)
                .Where(o => o != null)
                .ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var found = Object.FindAll<Object>(true).Where(type.IsInstanceOfType).ToList();
            foreach (var r in Host.Resources)
            {
                if (r.Value is GameObject go)
                {
                    if (go.scene.IsValid()) continue;
                    foreach (var g in go.transform.Walk())
                    {
                        if (type.IsInstanceOfType(g)) found.Add(g);
                        found.AddRange(g.GetComponents(type));
                    }
                }
                else if (r.Value != null && type.IsInstanceOfType(r.Value)) found.Add(r.Value);
            }
            return found.Distinct().ToArray();
        }
    }
}
