/*
 * Finds a networked chicken prefab and its announcement key, and carries a chicken through the
 * tool recycler by reading and writing the recycler's private fields. Capture searches the scene,
 * loaded specimens and deposit types, then registered network prefabs and loaded chickens, and
 * optionally Resources, and registers the result with the client. For recycling, callers check
 * Current, IsBusy and WasJustDropped, then run Process as a coroutine. Process claims the
 * recycler's _taking slot, broadcasts the recycle message, moves the chicken along the recycler's
 * path, calls complete, and releases the slot in a finally block.
 */
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections;
using System.Linq;

namespace EndlessContainment;

/// <summary>Serialized state of a specimen breach.</summary>
[Serializable] public sealed class SpecimenBreachSave
{
    public float seconds;
    public int shredded;
}

/// <summary>Finds the game's chicken prefab and its announcement in a scene or in loaded assets.</summary>
static class SpecimenAssets
{
    static readonly System.Reflection.FieldInfo chickenField = Members.Field<YolkSpecimen>("_chickenPrefab");
    static readonly System.Reflection.FieldInfo voiceField = Members.Field<YolkSpecimen>("_brokenAnnouncement");
    internal static Chicken Prefab { get; private set; }
    /// <summary>
    /// Reset to this key whenever Capture finds a prefab without a recorded announcement.
    /// </summary>
    internal static string Announcement { get; private set; } = "SecureSpecimen";

    /// <summary>
    /// Accepts only a prefab asset: its scene is invalid, it has a NetworkIdentity, and its assetId
    /// is nonzero.
    /// </summary>
    static bool Valid(Chicken chicken) => chicken && !chicken.gameObject.scene.IsValid()
                                           && chicken.TryGetComponent(out NetworkIdentity network) && network.assetId != 0;

    internal static void Capture(Scene scene, bool loadResources = true)
    {
        // The search runs only until a prefab is found; later calls skip it and keep the existing
        // announcement.
        if (!Prefab)
        {
            // Only a networked prefab asset counts; live instances belong to a scene.
            var source = Members.InScene<YolkSpecimen>(scene)
                .Concat(Resources.FindObjectsOfTypeAll<YolkSpecimen>())
                .Concat(Resources.FindObjectsOfTypeAll<TerrainDepositType>().Select(type => type.freedDepositPrefab).OfType<YolkSpecimen>())
                .FirstOrDefault(candidate => candidate && Valid((Chicken)chickenField.GetValue(candidate)));
            if (source) Prefab = (Chicken)chickenField.GetValue(source);
            else
            {
                // Otherwise look among the registered network prefabs, then among loaded chickens.
                Prefab = (NetworkManager.singleton?.spawnPrefabs ?? Enumerable.Empty<GameObject>())
                             .Concat(NetworkClient.prefabs.Values).Where(prefab => prefab)
                             .Select(prefab => prefab.GetComponent<Chicken>()).FirstOrDefault(Valid)
                         ?? Resources.FindObjectsOfTypeAll<Chicken>().FirstOrDefault(Valid);
            }
            // Resources.LoadAll with an empty path loads every TerrainDepositType under Resources,
            // so callers can turn this last search off.
            if (!Prefab && loadResources)
            {
                source = Resources.LoadAll<TerrainDepositType>(string.Empty)
                    .Select(type => type.freedDepositPrefab).OfType<YolkSpecimen>()
                    .FirstOrDefault(candidate => Valid((Chicken)chickenField.GetValue(candidate)));
                if (source) Prefab = (Chicken)chickenField.GetValue(source);
            }
            // When the prefab came from the network prefab or chicken search, source is null and
            // the announcement reverts to the default.
            var voice = source ? (string)voiceField.GetValue(source) : null;
            Announcement = string.IsNullOrEmpty(voice) ? "SecureSpecimen" : voice;
        }
        // Runs on every call, registering the prefab with the client only when its assetId is not
        // already known.
        if (Prefab && Prefab.TryGetComponent(out NetworkIdentity network)
            && !NetworkClient.prefabs.ContainsKey(network.assetId)) NetworkClient.RegisterPrefab(Prefab.gameObject);
    }
}

/// <summary>Moves a chicken through the tool recycler using the recycler's own placement route.</summary>
static class SpecimenRecycler
{
    static readonly System.Reflection.FieldInfo instance = Members.Field<ToolRecycler>("s_instance");
    static readonly System.Reflection.FieldInfo start = Members.Field<ToolRecycler>("enterStart");
    static readonly System.Reflection.FieldInfo end = Members.Field<ToolRecycler>("enterEnd");
    static readonly System.Reflection.FieldInfo detection = Members.Field<ToolRecycler>("detectionTrigger");
    static readonly System.Reflection.FieldInfo droppedWithin = Members.Field<ToolRecycler>("_onlyDroppedWithin");
    static readonly System.Reflection.FieldInfo taking = Members.Field<ToolRecycler>("_taking");
    static readonly System.Reflection.FieldInfo placement = Members.Field<ToolRecycler>("placementSeconds");
    static readonly System.Reflection.FieldInfo conveyor = Members.Field<ToolRecycler>("conveyorSeconds");
    /// <summary>
    /// Bound as a static delegate, so Place must be static and take the chicken as a HeldItem plus
    /// a position.
    /// </summary>
    static readonly Action<HeldItem, Vector3> place =
        (Action<HeldItem, Vector3>)Delegate.CreateDelegate(typeof(Action<HeldItem, Vector3>), Members.Method<ToolRecycler>("Place"));

    /// <summary>
    /// Returns null unless the stored instance is alive, in this scene, active and enabled, and has
    /// both path transforms.
    /// </summary>
    internal static ToolRecycler Current(Scene scene)
        => instance.GetValue(null) is ToolRecycler recycler && recycler && recycler.gameObject.scene == scene
           && recycler.isActiveAndEnabled && (Transform)start.GetValue(recycler) && (Transform)end.GetValue(recycler)
            ? recycler : null;
    internal static Vector3 Intake(ToolRecycler recycler)
    {
        Vector3 from = ((Transform)start.GetValue(recycler)).position, exit = ((Transform)end.GetValue(recycler)).position;
        // Offset 0.55 units along the normalized Facility.Flat of (start − end), then 0.14 units
        // up from the start point.
        return from + Facility.Flat(from - exit).normalized * 0.55f + Vector3.up * 0.14f;
    }
    internal static bool IsBusy(ToolRecycler recycler) => (HeldItem)taking.GetValue(recycler) != null;
    internal static Transform Hopper(ToolRecycler recycler) => ((CollisionEventForwarder)detection.GetValue(recycler))?.transform;
    /// <summary>
    /// A negative LastDropTime never counts. With a 2 s window, a drop 1.5 s ago is true and one
    /// 2.5 s ago is false.
    /// </summary>
    internal static bool WasJustDropped(ToolRecycler recycler, Chicken chicken)
        => chicken.LastDropTime >= 0f && Time.time - chicken.LastDropTime <= (float)droppedWithin.GetValue(recycler);
    internal static void Release(ToolRecycler recycler, Chicken chicken)
    {
        // Clears the slot only if this chicken still holds it, so another item's claim is left
        // alone.
        if (recycler && taking.GetValue(recycler) == (object)chicken) taking.SetValue(recycler, null);
    }
    internal static IEnumerator Process(ToolRecycler recycler, Chicken chicken, Action<Chicken> complete)
    {
        // Claimed before any motion, so IsBusy is true for the whole move.
        taking.SetValue(recycler, chicken);
        try
        {
            var offset = ShreddingMachine.BoundsCenterOffset(chicken.gameObject);
            var from = chicken.transform.position;
            var entry = ((Transform)start.GetValue(recycler)).position - offset;
            var exit = ((Transform)end.GetValue(recycler)).position - offset;
            // Both durations are at least 0.05 s, so the divisions in the loop never divide by
            // zero.
            var placeFor = Mathf.Max(0.05f, (float)placement.GetValue(recycler));
            var beltFor = Mathf.Max(0.05f, (float)conveyor.GetValue(recycler));
            FacilityWire.Broadcast(new ToolRecycler.RecycleMessage { delay = placeFor, colors = chicken.ShredColors });
            for (var elapsed = 0f; elapsed < placeFor + beltFor; elapsed += Time.deltaTime)
            {
                // A destroyed chicken ends the coroutine early; the finally block still frees the
                // slot and complete is not called.
                if (!chicken) yield break;
                // Placement eases in cubically. With placeFor 1 s, halfway through (0.5 s) the
                // chicken has covered 0.125 of the way to entry; the belt phase moves linearly to
                // exit.
                var progress = elapsed / placeFor;
                var position = elapsed < placeFor
                    ? Vector3.Lerp(from, entry, progress * progress * progress)
                    : Vector3.Lerp(entry, exit, (elapsed - placeFor) / beltFor);
                place(chicken, position);
                yield return null;
            }
            if (chicken)
            {
                // Snaps to the exit because the last frame's elapsed time usually stops short of
                // the full duration.
                place(chicken, exit);
                complete(chicken);
            }
        }
        finally
        {
            Release(recycler, chicken);
        }
    }
}
