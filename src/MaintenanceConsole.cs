/*
 * Builds a maintenance console from primitive cubes at an anchor. The console shows the shared 4x4
 * pipe puzzle on its screen only while the current conveyor jam names this console's index; the
 * other consoles show a standby caption. Create must run first: it sets the anchor and index,
 * builds the parts, then calls Refresh, which is the only place the pipe stubs are switched on or
 * off from the board's port bits. Players reach the puzzle through CanInteract and Interact. Three
 * Harmony patches stop jammed sale machines from offering interaction, starting sales or ticking.
 */
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EndlessContainment
{
    internal sealed class MaintenanceConsole : Interactable
    {
        /// <summary>
        /// Port bits in the order up, left, down, right; the d loops in Build and Refresh use the
        /// same order, so pipes[i, d] is the stub for bit directions[d].
        /// </summary>
        private static readonly int[] directions = { 1, 2, 4, 8 };
        /// <summary>
        /// One stub per tile and direction: 16 tiles of the 4x4 board, four directions each.
        /// </summary>
        private readonly GameObject[,] pipes = new GameObject[ConveyorPuzzle.Cells, 4];
        /// <summary>
        /// Four shared materials picked by index in Block: 0 for pedestal, faceplate and tiles, 1
        /// for bezel, screen, keys and vents, 2 for glowing pipes and connectors, 3 for the single
        /// accent key.
        /// </summary>
        private readonly Material[] finishes = new Material[4];
        private GameObject display;
        private TextMeshPro status;
        /// <summary>
        /// Compared against the jam state's console number to decide which console owns the puzzle.
        /// </summary>
        private int index;

        internal ConsoleAnchor Anchor { get; private set; }

        internal static MaintenanceConsole Create(Transform parent, int index, ConsoleAnchor anchor)
        {
            GameObject go = new GameObject("Maintenance Console " + anchor.room);
            go.transform.SetParent(parent, false);
            // Only the anchor's yaw is applied, so the console always stands upright.
            go.transform.SetPositionAndRotation(anchor.position,
                Quaternion.Euler(0, anchor.yaw, 0));
            // The root box is the console's only collider, because Block strips the collider from
            // every part; it covers the screen area around local height 1.22.
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0, 1.22f, 0);
            box.size = new Vector3(1.05f, 0.74f, 0.6f);
            MaintenanceConsole console = go.AddComponent<MaintenanceConsole>();
            console.Anchor = anchor;
            console.index = index;
            // Build must come before Refresh, which returns early while the display or status text
            // is missing.
            console.Build();
            console.Refresh();
            return console;
        }

        private void Build()
        {
            finishes[0] = Paint(new Color(0.18f, 0.22f, 0.2f));
            finishes[1] = Paint(new Color(0.025f, 0.05f, 0.045f));
            finishes[2] = Paint(new Color(0.31f, 0.89f, 0.68f), true);
            finishes[3] = Paint(new Color(0.72f, 0.42f, 0.16f));
            Block("Pedestal", transform, new Vector3(0f, 0.58f, -0.06f), new Vector3(0.82f, 1.05f, 0.39f), 0);
            Block("Floor plate", transform, new Vector3(0f, 0.065f, 0.03f), new Vector3(0.99f, 0.1f, 0.53f), 0);
            Block("Faceplate", transform, new Vector3(0f, 1.17f, 0f), new Vector3(1.07f, 0.84f, 0.46f), 0);
            Block("Bezel", transform, new Vector3(0f, 1.24f, 0.242f), new Vector3(0.96f, 0.61f, 0.034f), 1);
            Block("Screen inset", transform, new Vector3(0f, 1.24f, 0.266f), new Vector3(0.9f, 0.55f, 0.018f), 1);
            Block("Control tray", transform, new Vector3(0f, 0.88f, 0.21f), new Vector3(0.96f, 0.1f, 0.31f), 0);
            // Six keys spaced 0.084 apart; only the last one (i == 5) gets the accent finish.
            for (int i = 0; i < 6; i++)
                Block("Key", transform, new Vector3(-0.25f + i * 0.084f, 0.946f, 0.32f),
                    new Vector3(0.066f, 0.032f, 0.068f), i == 5 ? 3 : 1);
            for (int i = 0; i < 5; i++)
                Block("Vent", transform, new Vector3(-0.22f + i * 0.11f, 0.48f, 0.147f),
                    new Vector3(0.065f, 0.24f, 0.015f), 1);
            Text("MAINTENANCE", new Vector3(0f, 1.56f, 0.245f), 0.123f);
            status = Text("STANDBY", new Vector3(0f, 1.24f, 0.286f), 0.18f);
            display = new GameObject("Shared puzzle display");
            display.transform.SetParent(transform, false);
            // Tile i sits in column i % 4 and row i / 4, 0.107 apart and centred on the screen: i
            // = 0 gives x = 0.1605, y = 1.4005, and i = 15 gives x = -0.1605, y = 1.0795, so row 0
            // is at the top and columns step toward local -x.
            for (int i = 0; i < ConveyorPuzzle.Cells; i++)
            {
                float x = (1.5f - i % ConveyorPuzzle.Size) * 0.107f;
                float y = 1.24f + (1.5f - i / ConveyorPuzzle.Size) * 0.107f;
                Block("Tile", display.transform, new Vector3(x, y, 0.28f), new Vector3(0.102f, 0.102f, 0.012f), 0);
                Block("Connector", display.transform, new Vector3(x, y, 0.30f), new Vector3(0.028f, 0.028f, 0.015f), 2);
                for (int d = 0; d < directions.Length; d++)
                {
                    Vector2 dir = d == 0 ? Vector2.up
                        : d == 1 ? Vector2.left
                        : d == 2 ? Vector2.down
                        : Vector2.right;
                    // Each stub is offset 0.025 from the tile centre toward its direction, long
                    // (0.059) along that direction and thin (0.018) across it, so all four stubs
                    // together form a cross.
                    pipes[i, d] = Block("Pipe", display.transform,
                        new Vector3(x + dir.x * 0.025f, y + dir.y * 0.025f, 0.30f),
                        new Vector3(dir.x == 0 ? 0.018f : 0.059f, dir.y == 0 ? 0.018f : 0.059f, 0.016f), 2);
                }
            }
            Text("IN", new Vector3(0.296f, 1.29f, 0.30f), 0.11f, display.transform);
            Text("OUT", new Vector3(-0.296f, 1.185f, 0.30f), 0.11f, display.transform);
        }

        private static Material Paint(Color color, bool glow = false)
        {
            // Falls back from the URP lit shader to Standard and then to Unlit/Color, so a
            // material is still created when a pipeline's shader is absent.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            if (shader == null)
                shader = Shader.Find("Unlit/Color");
            Material material = new Material(shader) { color = color };
            material.hideFlags = HideFlags.DontSave;
            // Emission is set only when the shader exposes _EmissionColor, at 70% of the base
            // colour.
            if (glow && material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", color * 0.7f);
            }
            return material;
        }

        private GameObject Block(string label, Transform parent,
            Vector3 position, Vector3 scale, int finish)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // DestroyImmediate removes the cube's own collider at once, so only the root box
            // collider is hit.
            Object.DestroyImmediate(go.GetComponent<Collider>());
            go.name = label;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localScale = scale;
            // sharedMaterial keeps every part on the console's four materials instead of giving
            // each renderer its own copy.
            go.GetComponent<Renderer>().sharedMaterial = finishes[finish];
            return go;
        }

        private TextMeshPro Text(string caption, Vector3 position, float size,
            Transform parent = null)
        {
            GameObject go = new GameObject(caption);
            // Captions default to the console root; the IN and OUT labels are parented to the
            // display so they hide along with the puzzle.
            go.transform.SetParent(parent != null ? parent : transform, false);
            go.transform.localPosition = position;
            // Turned 180 degrees about Y so the text reads from the console's +z front, where
            // CanReach requires the player to stand.
            go.transform.localRotation = Quaternion.Euler(0, 180f, 0);
            TextMeshPro text = go.AddComponent<TextMeshPro>();
            text.rectTransform.sizeDelta = new Vector2(0.76f, 0.15f);
            text.text = caption;
            text.fontSize = size;
            text.alignment = TextAlignmentOptions.Center;
            text.color = new Color(0.59f, 0.95f, 0.79f);
            return text;
        }

        internal void Refresh()
        {
            if (display == null || status == null) return;
            ConveyorJamEvent jam = Facility.Instance?.Jam;
            // With no jam, or with a jam owned by another console, this console shows only its
            // status text.
            bool owner = jam != null && jam.State.console == index;
            status.gameObject.SetActive(!owner);
            display.SetActive(owner);
            if (!owner) return;
            // A stub is visible only when the tile's port mask has that direction's bit; for
            // example, a mask of 5 shows the up and down stubs.
            for (int i = 0; i < ConveyorPuzzle.Cells; i++)
                for (int d = 0; d < directions.Length; d++)
                    pipes[i, d].SetActive((ConveyorPuzzle.Ports(jam.State.board, i) & directions[d]) != 0);
        }

        internal bool CanReach(Player player)
        {
            Facility facility = Facility.Instance;
            // The player must first be within 2.2 of the console's base position.
            if (facility == null || !facility.Near(player, transform.position, 2.2f))
                return false;
            Vector3 head = player.GetCharacter().transform.position + Vector3.up * 1.05f;
            // The flattened offset from console to head must reach more than 0.25 along the
            // console's forward axis, which turns away players behind or beside it.
            if (Vector3.Dot(Facility.Flat(head - transform.position), transform.forward) <= 0.25f)
                return false;
            // Last, the line from head height to a point just in front of the screen must be
            // clear.
            return Facility.ClearLine(head, transform.TransformPoint(new Vector3(0, 1.15f, 0.36f)));
        }

        public override string PromptKey
        {
            // The prompt follows the jam's survey flag; with no jam it shows the repair prompt.
            get { return Facility.Instance?.Jam?.State.survey == true
                ? "Clear survey screens" : "Repair deposit boxes"; }
        }
        /// <summary>
        /// The null-conditional comparison is false when there is no facility or jam, so only the
        /// owning console accepts interaction, and only during an active run.
        /// </summary>
        public override bool CanInteract(PlayerItemHolder holder)
            => Run.Active && holder != null
                && Facility.Instance?.Jam?.State.console == index
                && CanReach(holder.Player);
        /// <summary>
        /// Conditions are checked again here, so the puzzle opens only if CanInteract holds at the
        /// moment of the call.
        /// </summary>
        public override void Interact(PlayerItemHolder holder)
        { if (CanInteract(holder)) Facility.Instance.Jam.OpenLocal(index); }
        private void OnDestroy()
        {
            // Materials made by Paint belong to this console alone and are destroyed with it.
            foreach (Material finish in finishes)
                if (finish != null) Object.Destroy(finish);
        }
    }

    [HarmonyPatch(typeof(CashInMachine), "CanInteract")]
    internal static class JammedConveyorPrompt
    {
        /// <summary>
        /// Hides the sale machine's interaction while it is jammed.
        /// </summary>
        private static void Postfix(CashInMachine __instance, ref bool __result)
        {
            if (ConveyorJamEvent.IsJammed(__instance)) __result = false;
        }
    }

    [HarmonyPatch(typeof(CashInMachine), "ServerStartSelling")]
    internal static class JammedConveyorSales
    {
        /// <summary>
        /// Skipping the original blocks a sale when either this machine or the origin machine is
        /// jammed.
        /// </summary>
        private static bool Prefix(CashInMachine __instance, CashInMachine origin)
            => !ConveyorJamEvent.IsJammed(__instance) && !ConveyorJamEvent.IsJammed(origin);
    }

    [HarmonyPatch(typeof(CashInMachine), "ServerTick")]
    internal static class JammedConveyorMotion
    {
        /// <summary>
        /// Returning false skips the tick, so a jammed machine stays still until IsJammed returns
        /// false.
        /// </summary>
        private static bool Prefix(CashInMachine __instance)
            => !ConveyorJamEvent.IsJammed(__instance);
    }
}
