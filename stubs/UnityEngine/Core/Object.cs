// Stand-in for UnityEngine's Object (host engine, not rebuilt): names, instance ids, destroyed-equals-null,
// Instantiate (clones hierarchies), Destroy (end of frame through Host) and the Find functions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int nextInstanceId;
        private static readonly List<WeakReference<Object>> loose = new List<WeakReference<Object>>();
        private int m_InstanceID;
        private string m_Name = string.Empty;
        internal bool m_Destroyed;

        public Object()
        {
            m_InstanceID = ++nextInstanceId;
            if (!(this is GameObject) && !(this is Component))
            {
                lock (loose)
                {
                    if (loose.Count > 4096 && (loose.Count & 1023) == 0) loose.RemoveAll(w => !w.TryGetTarget(out Object o) || o.m_Destroyed);
                    loose.Add(new WeakReference<Object>(this));
                }
            }
        }

        public string name
        {
            get => this is Component c && !ReferenceEquals(c.m_GameObject, null) ? c.m_GameObject.m_Name : m_Name;
            set
            {
                if (this is Component c && !ReferenceEquals(c.m_GameObject, null)) c.m_GameObject.m_Name = value;
                else m_Name = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return Compare(this, (Object)other);
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;

        private static bool Compare(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null), bNull = ReferenceEquals(b, null);
            if (aNull && bNull) return true;
            if (bNull) return !Alive(a);
            if (aNull) return !Alive(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) => Compare(x, y);
        public static bool operator !=(Object x, Object y) => !Compare(x, y);
        public static implicit operator bool(Object exists) => Alive(exists);

        internal static IEnumerable<Object> LooseObjects()
        {
            var list = new List<Object>();
            lock (loose)
            {
                foreach (var w in loose)
                    if (w.TryGetTarget(out Object o) && !o.m_Destroyed) list.Add(o);
            }
            return list;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            Host.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            Host.DestroyNow(obj);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Instantiate((Object)original, parent, worldPositionStays);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation);
        }

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Cloner.Clone(original, null, true, position, rotation);
        }

        internal Object CloneLoose()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = ++nextInstanceId;
            copy.m_Name = m_Name + "(Clone)";
            lock (loose) loose.Add(new WeakReference<Object>(copy));
            copy.AfterClone();
            return copy;
        }

        // Lets a stand-in type deep-copy what a shallow member copy would share (e.g. arrays of a mesh).
        internal virtual void AfterClone()
        {
        }

        internal static IEnumerable<T> FindAll<T>(bool includeInactive) where T : class
        {
            foreach (var scene in SceneManagement.SceneManager.AllScenes())
            {
                foreach (var root in scene.roots.ToArray())
                {
                    foreach (var go in root.transform.Walk())
                    {
                        if (!includeInactive && !go.activeInHierarchy) continue;
                        if (go is T g) yield return g;
                        foreach (var c in go.m_Components.ToArray())
                            if (c is T t && !c.m_Destroyed) yield return t;
                    }
                }
            }
            if (typeof(T) == typeof(Object) || !typeof(Component).IsAssignableFrom(typeof(T)) && typeof(T) != typeof(GameObject))
            {
                foreach (var o in LooseObjects())
                    if (o is T t) yield return t;
            }
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll<T>(includeInactive).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(false).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
    }

    public enum FindObjectsSortMode
    {
        None = 0
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
        HideAndDontSave = 61
    }
}
