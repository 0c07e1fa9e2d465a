/*
 * Extends the game's coat catalog with generated uniforms and tracks each player's ownership of
 * those added entries separately from the game's 64-bit owned mask. Expand clones the original
 * catalog once and appends the generated colors, palette entries and finish entries.
 * AttachToWardrobe and AttachToShop swap that clone into the wardrobe manager and shop, and the
 * Harmony patches call them whenever those objects wake or rebuild. On the server, Purchase and
 * Load fill the ownership dictionary and push each player's mask to that player's connection,
 * where Receive stores it. UniformSurface recolors outfit renderers for finish entries, and Clear
 * must run before another run because the catalog and offsets are cached statically.
 */
using HarmonyLib;
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace EndlessContainment
{
    internal static class Uniforms
    {
        /// <summary>
        /// FieldInfo and MethodInfo handles are resolved once and used to read and replace catalogs
        /// and synced entries on game objects that the code reaches by reflection rather than by
        /// direct member access.
        /// </summary>
        private static readonly System.Reflection.FieldInfo catalogEntries = Members.Field<CoatCatalog>("entries");
        private static readonly System.Reflection.FieldInfo wardrobeCatalog = Members.Field<CoatWardrobeManager>("_catalog");
        private static readonly System.Reflection.FieldInfo shopCatalog = Members.Field<CoatShopApp>("catalog");
        private static readonly System.Reflection.FieldInfo wardrobeEntries = Members.Field<CoatWardrobeManager>("_entries");
        /// <summary>
        /// Read with GetValue(null), so this is a static field; its value is cast to
        /// Action&lt;ulong&gt; and invoked to tell listeners whose coats changed.
        /// </summary>
        private static readonly System.Reflection.FieldInfo changed = Members.Field<CoatWardrobeManager>("AnyCoatChanged");
        private static readonly System.Reflection.MethodInfo ensure = Members.Method<CoatWardrobeManager>("ServerEnsureEntry");
        /// <summary>
        /// Ownership of added entries by steam id, filled only on the server. Players who own no
        /// extras have no key, and Get then returns the default, empty mask.
        /// </summary>
        private static readonly Dictionary<ulong, UniformOwnership> owned = [];
        /// <summary>
        /// Catalog index of the first added entry, equal to the original entry count; stays -1
        /// until Expand succeeds, which makes IsExtra false for every index.
        /// </summary>
        private static int firstExtra = -1;

        /// <summary>
        /// Offsets counted from firstExtra: 0–63 come from Generate, finishes start at offset 128,
        /// the gold finish is offset 192, and AddedCount 193 covers offsets 0 to 192.
        /// </summary>
        internal const int OriginalAddedCount = 64;
        internal const int FirstGradient = OriginalAddedCount * 2;
        internal const int GoldIndex = FirstGradient + UniformFinishes.GradientCount;
        internal const int AddedCount = GoldIndex + 1;
        /// <summary>
        /// One base hue per family of eight generated entries; Generate picks the row with id / 8.
        /// </summary>
        static readonly float[] Hues = [.045f, .105f, .19f, .34f, .48f, .56f, .67f, .83f];
        /// <summary>
        /// Indexed as [family, step], giving an 8 by 8 table that matches the 64 generated ids.
        /// </summary>
        static readonly string[,] Names = {
            {"Smoked Umber","Burnt Clay","Red Copper","Stone Rose","Fired Terracotta","Red Rust","Dusty Apricot","Dusty Salmon"},
            {"Dark Khaki","Brown Ochre","Antique Brass","Sandstone","Golden Ochre","Amber Gold","Pale Wheat","Soft Gold"},
            {"Moss Stone","Olive Drab","Fern Olive","Lichen Grey","Meadow Olive","Citron Leaf","Soft Sage","Golden Moss"},
            {"Spruce Grey","Pine Green","Forest Green","Eucalyptus","Juniper Green","Clover Green","Mist Green","Jade Green"},
            {"Dark Patina","Deep Teal","Jade Teal","Sea Glass","Lagoon Teal","Verdigris","Pale Seafoam","Sea Green"},
            {"Storm Grey","Harbor Blue","Deep Cerulean","Glacier Grey","Steel Blue","Ocean Azure","Mist Blue","Clear Sky"},
            {"Ink Slate","Twilight Blue","Deep Indigo","Dusty Periwinkle","Evening Violet","Royal Blue","Blue Haze","Iris Blue"},
            {"Aubergine Grey","Dark Plum","Mulberry","Ash Lilac","Orchid Plum","Wild Orchid","Lilac Mist","Heather Violet"},
        };

        /// <summary>
        /// Uses the singleton manager only if it belongs to the given scene; otherwise it takes the
        /// first manager in that scene that has a catalog. Every shop found in the scene is
        /// attached.
        /// </summary>
        internal static void Prepare(Scene scene)
        {
            CoatWardrobeManager manager = CoatWardrobeManager.instance;
            if (manager == null || manager.gameObject.scene != scene)
                manager = Members.InScene<CoatWardrobeManager>(scene).FirstOrDefault(item => item.Catalog != null);
            if (manager != null)
                AttachToWardrobe(manager);
            foreach (CoatShopApp shop in Members.InScene<CoatShopApp>(scene))
                AttachToShop(shop);
        }

        /// <summary>
        /// The expanded clone shared by wardrobe and shops. Once set, Expand returns it without
        /// looking at its argument, so every caller gets the same object until Clear destroys it.
        /// </summary>
        static CoatCatalog catalogue;

        /// <summary>
        /// Returns null when the source has no entries or no positive price, because all added
        /// prices are derived from the highest original price. After a success it stays cached.
        /// </summary>
        static CoatCatalog Expand(CoatCatalog original)
        {
            if (catalogue != null)
                return catalogue;
            if (original == null)
                return null;
            CoatCatalogEntry[] entries = (CoatCatalogEntry[])catalogEntries.GetValue(original) ?? [];
            if (entries.Length == 0)
                return null;
            // DefaultIfEmpty makes an all-null entry array yield 0, which then takes the null
            // return below.
            int highest = entries.Where(entry => entry != null).Select(entry => entry.priceCents).DefaultIfEmpty().Max();
            if (highest <= 0)
                return null;
            // Cloning leaves the source asset's entry array untouched. DontSave keeps the clone
            // out of saved scenes and asset unloading, so it has to be destroyed explicitly, which
            // Clear does.
            CoatCatalog expanded = UnityEngine.Object.Instantiate(original);
            expanded.name = "Endless Containment Uniform Catalog";
            expanded.hideFlags = HideFlags.DontSave;
            // The palette generator is given the originals plus the 64 generated entries. The
            // finishes are appended last, so their offset lines up with FirstGradient only if the
            // entries before them total 128.
            CoatCatalogEntry[] basic = entries.Concat(Generate(highest)).ToArray();
            catalogEntries.SetValue(expanded, basic.Concat(UniformPalette.Generate(highest, basic))
                .Concat(UniformFinishes.CatalogEntries(highest, true)).ToArray());
            // Extras begin directly after the original entries, so every added catalog index
            // equals firstExtra plus its offset.
            firstExtra = entries.Length;
            catalogue = expanded;
            Plugin.Log.LogInfo("Added " + AddedCount + " outfits to " + firstExtra + " original uniforms.");
            return expanded;
        }

        /// <summary>
        /// Replaces the manager's catalog only when Expand produced a clone and the manager is not
        /// already using it.
        /// </summary>
        internal static void AttachToWardrobe(CoatWardrobeManager wardrobe)
        {
            CoatCatalog expanded = Expand(wardrobe.Catalog);
            if (expanded != null && wardrobe.Catalog != expanded)
                wardrobeCatalog.SetValue(wardrobe, expanded);
        }

        /// <summary>
        /// The wardrobe is attached first. If the shop's own catalog is null but a clone is already
        /// cached, Expand still returns that clone, so the shop receives it anyway.
        /// </summary>
        internal static void AttachToShop(CoatShopApp shop)
        {
            CoatWardrobeManager wardrobe = CoatWardrobeManager.instance;
            if (wardrobe != null)
                AttachToWardrobe(wardrobe);
            CoatCatalog expanded = Expand((CoatCatalog)shopCatalog.GetValue(shop));
            if (expanded == null)
                return;
            // Covers the case where only the shop held a usable source catalog, so the wardrobe
            // and shop still end up on one shared clone.
            if (wardrobe != null && wardrobe.Catalog != expanded)
                wardrobeCatalog.SetValue(wardrobe, expanded);
            if ((CoatCatalog)shopCatalog.GetValue(shop) != expanded)
                shopCatalog.SetValue(shop, expanded);
        }

        /// <summary>
        /// The result is the requested percentage of baseCents, clamped between 125% rounded up and
        /// 275% truncated. For example, base 1000 at percent 200 gives 2000, at 100 it is raised to
        /// 1250, and at 300 it is cut to 2750. Long arithmetic avoids overflow before the final cap
        /// at int.MaxValue.
        /// </summary>
        internal static int Price(int baseCents, int percent)
        {
            long requested = ((long)baseCents * percent + 50) / 100;
            long floor = ((long)baseCents * 125 + 99) / 100;
            long ceiling = ((long)baseCents * 275) / 100;
            return (int)Math.Min(int.MaxValue, Math.Max(floor, Math.Min(ceiling, requested)));
        }

        /// <summary>
        /// Uses a constant seed instead of run state. Each entry draws hue, saturation, value and
        /// price in that order, so reordering the draws shifts every later entry.
        /// </summary>
        internal static IEnumerable<CoatCatalogEntry> Generate(int highest)
        {
            LayoutRandom random = new LayoutRandom(0x43EF1962, 0);
            for (int id = 0; id < OriginalAddedCount; id++)
            {
                // Example: id 19 gives family 2 and step 3, which is "Lichen Grey" with a hue of
                // .19 ± .022.
                int family = id / 8, step = id % 8;
                float hue = Hues[family] + random.Between(-.022f, .022f);
                // Saturation cycles with step % 3 through .28, .425 and .57, then gets jitter and
                // is clamped to .19–.70.
                float saturation = Mathf.Clamp(.28f + (step % 3) * .145f + random.Between(-.065f, .065f), .19f, .70f);
                // Brightness rises from .30 at step 0 to .839 at step 7, plus or minus .022.
                float value = .30f + step * .077f + random.Between(-.022f, .022f);
                yield return new CoatCatalogEntry
                {
                    id = ExtraId(id),
                    nameKey = Names[family, step],
                    color = Color.HSVToRGB(hue, saturation, value),
                    priceCents = Price(highest, 125 + random.Index(151)),
                    ownedByDefault = false,
                };
            }
        }
        /// <summary>
        /// Offset 0 becomes "ec-uniform-01" and offset 192 becomes "ec-uniform-193". Load finds
        /// saved ids through catalog.IndexOf with these strings, and Collect strips saved ids by
        /// this prefix.
        /// </summary>
        internal static string ExtraId(int index) => IdPrefix + (index + 1).ToString("00", CultureInfo.InvariantCulture);
        internal static bool IsExtra(int index) => firstExtra >= 0 && index >= firstExtra && index < firstExtra + AddedCount;
        /// <summary>
        /// Returns the offset within the finish block, or -1 for originals and the first 128
        /// extras. Example: with firstExtra 10, index 143 is offset 133 and returns 5; the gold
        /// entry returns 64.
        /// </summary>
        internal static int FinishIndex(int index)
        {
            if (index < 0 || !IsExtra(index))
                return -1;
            int offset = index - firstExtra;
            return offset >= FirstGradient ? offset - FirstGradient : -1;
        }

        const string IdPrefix = "ec-uniform-";

        /// <summary>
        /// The server answers for any player from the dictionary. A client knows only its own mask,
        /// so for any other steam id it reports nothing owned.
        /// </summary>
        static UniformOwnership Get(ulong id)
        {
            if (NetworkServer.active)
                return owned.TryGetValue(id, out UniformOwnership item) ? item : default;
            return Player.Local != null && Player.Local.playerController != null && id == Player.Local.playerController.steamId
                ? localMask : default;
        }

        internal static bool OwnsExtra(ulong id, int index) => IsExtra(index) && Get(id).Contains(index - firstExtra);
        /// <summary>
        /// Packs the four parts of the mask into the wire message for one connection. The caller
        /// chooses which connection receives which player's mask.
        /// </summary>
        internal static void Send(NetworkConnectionToClient peer, ulong steamId)
        {
            UniformOwnership mask = Get(steamId);
            peer.Send(new FacilityWire.Coats
            {
                owned = mask.original,
                additional = mask.additional,
                gradients = mask.gradients,
                gold = mask.gold,
            });
        }

        /// <summary>
        /// The client's copy of its own ownership from the last received message. On a host it is
        /// never written, because Get reads the dictionary there.
        /// </summary>
        static UniformOwnership localMask;
        /// <summary>
        /// A host skips the overwrite because its dictionary is authoritative. Both host and client
        /// still fire the change event with the local steam id, or 0 when no local player exists,
        /// so views refresh.
        /// </summary>
        internal static void Receive(FacilityWire.Coats message)
        {
            if (!NetworkServer.active)
                localMask = new UniformOwnership(message.owned, message.additional, message.gradients, message.gold);
            (changed.GetValue(null) as Action<ulong>)?.Invoke(Player.Local != null && Player.Local.playerController != null
                ? Player.Local.playerController.steamId : 0);
        }

        /// <summary>
        /// Returns false on clients, for steam id 0, for non-extra indices and for entries already
        /// owned. ServerEnsureEntry is invoked before ownership is recorded. The new mask goes only
        /// to ready connections belonging to the buyer that are either the host's own connection or
        /// verified.
        /// </summary>
        internal static bool Purchase(CoatWardrobeManager wardrobe, ulong id, int index)
        {
            if (!NetworkServer.active || id == 0 || !IsExtra(index) || OwnsExtra(id, index))
                return false;
            ensure.Invoke(wardrobe, [id]);
            owned[id] = Get(id).With(index - firstExtra);
            foreach (NetworkConnectionToClient peer in NetworkServer.connections.Values)
                if (peer.isReady && IncrementalTank.ServerSteamId(peer) == id && (peer == NetworkServer.localConnection || Protocol.Verified.Contains(peer)))
                    Send(peer, id);
            (changed.GetValue(null) as Action<ulong>)?.Invoke(id);
            return true;
        }

        /// <summary>
        /// Appends catalog indices of owned extras to the game's list; does nothing before Expand
        /// has set firstExtra.
        /// </summary>
        internal static void AddOwned(ulong id, List<int> result)
        {
            if (firstExtra < 0)
                return;
            UniformOwnership mask = Get(id);
            for (int offset = 0; offset < AddedCount; offset++)
                if (mask.Contains(offset))
                    result.Add(firstExtra + offset);
        }

        /// <summary>
        /// For every player with a dictionary entry, removes all prefixed ids from the saved list
        /// and writes back the current mask, so duplicates cannot build up. Players with no entry
        /// keep their saved ids unchanged.
        /// </summary>
        internal static void Collect(CoatSaveData data)
        {
            if (data?.players == null)
                return;
            foreach (CoatPlayerSaveEntry player in data.players)
                if (player != null && owned.TryGetValue(player.steamId, out UniformOwnership mask))
                {
                    List<string> result = new List<string>(player.ownedCoatIds ?? []);
                    result.RemoveAll(id => id?.StartsWith(IdPrefix, StringComparison.Ordinal) == true);
                    for (int offset = 0; offset < AddedCount; offset++)
                        if (mask.Contains(offset))
                            result.Add(ExtraId(offset));
                    player.ownedCoatIds = result.ToArray();
                }
        }

        /// <summary>
        /// Replaces the game's loading. It clears the synced entries and the ownership dictionary,
        /// then rebuilds both from saved ids. Ids that map to neither an extra nor an original
        /// index below 64 are dropped.
        /// </summary>
        internal static void Load(CoatWardrobeManager wardrobe, CoatSaveData data)
        {
            if (!NetworkServer.active)
                return;
            // Clearing happens before the catalog check, so a missing catalog or missing data
            // leaves every player with empty state.
            SyncList<CoatOwnership> entries = (SyncList<CoatOwnership>)wardrobeEntries.GetValue(wardrobe);
            entries.Clear();
            owned.Clear();
            CoatCatalog catalog = wardrobe.Catalog;
            if (catalog == null || data?.players == null)
                return;
            foreach (CoatPlayerSaveEntry player in data.players)
            {
                if (player == null || player.steamId == 0)
                    continue;
                ulong baseMask = 0;
                UniformOwnership mask = default;
                foreach (string id in player.ownedCoatIds ?? [])
                {
                    int index = catalog.IndexOf(id);
                    if (IsExtra(index))
                        mask = mask.With(index - firstExtra);
                    else if (index >= 0 && index < OriginalAddedCount)
                        baseMask |= 1UL << index;
                }
                if (mask.Any)
                    owned[player.steamId] = mask;
                // An extra can stay equipped only if it is in the loaded mask. An original needs
                // its bit in the saved or default mask. Example: with index 5 equipped and only
                // bit 5 of the default mask set, 1UL << 5 matches and it stays; otherwise the
                // catalog default is equipped.
                int equipped = catalog.IndexOf(player.equippedCoatId);
                bool allowed = IsExtra(equipped) ? mask.Contains(equipped - firstExtra)
                    : equipped >= 0 && equipped < OriginalAddedCount && ((baseMask | catalog.DefaultOwnedMask) & (1UL << equipped)) != 0;
                entries.Add(new CoatOwnership { steamId = player.steamId, ownedMask = baseMask, equipped = allowed ? equipped : catalog.DefaultEquippedIndex, });
            }
            // Every ready, spawned connection that is local or verified receives its own player's
            // mask. The final event with 0 signals a change not tied to one player.
            foreach (NetworkConnectionToClient peer in NetworkServer.connections.Values)
                if (peer.isReady && peer.identity != null && (peer == NetworkServer.localConnection || Protocol.Verified.Contains(peer)))
                    Send(peer, IncrementalTank.ServerSteamId(peer));
            (changed.GetValue(null) as Action<ulong>)?.Invoke(0);
        }

        /// <summary>
        /// Resets all static state and destroys the cached catalog, so the next Expand clones a
        /// fresh one and recomputes firstExtra.
        /// </summary>
        internal static void Clear()
        {
            owned.Clear();
            localMask = default;
            firstExtra = -1;
            if (catalogue != null)
                UnityEngine.Object.Destroy(catalogue);
            catalogue = null;
            UniformFinishes.Clear();
            UniformSurface.Clear();
        }
    }

    /// <summary>
    /// Attaches the expanded catalog as soon as a wardrobe manager wakes during a run.
    /// </summary>
    [HarmonyPatch(typeof(CoatWardrobeManager), "Awake")]
    static class ExpandRuntimeWardrobe { static void Postfix(CoatWardrobeManager __instance) { if (Run.Active) Uniforms.AttachToWardrobe(__instance); } }

    /// <summary>
    /// A prefix, so the shop already holds the expanded catalog when its server start logic runs.
    /// </summary>
    [HarmonyPatch(typeof(CoatShopApp), "OnStartServer")]
    static class ExpandServerUniformShop { static void Prefix(CoatShopApp __instance) { if (Run.Active) Uniforms.AttachToShop(__instance); } }

    [HarmonyPatch(typeof(CoatShopApp), "BuildCoatList")]
    static class ExpandVisibleUniformShop
    {
        /// <summary>
        /// Makes sure the list is built from the expanded catalog.
        /// </summary>
        static void Prefix(CoatShopApp __instance) { if (Run.Active) Uniforms.AttachToShop(__instance); }
        /// <summary>
        /// Sets finish swatch images to white so they show their own sprite colors instead of a
        /// tint. If the list is the content of a ScrollRect and uses a vertical or grid layout, it
        /// gets a preferred-height fitter and vertical scrolling so all the added rows can be
        /// reached.
        /// </summary>
        static void Postfix(RectTransform ___coatListContainer)
        {
            if (!Run.Active || ___coatListContainer == null)
                return;
            foreach (Image image in ___coatListContainer.GetComponentsInChildren<Image>(true))
                if (UniformFinishes.IsSwatch(image.sprite))
                    image.color = Color.white;
            ScrollRect scroll = ___coatListContainer.GetComponentInParent<ScrollRect>(true);
            if (scroll != null && scroll.content == ___coatListContainer && (___coatListContainer.GetComponent<VerticalLayoutGroup>() != null || ___coatListContainer.GetComponent<GridLayoutGroup>() != null))
            {
                ContentSizeFitter fitter = ___coatListContainer.GetComponent<ContentSizeFitter>();
                if (fitter == null)
                    fitter = ___coatListContainer.gameObject.AddComponent<ContentSizeFitter>();
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                scroll.vertical = true;
            }
            LayoutRebuilder.MarkLayoutForRebuild(___coatListContainer);
        }
    }

    [HarmonyPatch(typeof(CoatWardrobeManager), "GetOwnedMask")]
    static class PersonalWardrobe
    {
        static readonly System.Reflection.MethodInfo stored = Members.Method<CoatWardrobeManager>("GetStoredMask");
        /// <summary>
        /// Outside a run the original method runs. During a run the result is the stored mask for
        /// this steam id combined with the catalog's default-owned bits.
        /// </summary>
        static bool Prefix(CoatWardrobeManager __instance, ulong steamId, ref ulong __result)
        {
            if (!Run.Active)
                return true;
            __result = (ulong)stored.Invoke(__instance, [steamId]) | (__instance.Catalog != null ? __instance.Catalog.DefaultOwnedMask : 0);
            return false;
        }
    }

    /// <summary>
    /// Only extra indices are answered here; original indices fall through to the game's check.
    /// </summary>
    [HarmonyPatch(typeof(CoatWardrobeManager), "IsOwned")]
    static class OwnExtraUniform
    { static bool Prefix(ulong steamId, int coatIndex, ref bool __result) { if (!Run.Active || !Uniforms.IsExtra(coatIndex)) return true; __result = Uniforms.OwnsExtra(steamId, coatIndex); return false; } }

    [HarmonyPatch(typeof(CoatWardrobeManager), "GetOwnedIndices")]
    static class BrowseExtraUniforms { static void Postfix(ulong steamId, List<int> __result) { if (Run.Active) Uniforms.AddOwned(steamId, __result); } }

    /// <summary>
    /// Extras are bought through Purchase and never reach the game's purchase logic; original coats
    /// keep the original path.
    /// </summary>
    [HarmonyPatch(typeof(CoatWardrobeManager), "ServerBuy")]
    static class BuyExtraUniform
    {
        static bool Prefix(CoatWardrobeManager __instance, ulong steamId, int coatIndex, ref bool __result)
        { if (!Run.Active || !Uniforms.IsExtra(coatIndex)) return true; __result = Uniforms.Purchase(__instance, steamId, coatIndex); return false; }
    }

    [HarmonyPatch(typeof(CoatWardrobeManager), "GetSaveData")]
    static class SaveExtraUniforms { static void Postfix(CoatSaveData __result) { if (Run.Active) Uniforms.Collect(__result); } }

    /// <summary>
    /// During a run, Load fully replaces the game's loading, including clearing its synced entries.
    /// </summary>
    [HarmonyPatch(typeof(CoatWardrobeManager), "LoadSaveData")]
    static class LoadPersonalUniforms
    { static bool Prefix(CoatWardrobeManager __instance, CoatSaveData data) { if (!Run.Active) return true; Uniforms.Load(__instance, data); return false; } }

    [HarmonyPatch(typeof(CoatShopApp), "UserCode_CmdBuy__NetworkConnectionToClient")]
    static class BuyWithOwnBadge
    {
        /// <summary>
        /// Lets the game's buy command run only when the sender's network identity belongs to the
        /// player signed in at this station's badge reader. In every other case the purchase is
        /// skipped, and a sender that exists receives the message.
        /// </summary>
        static bool Prefix(CoatShopApp __instance, NetworkConnectionToClient sender)
        {
            if (!Run.Active) return true;
            BadgeReader reader = __instance.OwnerStation?.BadgeReader;
            PlayerController signed = reader != null ? reader.SignedInPlayer?.playerController : null;
            if (sender != null && sender.identity != null && signed != null && signed.netIdentity == sender.identity) return true;
            if (sender != null) FacilityWire.To(sender, "Use your own badge to buy a uniform.");
            return false;
        }
    }

    /// <summary>
    /// A component added to an outfit renderer that shows finish entries. Where UniformMesh can
    /// split the mesh into bands, it swaps in the banded mesh with one material slot per band and
    /// colors each band through a property block. Otherwise only the gold finish is shown, as metal
    /// properties on material 0.
    /// </summary>
    internal sealed class UniformSurface : MonoBehaviour
    {
        Renderer outfit;
        SkinnedMeshRenderer skinned;
        MeshFilter filter;
        /// <summary>
        /// The renderer's own sharedMaterials, captured on first use and put back by Restore;
        /// bandMaterials holds one entry per ramp slot.
        /// </summary>
        Material[] materials;
        Material[] bandMaterials;
        UniformMesh.Ramp ramp;
        Mesh original;
        /// <summary>
        /// The finish currently shown, or -1 when nothing has been applied.
        /// </summary>
        int displayed = -1;
        /// <summary>
        /// Shared across all surfaces, keyed by source mesh and local up axis. Failed builds are
        /// stored as null, so a mesh that cannot be split is not rebuilt and its warning is logged
        /// once.
        /// </summary>
        static readonly Dictionary<(Mesh, Vector3), UniformMesh.Ramp> ramps = [];
        static readonly HashSet<UniformSurface> active = [];

        /// <summary>
        /// Outside a run, or for a coat without a finish, an existing surface is restored and kept
        /// for reuse. Otherwise a surface is created once per renderer and registered for Clear.
        /// </summary>
        internal static void Display(Renderer renderer, int coat)
        {
            if (renderer == null)
                return;
            int finish = Run.Active ? Uniforms.FinishIndex(coat) : -1;
            UniformSurface existing = Array.Find(renderer.GetComponents<UniformSurface>(), item => item.outfit == renderer);
            if (finish < 0)
            {
                if (existing != null)
                    existing.Restore();
                return;
            }
            if (existing == null)
            {
                existing = renderer.gameObject.AddComponent<UniformSurface>();
                existing.outfit = renderer;
                existing.skinned = renderer as SkinnedMeshRenderer;
                existing.filter = renderer.GetComponent<MeshFilter>();
                active.Add(existing);
            }
            existing.Apply(finish);
        }

        Mesh CurrentMesh
        {
            get => skinned != null ? skinned.sharedMesh : filter != null ? filter.sharedMesh : null;
            // For skinned renderers the bounds that were set before the swap are written back
            // after it.
            set
            {
                if (skinned != null)
                {
                    Bounds bounds = skinned.localBounds;
                    skinned.sharedMesh = value;
                    skinned.localBounds = bounds;
                }
                else if (filter != null)
                    filter.sharedMesh = value;
            }
        }

        /// <summary>
        /// The first call snapshots the current mesh and materials and picks the mesh axis closest
        /// to world up, converted into the renderer's local space. Each ramp slot's second value is
        /// the position passed to ColorAt, and its first value selects which original material that
        /// band reuses.
        /// </summary>
        void Apply(int finish)
        {
            if (ramp == null)
            {
                original = CurrentMesh;
                if (original == null)
                    return;
                Vector3 axis = UniformMesh.ClosestAxis(outfit.transform.InverseTransformDirection(Vector3.up));
                var key = (original, axis);
                if (!ramps.TryGetValue(key, out ramp))
                {
                    ramp = UniformMesh.Build(original, axis);
                    ramps.Add(key, ramp);
                    if (ramp == null)
                        Plugin.Log.LogWarning("Cannot divide the outfit mesh " + original.name + " into color bands.");
                }
                materials = outfit.sharedMaterials;
            }
            // Without bands this falls back to ApplyFinishBlock, which changes only the gold
            // finish.
            if (ramp == null || materials.Length == 0)
            {
                ApplyFinishBlock(finish);
                return;
            }
            // The mesh is swapped once per banding, and Restore puts it back.
            if (bandMaterials == null)
            {
                bandMaterials = new Material[ramp.slots.Length];
                CurrentMesh = ramp.mesh;
            }
            if (bandMaterials.Length == 0)
                return;
            RefreshMaterials();
            var block = new MaterialPropertyBlock();
            for (int index = 0; index < ramp.slots.Length; index++)
            {
                var slot = ramp.slots[index];
                // Each slot starts from the renderer-wide block, so values already set there carry
                // into every band.
                outfit.GetPropertyBlock(block);
                block.SetColor(Shader.PropertyToID("_CoatColor"), UniformFinishes.ColorAt(finish, slot.height));
                // Gold is finish offset 192 - 128 = 64.
                if (finish == Uniforms.GoldIndex - Uniforms.FirstGradient)
                    SetMetal(block, bandMaterials[index]);
                outfit.SetPropertyBlock(block, index);
            }
            displayed = finish;
        }

        /// <summary>
        /// Clears an earlier unbanded gold first. Non-gold finishes leave the renderer untouched
        /// here and displayed stays -1.
        /// </summary>
        void ApplyFinishBlock(int finish)
        {
            RestoreBlock();
            if (finish != Uniforms.GoldIndex - Uniforms.FirstGradient || materials.Length == 0 || materials[0] == null)
                return;
            var block = new MaterialPropertyBlock();
            outfit.GetPropertyBlock(block, 0);
            // When material 0 has no block of its own, the renderer-wide block is used as the
            // starting point.
            if (block.isEmpty)
                outfit.GetPropertyBlock(block);
            SetMetal(block, materials[0]);
            outfit.SetPropertyBlock(block, 0);
            displayed = finish;
        }

        /// <summary>
        /// Applies only to materials that expose _CoatColor, and sets each metal property only if
        /// that material has it.
        /// </summary>
        static void SetMetal(MaterialPropertyBlock block, Material material)
        {
            if (material == null || !material.HasProperty("_CoatColor"))
                return;
            int metallic = Shader.PropertyToID("_Metallic"), spec = Shader.PropertyToID("_SpecColor");
            if (material.HasProperty(metallic))
                block.SetFloat(metallic, .92f);
            if (material.HasProperty(spec))
                block.SetColor(spec, UniformPalette.FromRgb(0xe2b05b));
            foreach (string name in new[] { "_Smoothness", "_Glossiness" })
            {
                int id = Shader.PropertyToID(name);
                if (material.HasProperty(id))
                    block.SetFloat(id, .78f);
            }
        }

        /// <summary>
        /// If the game has replaced material 0 since bands were applied, that replacement is stored
        /// as the source material for slot 0 so it survives. The band array is then rebuilt from
        /// the source materials, with out-of-range slot indices clamped to the last material.
        /// </summary>
        void RefreshMaterials()
        {
            Material[] current = outfit.sharedMaterials;
            if (displayed >= 0 && current.Length == bandMaterials.Length && current.Length != 0 && current[0] != bandMaterials[0])
                materials[ramp.slots[0].subMesh] = current[0];
            for (int index = 0; index < ramp.slots.Length; index++)
                bandMaterials[index] = materials[Mathf.Min(ramp.slots[index].subMesh, materials.Length - 1)];
            outfit.sharedMaterials = bandMaterials;
        }
        /// <summary>
        /// Clears slot 0's block only if an unbanded finish was shown there.
        /// </summary>
        void RestoreBlock()
        {
            if (displayed >= 0 && bandMaterials == null && outfit != null)
                outfit.SetPropertyBlock(null, 0);
            displayed = -1;
        }
        /// <summary>
        /// Picks up any replaced source materials, clears every band's block, restores the original
        /// materials, and puts the original mesh back only if the banded one is still assigned.
        /// Resetting ramp makes the next Apply snapshot the mesh again.
        /// </summary>
        void Restore()
        {
            if (bandMaterials == null)
            {
                RestoreBlock();
                return;
            }
            if (outfit != null)
            {
                RefreshMaterials();
                for (int index = 0; index < bandMaterials.Length; index++)
                    outfit.SetPropertyBlock(null, index);
                outfit.sharedMaterials = materials;
                if (CurrentMesh == ramp.mesh)
                    CurrentMesh = original;
            }
            bandMaterials = null;
            ramp = null;
            displayed = -1;
        }
        void OnDestroy() => active.Remove(this);

        /// <summary>
        /// Restores and destroys every live surface, then destroys every banded mesh built for the
        /// shared cache.
        /// </summary>
        internal static void Clear()
        {
            foreach (UniformSurface item in active)
                if (item != null)
                {
                    item.Restore();
                    UnityEngine.Object.Destroy(item);
                }
            foreach (var item in ramps.Values)
                if (item != null)
                    UnityEngine.Object.Destroy(item.mesh);
            ramps.Clear();
            active.Clear();
        }
    }

    [HarmonyPatch(typeof(PlayerCharacterModel), "ApplyCoat")]
    static class WearFinishedUniform
    {
        static void Postfix(Renderer ___coatRenderer, PlayerController ____coatController)
        { Update(___coatRenderer, ____coatController); }
        /// <summary>
        /// Looks up the owner's equipped index; with no owner or wardrobe it passes -1, which
        /// restores the renderer.
        /// </summary>
        internal static void Update(Renderer renderer, PlayerController owner)
        {
            if (!Run.Active)
                return;
            CoatWardrobeManager wardrobe = CoatWardrobeManager.instance;
            UniformSurface.Display(renderer, owner != null && wardrobe != null ? wardrobe.GetEquipped(owner.steamId) : -1);
        }
    }

    /// <summary>
    /// Runs the same finish update after this model call.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCharacterModel), "SetBodyVisibility")]
    static class RefreshFinishedUniformMaterials
    { static void Postfix(Renderer ___coatRenderer, PlayerController ____coatController) { WearFinishedUniform.Update(___coatRenderer, ____coatController); } }

    [HarmonyPatch(typeof(PlayerCharacterModel), "ApplyNameTexture")]
    static class RefreshFinishedUniformName
    { static void Postfix(Renderer ___coatRenderer, PlayerController ____coatController) { WearFinishedUniform.Update(___coatRenderer, ____coatController); } }

    /// <summary>
    /// The wardrobe preview uses its preview index, so finishes show before they are equipped.
    /// </summary>
    [HarmonyPatch(typeof(Wardrobe), "ApplyPreviewVisual")]
    static class PreviewFinishedUniform
    { static void Postfix(Wardrobe __instance, int ____previewCoatIndex) { if (Run.Active) UniformSurface.Display(__instance.OutfitRenderer, ____previewCoatIndex); } }

    [Serializable]
    public sealed class UnmanifestedParcelSave
    {
        public int stage;
        public float seconds;
    }
}
