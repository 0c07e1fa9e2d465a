// Stand-in for UnityEngine's ScriptableObject (host engine, not rebuilt): an asset object; CreateInstance
// runs its Awake and OnEnable.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's ScriptableObject, it has no CreateInstance overload that takes a class name
    /// string.
    /// </summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Cloner.CreateDefault(type);
            so.name = string.Empty;
            Call(so, "Awake");
            Call(so, "OnEnable");
            return so;
        }

        private static void Call(ScriptableObject so, string message)
        {
            var m = Host.FindMethod(so.GetType(), message, 0);
            if (m == null) return;
            try
            {
                m.Invoke(so, null);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, so);
            }
        }
    }
}
