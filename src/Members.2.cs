/*
 * Reflection and scene helpers: Field and Method look members up by name through AccessTools and
 * throw when the name is not found, so a renamed game member stops patching instead of yielding
 * null.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EndlessContainment;

static class Members {
    internal static FieldInfo Field<T>(string name)
        => AccessTools.Field(typeof(T), name)
            ?? throw new System.MissingFieldException(typeof(T).FullName, name);

    internal static MethodInfo Method<T>(string name)
        => AccessTools.Method(typeof(T), name)
            ?? throw new System.MissingMethodException(typeof(T).FullName, name);

    /// <summary>
    /// Walks each root object, passing true so inactive children are included, and yields results
    /// lazily as the caller enumerates.
    /// </summary>
    internal static IEnumerable<T> InScene<T>(UnityEngine.SceneManagement.Scene scene)
        where T : Component {
        foreach (var root in scene.GetRootGameObjects())
            foreach (var item in root.GetComponentsInChildren<T>(true))
                yield return item;
    }
}
