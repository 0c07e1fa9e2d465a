/*
 * Carries a chosen tool finish from a shop request through checkout, delivery, spawning, saving
 * and network sync, then draws it on the tool. Buy runs the game's purchase with a Purchase as the
 * shared current order, so the ServerOrder and ServerRefuse patches can tag the delivery key or
 * record a refusal. On delivery the tag is stripped for tier lookup and passed, through a static,
 * from the ServerSpawnDelivered prefix to the SpawnTool postfix that marks the new item. Finishes
 * are saved per item, broadcast by netId and queued on clients until the item spawns; ToolPaint
 * then tints chosen material slots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace EndlessContainment
{
    internal static class ToolPaintStore
    {
        /// <summary>
        /// Key under which the finish index is stored in an item's save data dictionary.
        /// </summary>
        internal const string SaveKey = "endlessContainment.paint";
        /// <summary>
        /// Tool kinds that can take a finish; None marks anything that cannot.
        /// </summary>
        internal enum Family
        {
            None, Pickaxe, Shovel, Chisel, Hammer, Maddock, Chainsaw, Jackhammer,
            Thumper, Grab, Wrecker, Melter, Launcher, Autominer
        }
        /// <summary>
        /// Finish index n (1-based) selects entry n - 1, and 0 means no finish. A metallic value
        /// above zero makes Apply treat the finish as metal and override metallic and smoothness;
        /// finishes with metallic 0 leave those properties to the material.
        /// </summary>
        internal static readonly (string name, Color color, float metallic, float smoothness)[] Finishes = new[]
        {
            ("Signal Orange", (Color)UniformPalette.FromRgb(0xE66B2A), 0f, 0f),
            ("Deep Teal", (Color)UniformPalette.FromRgb(0x148984), 0f, 0f),
            ("Cobalt Blue", (Color)UniformPalette.FromRgb(0x365FC4), 0f, 0f),
            ("Mulberry", (Color)UniformPalette.FromRgb(0x953D66), 0f, 0f),
            ("Arctic White", (Color)UniformPalette.FromRgb(0xDEE7E6), 0f, 0f),
            ("Hazard Lime", (Color)UniformPalette.FromRgb(0xA8C43E), 0f, 0f),
            ("Ultraviolet", (Color)UniformPalette.FromRgb(0x6552BA), 0f, 0f),
            ("Oxide Red", (Color)UniformPalette.FromRgb(0xBC3D38), 0f, 0f),
            ("Brushed Steel", (Color)UniformPalette.FromRgb(0xB8C3CB), 0.94f, 0.52f),
            ("Blue Titanium", (Color)UniformPalette.FromRgb(0x536F9D), 0.90f, 0.79f),
            ("Copper Alloy", (Color)UniformPalette.FromRgb(0xCF895B), 0.92f, 0.66f)
        };
        /// <summary>
        /// Start of a tagged delivery key; the decimal finish index and a colon follow it, then the
        /// tier key.
        /// </summary>
        private const string Prefix = "endless-containment:paint:";
        /// <summary>
        /// Reflected OnBuy, invoked by Buy so the game's own purchase logic runs.
        /// </summary>
        private static readonly MethodInfo buy = Members.Method<IncrementalTools>("OnBuy");
        /// <summary>
        /// Finishes received on a client for netIds not spawned yet, applied and removed by
        /// ApplyWaiting; a later message for the same id replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<uint, byte> waiting = new Dictionary<uint, byte>();
        /// <summary>
        /// Purchase being checked out right now, set only for the span of WithOrder so the Tag and
        /// Refused patches can find it.
        /// </summary>
        private static Purchase current;
        private const string Ordered = "Order placed. Collect your tool at the delivery platform.";
        internal static int VariantCount { get { return Finishes.Length; } }

        internal static Family Category(ToolTierList.Tier tier)
        {
            // Hidden tiers, tiers without a key and tiers without a prefab cannot be ordered with
            // a finish.
            if (tier == null || tier.hidden || string.IsNullOrEmpty(tier.key) || tier.prefab == null) return Family.None;
            return Category(tier.prefab);
        }

        internal static Family Category(HeldItem item)
        {
            // The first matching type wins, so the order of these checks decides the family of any
            // item that matches more than one.
            if (item is MiningRig) return Family.Autominer;
            if (item is DynamiteLauncher) return Family.Launcher;
            if (item is Wrecker) return Family.Wrecker;
            if (item is Grab) return Family.Grab;
            if (item is Thumper) return Family.Thumper;
            if (item is Melter) return Family.Melter;
            if (item is Jackhammer) return Family.Jackhammer;
            if (item is Chainsaw) return Family.Chainsaw;
            if (item is Hammer) return Family.Hammer;
            if (item is Chisel) return Family.Chisel;
            if (item is Maddock) return Family.Maddock;
            if (item is Shovel) return Family.Shovel;
            if (item is Pickaxe) return Family.Pickaxe;
            return Family.None;
        }

        internal static string Label(Family family)
        {
            return family == Family.Launcher ? "Dynamite Launcher" : family.ToString();
        }

        internal static bool Valid(int finish)
        {
            // Accepts 1 through VariantCount; 0 and anything past the table are rejected.
            return finish > 0 && finish <= VariantCount;
        }

        internal static string Tagged(string key, byte finish)
        {
            // For example finish 3 on key "k" gives Prefix + "3:k"; Decode reverses it.
            return Prefix + finish.ToString(CultureInfo.InvariantCulture) + ":" + key;
        }

        /// <summary>
        /// Returns false, with key left as the input and finish 0, for any string that is not a
        /// well-formed tag.
        /// </summary>
        internal static bool Decode(string tagged, out string key, out byte finish)
        {
            finish = 0;
            key = tagged;
            if (string.IsNullOrEmpty(tagged) || !tagged.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            int digits = Prefix.Length;
            // If no colon follows the digits, IndexOf returns -1, making count negative so the
            // check below rejects it.
            int colon = tagged.IndexOf(':', digits);
            int count = colon - digits;
            byte parsed;
            // Requires one to three digits, a non-empty key after the colon, no sign or spaces,
            // and a finish inside the table: "12:k" parses as 12 but Valid rejects it with eleven
            // finishes, and "300:k" fails TryParse.
            if (count < 1 || count > 3 || colon == tagged.Length - 1 ||
                !byte.TryParse(tagged.Substring(digits, count), NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || !Valid(parsed)) return false;
            key = tagged.Substring(colon + 1);
            finish = parsed;
            return true;
        }

        internal static void Buy(NetworkConnectionToClient peer, Player player, FacilityWire.Request request)
        {
            IncrementalTools tools = IncrementalTools.Instance;
            ToolTierList.Tier[] list = tools != null ? tools.List?.tiers : null;
            int tier = request.index;
            // Rejects when another purchase is already in progress, when the player cannot act,
            // when the tier or finish is out of range, or when there is no delivery platform.
            // Subject above int.MaxValue is refused so the cast to int cents below cannot go
            // negative.
            if (current != null || player.IsAsleep || player.IsRagdolled || player.IsDetached || list == null || tier < 0 ||
                tier >= list.Length || !Valid(request.revision) || request.subject > int.MaxValue ||
                Category(list[tier]) == Family.None || ShopDelivery.Instance == null)
            {
                Report(peer, "That tool finish is unavailable.");
                return;
            }
            // With personal wallets on, ordering needs a wallet that reports it can carry a
            // finish.
            if (WalletInterop.PersonalWallets && !WalletInterop.CanCarryFinish)
            {
                Report(peer, "Update Separate Wallets on the host to order tool finishes.");
                return;
            }
            Purchase order = new Purchase { buyer = peer, key = list[tier].key, finish = (byte)request.revision };
            // True while Checkout runs, so a replay inside it leaves the report to the line after
            // Checkout; a replay that comes later reports the placed order itself.
            bool initialCheckout = true;
            // The tagged key and the finish name plus tool name go to the wallet. The last
            // callback runs OnBuy with this order as current, so the ServerOrder patch tags the
            // delivery and ServerRefuse records a refusal; a replay runs its action the same way,
            // but only while a run is active and the delivery platform exists.
            bool contacted = WalletInterop.Checkout(Tagged(order.key, order.finish),
                Finishes[order.finish - 1].name + " " + tools.NameOf(tier),
                replay => { if (!Run.Active || ShopDelivery.Instance == null) return; WithOrder(order, replay); if (order.ordered && !initialCheckout) Report(peer, Ordered); },
                () => WithOrder(order, () => buy.Invoke(tools, new object[] { peer, new IncrementalTools.BuyMessage { tier = tier, cents = (int)request.subject } })));
            initialCheckout = false;
            // ordered is set by Tag and refusal by Refused; the reply prefers a placed order, then
            // an opened funding request, then the refusal text.
            Report(peer, order.ordered ? Ordered : (contacted ? "Funding request opened in Wallet." : order.refusal ?? "The order could not be placed."));
        }

        /// <summary>
        /// Per-purchase state: buyer connection, tier key, finish, whether a delivery was tagged,
        /// and any refusal text.
        /// </summary>
        private sealed class Purchase
        {
            internal NetworkConnectionToClient buyer;
            internal string key, refusal;
            internal byte finish;
            internal bool ordered;
        }

        private static void WithOrder(Purchase order, Action checkout)
        {
            // The previous current is restored in finally, so nested calls and exceptions both
            // leave it as it was.
            Purchase before = current;
            current = order;
            try { checkout(); }
            finally { current = before; }
        }

        private static void Report(NetworkConnectionToClient peer, string text)
        {
            peer.Send(new FacilityWire.ShopReceipt { text = text });
        }

        /// <summary>
        /// Only a tool order whose key equals the pending tier key is tagged, and only once per
        /// purchase, since ordered blocks further tags.
        /// </summary>
        internal static void Tag(ShopDelivery.Order order)
        {
            Purchase pending = current;
            if (pending == null || pending.ordered || order.kind != ShopDelivery.Kind.Tool || order.key != pending.key) return;
            order.key = Tagged(order.key, pending.finish);
            pending.ordered = true;
        }

        internal static void Refused(NetworkConnectionToClient peer, string reason)
        {
            // Ignores refusals outside a purchase or for another connection.
            if (current == null || current.buyer != peer) return;
            Purchase pending = current;
            // Maps the game's reason keys to a message; any other key is reported as a price or
            // availability change.
            pending.refusal = reason == "Upgrade_Refused_Money"
                ? (WalletInterop.PersonalWallets ? "Your wallet cannot afford this tool." : "The crew cannot afford this tool.")
                : reason == "Upgrade_Refused_Stock" ? "This tool is out of stock."
                : "The price or availability changed. Check the shop and try again.";
        }

        /// <summary>
        /// Adds ToolPaint if missing and sets the finish; invalid finishes and items without a
        /// family are ignored.
        /// </summary>
        internal static void Mark(HeldItem item, byte finish)
        {
            if (!Valid(finish) || item == null || Category(item) == Family.None) return;
            ToolPaint paint;
            if (!item.TryGetComponent(out paint)) paint = item.gameObject.AddComponent<ToolPaint>();
            paint.SetFinish(finish);
            // Only the server broadcasts, and only for an item that already has a netId; on
            // clients Mark just paints locally.
            if (NetworkServer.active && item.netId != 0u)
                FacilityWire.Broadcast(new FacilityWire.ToolFinish { itemId = item.netId, variant = finish });
        }

        internal static void SendAll(NetworkConnectionToClient peer)
        {
            // Sends the finish of every spawned object carrying ToolPaint to this one peer.
            foreach (NetworkIdentity identity in NetworkServer.spawned.Values)
                if (identity != null && identity.TryGetComponent(out ToolPaint paint))
                    peer.Send(new FacilityWire.ToolFinish { itemId = identity.netId, variant = paint.Finish });
        }

        internal static void Receive(FacilityWire.ToolFinish message)
        {
            // Servers, including a host, already painted the item themselves, so they ignore the
            // message.
            if (NetworkServer.active || message.itemId == 0u || !Valid(message.variant)) return;
            // If the item has not spawned yet, the finish waits for ApplyWaiting.
            if (NetworkClient.spawned.TryGetValue(message.itemId, out NetworkIdentity identity) && identity != null &&
                identity.TryGetComponent(out HeldItem item)) Mark(item, message.variant);
            else waiting[message.itemId] = message.variant;
        }

        internal static void ApplyWaiting(HeldItem item)
        {
            byte variant;
            if (waiting.TryGetValue(item.netId, out variant)) { waiting.Remove(item.netId); Mark(item, variant); }
        }

        /// <summary>
        /// Drops any in-progress purchase and all queued client finishes.
        /// </summary>
        internal static void Clear()
        {
            current = null;
            waiting.Clear();
        }
    }

    /// <summary>
    /// Draws a finish on the item it sits on by swapping or tinting the material slots chosen by
    /// ToolPaintParts.
    /// </summary>
    internal sealed class ToolPaint : MonoBehaviour
    {
        /// <summary>
        /// 0 until a finish is set; Apply does nothing while the value is outside the finish table.
        /// </summary>
        internal byte Finish { get; private set; }
        /// <summary>
        /// Generated metal material per original material, destroyed in OnDestroy.
        /// </summary>
        private readonly Dictionary<Material, Material> coated = new Dictionary<Material, Material>();
        /// <summary>
        /// Reverse of coated, so Apply can find the original behind a slot that already holds a
        /// generated metal material.
        /// </summary>
        private readonly Dictionary<Material, Material> originals = new Dictionary<Material, Material>();
        /// <summary>
        /// Meshes handed over by ToolPaintParts.Prepare; destroyed with the component.
        /// </summary>
        private readonly List<Mesh> ownedMeshes = new List<Mesh>();
        /// <summary>
        /// Renderer to material slot indices to paint, built once on the first Apply.
        /// </summary>
        private Dictionary<Renderer, int[]> workingParts;
        /// <summary>
        /// Whether the last Apply used a metal finish, so the next non-metal Apply can put the
        /// materials' own metallic and smoothness back into the blocks.
        /// </summary>
        private bool wasMetallic;

        internal void SetFinish(byte value)
        {
            // Skips repeat values so Apply runs only on a change.
            if (Finish == value) return;
            Finish = value;
            Apply();
        }

        private void Start() { Apply(); }
        /// <summary>
        /// Reapplies after re-enable once a finish exists.
        /// </summary>
        private void OnEnable() { if (Finish != 0) Apply(); }

        private void Apply()
        {
            if (!ToolPaintStore.Valid(Finish)) return;
            // Slot selection is computed once; if the object has no HeldItem it stays null and
            // Apply retries on the next call.
            if (workingParts == null)
            {
                if (!TryGetComponent(out HeldItem owner)) return;
                workingParts = ToolPaintParts.Prepare(owner, ownedMeshes);
            }
            var finish = ToolPaintStore.Finishes[Finish - 1];
            bool metallic = finish.metallic > 0f;
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            foreach (KeyValuePair<Renderer, int[]> group in workingParts)
            {
                Renderer renderer = group.Key;
                if (renderer == null) continue;
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                foreach (int slot in group.Value)
                {
                    // Slot indices can exceed the current material count; those are skipped.
                    if (slot >= materials.Length) continue;
                    Material source = materials[slot];
                    if (source == null) continue;
                    Material original;
                    // Going back from a generated metal material to its original lets a later
                    // non-metal finish restore the slot's original material.
                    if (originals.TryGetValue(source, out original)) source = original;
                    if (!Paintable(source)) continue;
                    // A metal finish on a material without a metallic property swaps in a
                    // generated metal material; otherwise the original is used.
                    Material replacement = metallic && !source.HasProperty("_Metallic") && !source.HasProperty("_Metalness") ? MetalMaterial(source) : source;
                    if (materials[slot] != replacement) { materials[slot] = replacement; changed = true; }
                }
                // The array from sharedMaterials is written back only if a slot changed.
                if (changed) renderer.sharedMaterials = materials;
                foreach (int slot in group.Value)
                {
                    if (slot >= materials.Length) continue;
                    Material material = materials[slot];
                    if (!Paintable(material)) continue;
                    // Starts from the slot's existing block, falling back to the renderer-wide
                    // block, so other properties already set on it are kept.
                    renderer.GetPropertyBlock(block, slot);
                    if (block.isEmpty) renderer.GetPropertyBlock(block);
                    WhiteBase(material, block);
                    if (material.HasProperty("_BaseColor")) block.SetColor("_BaseColor", finish.color);
                    if (material.HasProperty("_Color")) block.SetColor("_Color", finish.color);
                    // On a switch from metal to paint the floats are rewritten with the material's
                    // own values, clearing the earlier overrides from the block.
                    if (metallic || wasMetallic)
                    {
                        PaintFloat(material, block, "_Metallic", metallic, finish.metallic);
                        PaintFloat(material, block, "_Metalness", metallic, finish.metallic);
                        PaintFloat(material, block, "_Smoothness", metallic, finish.smoothness);
                        PaintFloat(material, block, "_Glossiness", metallic, finish.smoothness);
                    }
                    renderer.SetPropertyBlock(block, slot);
                }
            }
            wasMetallic = metallic;
        }

        /// <summary>
        /// Materials in queues below 2500 with a colour property, not cutout and not named as
        /// preserved or protected, can be painted.
        /// </summary>
        internal static bool Paintable(Material material)
        {
            return material != null && material.renderQueue < 2500 && !Preserve(material.name) && !ToolPaintParts.ProtectedPart(material.name) &&
                material.GetTag("RenderType", false) != "TransparentCutout" && (material.HasProperty("_BaseColor") || material.HasProperty("_Color"));
        }

        /// <summary>
        /// Replaces the main texture and any base-colour texture with plain white so the tint alone
        /// sets the colour.
        /// </summary>
        private static void WhiteBase(Material material, MaterialPropertyBlock block)
        {
            Shader shader = material.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture) continue;
                if ((shader.GetPropertyFlags(i) & UnityEngine.Rendering.ShaderPropertyFlags.MainTexture) != 0 || IsBaseTexture(shader.GetPropertyName(i)))
                    block.SetTexture(shader.GetPropertyNameId(i), Texture2D.whiteTexture);
            }
        }

        internal static bool IsBaseTexture(string property)
        {
            // The key from RoomScene.NameKey is matched against a fixed list of base-colour
            // texture names.
            string key = RoomScene.NameKey(property);
            return key == "basemap" || key == "maintex" || key == "basecolormap" || key == "basecolortex" ||
                key == "albedo" || key == "albedomap" || key == "diffuse" || key == "diffusemap";
        }

        private static void PaintFloat(Material material, MaterialPropertyBlock block, string property, bool metallic, float value)
        {
            // When not metallic the material's own value is written, undoing any earlier override.
            if (material.HasProperty(property)) block.SetFloat(property, metallic ? value : material.GetFloat(property));
        }

        /// <summary>
        /// Returns the cached metal material for source or builds one; if HazardSurface.Create
        /// gives nothing with _Metallic, source is kept.
        /// </summary>
        private Material MetalMaterial(Material source)
        {
            Material metal;
            if (coated.TryGetValue(source, out metal) && metal != null) return metal;
            metal = HazardSurface.Create(source.name + " metal finish", Color.white, false, false);
            if (metal == null || !metal.HasProperty("_Metallic")) { if (metal != null) Destroy(metal); return source; }
            // Carries over the normal map from _BumpMap or _NormalMap with scale and offset, and
            // enables the normal map keyword when one was copied.
            CopyTexture(source, metal, "_BumpMap", "_NormalMap");
            if (metal.HasProperty("_BumpMap") && metal.GetTexture("_BumpMap") != null) metal.EnableKeyword("_NORMALMAP");
            // Both maps are filled so Apply can move either way between the original and its metal
            // copy.
            coated[source] = metal;
            originals[metal] = source;
            return metal;
        }

        private static void CopyTexture(Material source, Material target, string property, string alternate)
        {
            if (!target.HasProperty(property)) return;
            // Reads the alternate property only when the source lacks the main one.
            string key = source.HasProperty(property) ? property : alternate;
            if (!source.HasProperty(key) || source.GetTexture(key) == null) return;
            target.SetTexture(property, source.GetTexture(key));
            target.SetTextureScale(property, source.GetTextureScale(key));
            target.SetTextureOffset(property, source.GetTextureOffset(key));
        }

        private void OnDestroy()
        {
            foreach (Material material in coated.Values) if (material != null) Destroy(material);
            foreach (Mesh mesh in ownedMeshes) if (mesh != null) Destroy(mesh);
        }

        /// <summary>
        /// Names whose RoomScene.NameKey key contains any of these words keep their own look.
        /// </summary>
        internal static bool Preserve(string name)
        {
            string key = RoomScene.NameKey(name);
            return key.Contains("glass") || key.Contains("lens") || key.Contains("beam") || key.Contains("emissive") ||
                key.Contains("display") || key.Contains("statuslight") || key.Contains("particle") || key.Contains("decal");
        }
    }

    /// <summary>
    /// Tags the delivery order before ShopDelivery.ServerOrder stores it, while a finish purchase
    /// is current.
    /// </summary>
    [HarmonyPatch(typeof(ShopDelivery), "ServerOrder")]
    internal static class TagFinishedToolOrder
    {
        private static void Prefix(ShopDelivery.Order order)
        {
            if (Run.Active) ToolPaintStore.Tag(order);
        }
    }

    /// <summary>
    /// Records the refusal reason for the pending purchase before the game refuses it.
    /// </summary>
    [HarmonyPatch(typeof(IncrementalTools), "ServerRefuse")]
    internal static class ReportFinishedToolRefusal
    {
        private static void Prefix(NetworkConnectionToClient conn, string reasonKey)
        {
            if (Run.Active) ToolPaintStore.Refused(conn, reasonKey);
        }
    }

    /// <summary>
    /// Strips the finish tag so a tagged delivery key still finds its tier.
    /// </summary>
    [HarmonyPatch(typeof(ToolTierList), "IndexOf")]
    internal static class MatchFinishedToolTier
    {
        private static void Prefix(ref string key)
        {
            if (Run.Active && ToolPaintStore.Decode(key, out string baseKey, out _)) key = baseKey;
        }
    }

    /// <summary>
    /// Decodes the finish from a delivered key and holds it in Finish for the duration of
    /// ServerSpawnDelivered.
    /// </summary>
    [HarmonyPatch(typeof(IncrementalTools), "ServerSpawnDelivered")]
    internal static class SpawnFinishedTool
    {
        /// <summary>
        /// Read by the SpawnTool postfix; 0 outside a tagged delivery.
        /// </summary>
        internal static byte Finish;

        private static void Prefix(ref string key, out byte __state)
        {
            // The previous value is kept in __state so a nested call does not lose the outer
            // finish.
            __state = Finish; Finish = 0;
            if (Run.Active && ToolPaintStore.Decode(key, out string baseKey, out byte finish)) { key = baseKey; Finish = finish; }
        }

        /// <summary>
        /// Runs on normal return and on exceptions, restores the outer value and passes the
        /// exception through unchanged.
        /// </summary>
        private static Exception Finalizer(byte __state, Exception __exception) { Finish = __state; return __exception; }
    }

    /// <summary>
    /// Paints the tool spawned during a tagged delivery.
    /// </summary>
    [HarmonyPatch(typeof(IncrementalTools), "SpawnTool")]
    internal static class ApplyDeliveredToolFinish
    {
        private static void Postfix(HeldItem __result)
        {
            if (Run.Active && SpawnFinishedTool.Finish != 0) ToolPaintStore.Mark(__result, SpawnFinishedTool.Finish);
        }
    }

    [HarmonyPatch(typeof(HeldItem), "GetItemSaveData")]
    internal static class SaveToolFinish
    {
        /// <summary>
        /// Creates the dictionary if the game returned none, and stores the finish as an invariant
        /// decimal string.
        /// </summary>
        private static void Postfix(HeldItem __instance, ref Dictionary<string, string> __result)
        {
            if (!Run.Active || !__instance.TryGetComponent(out ToolPaint paint)) return;
            if (__result == null) __result = new Dictionary<string, string>();
            __result[ToolPaintStore.SaveKey] = paint.Finish.ToString(CultureInfo.InvariantCulture);
        }
    }

    [HarmonyPatch(typeof(HeldItem), "ApplyItemSaveData")]
    internal static class LoadToolFinish
    {
        /// <summary>
        /// Only the server restores a saved finish; Mark then validates it and broadcasts it to
        /// clients. A value that is not a byte is ignored.
        /// </summary>
        private static void Postfix(HeldItem __instance, Dictionary<string, string> data)
        {
            string value;
            byte finish;
            if (Run.Active && NetworkServer.active && data != null && data.TryGetValue(ToolPaintStore.SaveKey, out value) &&
                byte.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out finish)) ToolPaintStore.Mark(__instance, finish);
        }
    }

    [HarmonyPatch(typeof(HeldItem), "OnStartClient")]
    internal static class ResolveToolFinish
    {
        /// <summary>
        /// On a pure client, applies a finish that arrived before this item spawned.
        /// </summary>
        private static void Postfix(HeldItem __instance)
        {
            if (Run.Active && !NetworkServer.active) ToolPaintStore.ApplyWaiting(__instance);
        }
    }
}
