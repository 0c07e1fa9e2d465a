// host driver of the Unity stand-in, not a Unity API. Step(dt) runs one frame: Time advances, Start for
// new scripts, FixedUpdate, Update, coroutines, LateUpdate, the IMGUI pass (GUIHost.Frame
// over every OnGUI), end-of-frame coroutines, then objects given to Destroy are destroyed. Messages are
// found by reflection (private ones too) and cached per type; an exception in one is logged and the frame
// goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Host
    {
        private sealed class Messages
        {
            internal MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy;
            internal int Order;
        }

        private static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> doomed = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<string, Object> resources = new Dictionary<string, Object>();
        internal static int suspend;
        private static int registered;

        public static void Run(float seconds, float dt)
        {
            if (dt <= 0f) throw new ArgumentException("dt must be positive", nameof(dt));
            int frames = Math.Max(1, (int)Math.Round(seconds / dt));
            for (int i = 0; i < frames; i++) Step(dt);
        }

        public static void Step(float dt)
        {
            Time.Advance(dt);
            RunStarts();
            // FixedUpdate and the physics step run once per Step whatever dt is, while Unity runs
            // them zero or more times per frame to keep pace with the fixed timestep.
            Broadcast(m => m.FixedUpdate);
            Guard(() => Physics.Simulate(Time.fixedDeltaTime));
            Broadcast(m => m.Update);
            ResumeCoroutines(false);
            Broadcast(m => m.LateUpdate);
            GUIHost.Frame(() => Broadcast(m => m.OnGUI));
            ResumeCoroutines(true);
            DestroyDue();
        }

        // Makes a root object a project asset (a prefab): it leaves every scene, so its scene is not valid and
        // scene searches miss it, and its scripts get no more messages; Instantiate clones it into the active scene.
        public static void MakeAsset(GameObject root)
        {
            foreach (var g in root.transform.Walk().ToArray())
                foreach (var c in g.m_Components.ToArray()) Deactivate(c, true);
            SceneManager.MoveRoot(root, SceneManager.Assets);
        }

        // Resources.Load finds what the host's part registers here under a path (no extension).
        public static void AddResource(string path, Object asset)
        {
            resources[path] = asset;
        }

        internal static IEnumerable<KeyValuePair<string, Object>> Resources => resources.ToArray();

        private static void Guard(Action action)
        {
            if (action == null) return;
            foreach (Action a in action.GetInvocationList())
            {
                try
                {
                    a();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static Messages For(Type type)
        {
            if (cache.TryGetValue(type, out Messages m)) return m;
            m = new Messages();
            if (typeof(MonoBehaviour).IsAssignableFrom(type))
            {
                m.Awake = Find(type, "Awake");
                m.OnEnable = Find(type, "OnEnable");
                m.Start = Find(type, "Start");
                m.Update = Find(type, "Update");
                m.LateUpdate = Find(type, "LateUpdate");
                m.FixedUpdate = Find(type, "FixedUpdate");
                m.OnGUI = Find(type, "OnGUI");
                m.OnDisable = Find(type, "OnDisable");
                m.OnDestroy = Find(type, "OnDestroy");
                var order = (DefaultExecutionOrder)type.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault();
                m.Order = order?.order ?? 0;
            }
            cache[type] = m;
            return m;
        }

        private static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (mi != null) return mi.IsAbstract ? null : mi;
            }
            return null;
        }

        internal static MethodInfo FindMethod(Type type, string name, int parameters)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == parameters && !mi.IsAbstract) return mi;
            }
            return null;
        }

        private static void Call(Component c, MethodInfo method, params object[] arguments)
        {
            if (method == null) return;
            try
            {
                object result = method.Invoke(c, arguments);
                // A message that returns an IEnumerator starts a coroutine here even if it is
                // Update, LateUpdate or FixedUpdate, while Unity does not let those three be
                // coroutines.
                if (result is IEnumerator routine && c is MonoBehaviour mb && !mb.m_Destroyed && mb.gameObject.activeInHierarchy)
                    StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, c);
            }
            catch (Exception e)
            {
                Debug.LogException(e, c);
            }
        }

        // A message with one argument (a physics message such as OnTriggerEnter) to the scripts of an object.
        internal static void Send(GameObject go, string message, object argument)
        {
            foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>()) Call(b, FindMethod(b.GetType(), message, 1), argument);
        }

        private static void Broadcast(Func<Messages, MethodInfo> pick)
        {
            foreach (var b in behaviours.ToArray())
            {
                if (b.m_Destroyed || !b.m_Started || !b.m_EnableCalled) continue;
                MethodInfo m = pick(For(b.GetType()));
                if (m != null && b.isActiveAndEnabled) Call(b, m);
            }
        }

        private static void RunStarts()
        {
            foreach (var b in behaviours.ToArray())
            {
                if (b.m_Destroyed || b.m_Started || !b.m_Awoken || !b.isActiveAndEnabled) continue;
                b.m_Started = true;
                Call(b, For(b.GetType()).Start);
            }
        }

        internal static void Added(Component c)
        {
            Register(c);
            if (suspend == 0 && !ReferenceEquals(c.m_GameObject, null) && c.m_GameObject.activeInHierarchy) Activate(c);
        }

        internal static void Register(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            Messages m = For(c.GetType());
            c.m_Order = ++registered;
            int i = behaviours.Count;
            while (i > 0 && For(behaviours[i - 1].GetType()).Order > m.Order) i--;
            behaviours.Insert(i, mb);
        }

        internal static void Activate(Component c)
        {
            if (c.m_Destroyed) return;
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                Call(c, For(c.GetType()).Awake);
                if (c.m_Destroyed || !c.m_GameObject.activeInHierarchy) return;
            }
            if (!c.m_EnableCalled && (!(c is Behaviour b) || b.m_Enabled))
            {
                c.m_EnableCalled = true;
                Call(c, For(c.GetType()).OnEnable);
            }
        }

        internal static void Deactivate(Component c, bool stopCoroutines)
        {
            if (c.m_EnableCalled)
            {
                c.m_EnableCalled = false;
                Call(c, For(c.GetType()).OnDisable);
            }
            if (stopCoroutines && c is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        internal static void ActivateTree(GameObject go)
        {
            foreach (var g in go.transform.Walk().ToArray())
            {
                if (g.m_Destroyed || !g.activeInHierarchy) continue;
                foreach (var c in g.m_Components.ToArray()) Activate(c);
            }
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            if (active)
            {
                ActivateTree(go);
                return;
            }
            foreach (var g in go.transform.Walk().ToArray())
            {
                if (!g.m_ActiveSelf && !ReferenceEquals(g, go)) continue;
                foreach (var c in g.m_Components.ToArray()) Deactivate(c, true);
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.m_Destroyed || ReferenceEquals(b.m_GameObject, null) || !b.m_GameObject.activeInHierarchy) return;
            if (b.m_Enabled) Activate(b);
            else Deactivate(b, false);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            owner.m_Coroutines.Add(co);
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        private static void Finish(Coroutine co)
        {
            co.done = true;
            co.stack.Clear();
            co.owner?.m_Coroutines.Remove(co);
        }

        private static void Advance(Coroutine co)
        {
            co.lastFrame = Time.frameCount;
            co.wait = null;
            int guard = 0;
            while (!co.done)
            {
                if (co.stack.Count == 0)
                {
                    Finish(co);
                    return;
                }
                IEnumerator top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, co.owner);
                    Finish(co);
                    return;
                }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    if (++guard > 100000)
                    {
                        Debug.LogError("Coroutine nests too deep");
                        Finish(co);
                        return;
                    }
                    co.stack.Push(nested);
                    continue;
                }
                co.wait = current;
                if (current is WaitForSeconds w) co.resumeAt = Time.time + w.m_Seconds;
                return;
            }
        }

        private static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                MonoBehaviour owner = co.owner;
                if (owner == null || owner.m_Destroyed || !owner.gameObject.activeInHierarchy)
                {
                    Finish(co);
                    continue;
                }
                object w = co.wait;
                if (endOfFrame)
                {
                    if (w is WaitForEndOfFrame) Advance(co);
                    continue;
                }
                // A yielded value that is not an IEnumerator and is none of the three types
                // checked here resumes on the next frame after Update, while Unity resumes a
                // WaitForFixedUpdate after FixedUpdate instead.
                if (w is WaitForEndOfFrame || co.lastFrame == Time.frameCount) continue;
                if (w is WaitForSeconds && Time.time < co.resumeAt) continue;
                if (w is Coroutine other && !other.done) continue;
                Advance(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        internal static void QueueDestroy(Object obj, float t)
        {
            doomed.Add(new KeyValuePair<Object, float>(obj, t > 0f ? Time.time + t : float.NegativeInfinity));
        }

        private static void DestroyDue()
        {
            for (int pass = 0; pass < 16; pass++)
            {
                var due = doomed.Where(d => d.Value <= Time.time).ToList();
                if (due.Count == 0) return;
                doomed.RemoveAll(d => d.Value <= Time.time);
                foreach (var d in due) DestroyNow(d.Key);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead: " + t.name);
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                default:
                    if (obj is ScriptableObject)
                    {
                        SendLoose(obj, "OnDisable");
                        SendLoose(obj, "OnDestroy");
                    }
                    obj.m_Destroyed = true;
                    break;
            }
        }

        private static void SendLoose(Object obj, string name)
        {
            MethodInfo m = FindMethod(obj.GetType(), name, 0);
            if (m == null) return;
            try
            {
                m.Invoke(obj, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, obj);
            }
        }

        private static void DestroyComponent(Component c)
        {
            Deactivate(c, true);
            if (c.m_Awoken) Call(c, For(c.GetType()).OnDestroy);
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                behaviours.Remove(mb);
            }
            c.m_GameObject?.m_Components.Remove(c);
            c.m_Destroyed = true;
        }

        private static void DestroyGameObject(GameObject go)
        {
            var all = go.transform.Walk().ToList();
            if (go.activeInHierarchy) ActiveChanged(go, false);
            foreach (var g in all)
            {
                foreach (var c in g.m_Components.ToArray())
                {
                    if (c.m_Destroyed) continue;
                    if (c.m_Awoken) Call(c, For(c.GetType()).OnDestroy);
                    if (c is MonoBehaviour mb)
                    {
                        mb.StopAllCoroutines();
                        behaviours.Remove(mb);
                            }
                }
            }
            Transform t = go.transform;
            if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
            else go.m_Scene?.roots.Remove(go);
            foreach (var g in all)
            {
                foreach (var c in g.m_Components) c.m_Destroyed = true;
                g.m_Destroyed = true;
            }
        }
    }
}
