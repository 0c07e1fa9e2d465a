/*
 * Adapts the story lab for an endless run through Harmony patches on mode setup, the wall boards,
 * the story HUD and the tool recycler. Before ModeSetup.Apply runs, Lab gathers every story object
 * to keep, with all its ancestors, into one shared set. The Find postfix then drops those objects
 * from each lookup, and a finalizer clears the set once Apply ends, even when Apply throws. The
 * wall-board prefix replaces the stock board swap with danger and survey panels. LabDebug answers
 * host-only tool deliveries and event starts and stops with message strings, and two transpilers
 * let lanterns enter the recycler under a reserved tier with their own price, name and key.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EndlessContainment
{
    /// <summary>
    /// Holds the keep set that BeforeSetup fills, Filter reads and Done clears, so those three must
    /// run in that order around one setup pass.
    /// </summary>
    internal static class Lab
    {
        /// <summary>
        /// Starts from an empty set each time, so objects kept for an earlier scene never protect
        /// objects in this one.
        /// </summary>
        internal static void BeforeSetup(Scene scene)
        {
            keep.Clear();
            // Only the server, in incremental mode and before the run is configured, resolves the
            // egg for the selected slot, telling it whether that slot has no save yet.
            if (GameMode.IsIncremental && NetworkServer.active && !Run.Configured)
            {
                var slot = SaveSlots.SelectedSlot;
                IncrementalEgg.ResolveForHost(slot, !SaveSlots.SlotExists(slot), 0);
            }
            // Outside an active run the set stays empty, so Filter leaves every lookup unchanged.
            if (!Run.Active)
                return;
            RoomScene.Capture(scene);

            KeepScene<AgitationManager>(scene);
            KeepScene<CreatureWarningDirector>(scene);
            KeepScene<EventDirector>(scene);
            KeepScene<EggShakeEvent>(scene);
            KeepScene<DangerApp>(scene);
            KeepScene<DangerHeatmap>(scene);
            KeepScene<EggScanDisplay>(scene);
            KeepScene<BeetleSwarmEvent>(scene);
            KeepScene<TentacleEvent>(scene);
            KeepScene<PowerCutEvent>(scene);
            KeepScene<EyeballEvent>(scene);
            KeepScene<MagneticFieldEvent>(scene);
            KeepScene<MagneticFieldRipple>(scene);
            KeepScene<PowerCutController>(scene);
            KeepScene<PowerOutageUI>(scene);
            KeepScene<PipeBurstEvent>(scene);
            KeepScene<BurstPipe>(scene);
            KeepScene<PipeLeak>(scene);
            KeepScene<LabFlood>(scene);
            KeepScene<QuartersRoom>(scene);
            KeepScene<QuartersDoor>(scene);
            KeepScene<Wardrobe>(scene);
            KeepScene<CoatWardrobeManager>(scene);
            SpecimenAssets.Capture(scene, true);

            // Only doors that Facility reports as opening, or workbot doors, survive; every other
            // story door stays in the lookups.
            foreach (Door door in Members.InScene<Door>(scene))
                if (Facility.Opens(door) || RoomScene.IsWorkbotDoor(door))
                    Keep(door);

            // A wall section is kept only by its cover, and only when the section's door is a
            // workbot door.
            foreach (LabWallSection section in Members.InScene<LabWallSection>(scene))
                if (RoomScene.IsWorkbotDoor(Facility.SectionDoor(section)))
                {
                    var cover = Facility.SectionCover(section);
                    if (cover != null)
                        Keep(cover.transform);
                }

            foreach (BoardedDoor board in Members.InScene<BoardedDoor>(scene))
                if (Facility.Opens(board.SwingDoor))
                    Keep(board);

            foreach (ShopDispenser dispenser in Members.InScene<ShopDispenser>(scene))
                KeepShopHatch(dispenser, scene);

            // Collects each terminal kept for the coat shop or the calming station, so
            // StoryRoomContents.Apply knows which stations stay.
            var terminals = new HashSet<ComputerStation>();
            foreach (CoatShopApp shop in Members.InScene<CoatShopApp>(scene))
            {
                Keep(shop);
                var terminal = shop.GetComponentInParent<ComputerStation>(true);
                // A shop that is not parented under a station falls back to its OwnerStation,
                // which may still be null; KeepTerminal ignores null.
                if (terminal == null)
                    terminal = shop.OwnerStation;
                KeepTerminal(terminal, scene);
                if (terminal != null)
                    terminals.Add(terminal);
            }

            Uniforms.Prepare(scene);
            foreach (CreatureWarningDirector warning in Members.InScene<CreatureWarningDirector>(scene))
            {
                // The private calmingStation value is read by reflection, and the cast yields null
                // when it holds no Terminal, which skips the block.
                var terminal = station.GetValue(warning) as CreatureWarningDirector.Terminal;
                if (terminal != null)
                {
                    KeepTerminal(terminal.station, scene);
                    if (terminal.station != null)
                        terminals.Add(terminal.station);
                    Keep(terminal.waypoint);
                    Keep(terminal.alarm);
                }
            }

            StoryRoomContents.Apply(scene, terminals);
        }

        /// <summary>
        /// Keeps the dispenser and whichever door and bulb parts live in the same scene. It then
        /// turns off the dispenser's behaviour while forcing its object active, so the hatch stays
        /// visible.
        /// </summary>
        private static void KeepShopHatch(ShopDispenser dispenser, Scene scene)
        {
            Keep(dispenser);
            foreach (var field in hatchParts)
            {
                var part = field.GetValue(dispenser) as Component;
                if (part != null && part.gameObject.scene == scene)
                    Keep(part);
            }
            dispenser.enabled = false;
            dispenser.gameObject.SetActive(true);
        }

        /// <summary>
        /// Keeps the station and every serialized Component or GameObject it references in this
        /// scene. It walks each class from ComputerStation up to, but not including,
        /// NetworkBehaviour, so that private fields declared on base classes are read as well.
        /// </summary>
        private static void KeepTerminal(ComputerStation terminal, Scene scene)
        {
            if (terminal == null)
                return;
            Keep(terminal);
            for (var type = typeof(ComputerStation);
                 type != typeof(NetworkBehaviour); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!field.IsDefined(typeof(SerializeField), true))
                        continue;
                    var value = field.GetValue(terminal);
                    var component = value as Component;
                    // Dispensers are skipped here because only KeepShopHatch keeps them, and it
                    // also switches their behaviour off.
                    if ((object)component != null && component.gameObject.scene == scene &&
                        !(component is ShopDispenser))
                        Keep(component);
                    var part = value as GameObject;
                    if ((object)part != null && part.scene == scene)
                        Keep(part.transform);
                }
            }
        }

        private static void KeepScene<T>(Scene scene) where T : Component
        {
            foreach (T item in Members.InScene<T>(scene))
                Keep(item);
        }

        /// <summary>
        /// Adds the object and every ancestor up to the root. A kept child under a removed parent
        /// would disappear along with it, and Filter tests membership by GameObject for whatever
        /// component type it is given.
        /// </summary>
        private static void Keep(Component component)
        {
            if (component == null)
                return;
            for (var transform = component.transform; transform != null; transform = transform.parent)
                keep.Add(transform.gameObject);
        }

        /// <summary>
        /// Removes kept objects from the list that ModeSetup.Find returns. For the StoryOnly type,
        /// it also removes objects whose geometry RoomScene keeps.
        /// </summary>
        internal static void Filter(System.Type type, List<Component> found)
        {
            // LabWallSection lookups are never filtered, so whole sections stay exposed to setup
            // and only their kept covers survive.
            if (!Run.Active || type == typeof(LabWallSection))
                return;
            found.RemoveAll(delegate(Component component)
            {
                return component != null && (
                    keep.Contains(component.gameObject) ||
                    (type == typeof(StoryOnly) && RoomScene.KeepsGeometry(component.gameObject)));
            });
        }

        internal static void Done()
        {
            keep.Clear();
            RoomScene.Done();
        }

        /// <summary>
        /// Returns true when the wall boards are handled here, so the stock swap is skipped. It
        /// returns false, letting the stock swap run, when no run is active or no danger board
        /// exists.
        /// </summary>
        internal static bool SetUpDisplays(Scene scene)
        {
            if (!Run.Active)
                return false;
            // Active boards sort first, so when there are several, the first is an enabled one and
            // it keeps its danger content.
            var boards = Members.InScene<DangerApp>(scene)
                .OrderByDescending(delegate(DangerApp app)
            {
                return app.isActiveAndEnabled;
            }).ToArray();
            if (boards.Length == 0)
            {
                Plugin.Log.LogError("No danger board in the incremental room.");
                return false;
            }
            // With no survey prefab it still returns true, which leaves the boards untouched and
            // skips the stock swap as well.
            var template = Resources.Load<RectTransform>("Incremental/PF_App_Survey");
            if (template == null)
                return true;
            if (boards.Length == 1)
            {
                var board = (RectTransform)boards[0].transform;
                // The children are copied into an array before the panels are created. Otherwise
                // the new Agitation panel would be among the board's children and would be moved
                // into itself.
                var children = Enumerable.Range(0, board.childCount)
                    .Select(delegate(int i) { return board.GetChild(i); }).ToArray();
                var danger = Panel(board, "Agitation", -.25f);
                foreach (var child in children)
                    child.SetParent(danger, false);
                var survey = Panel(board, "Survey", .25f);
                Fill(Object.Instantiate(template, survey, false));
                SurveyFlesh.Attach(danger);
                SurveyFlesh.Attach(survey);
                return true;
            }
            // With several boards, the first keeps its danger content and every other board is
            // switched off, has its children hidden and receives a survey panel instead.
            SurveyFlesh.Attach((RectTransform)boards[0].transform);
            foreach (var board in boards.Skip(1))
            {
                board.enabled = false;
                var rect = (RectTransform)board.transform;
                for (var i = 0; i < rect.childCount; i++)
                    rect.GetChild(i).gameObject.SetActive(false);
                Fill(Object.Instantiate(template, rect, false));
                SurveyFlesh.Attach(rect);
            }
            return true;
        }

        /// <summary>
        /// Stretches the panel over its parent, shifts both anchors by the offset and halves its
        /// scale. With an offset of -0.25 the anchors become -0.25 to 0.75. Around the default
        /// centre pivot at x = 0.25, the half-scale panel then shows from 0 to 0.5 wide and from
        /// 0.25 to 0.75 high.
        /// </summary>
        private static RectTransform Panel(RectTransform parent, string name, float offset)
        {
            var panel = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            panel.SetParent(parent, false);
            Fill(panel);
            panel.anchorMin = panel.anchorMin + new Vector2(offset, 0);
            panel.anchorMax = panel.anchorMax + new Vector2(offset, 0);
            panel.localScale = Vector3.one * .5f;
            return panel;
        }

        /// <summary>
        /// Anchors the rect to all four edges of its parent with zero margins.
        /// </summary>
        private static void Fill(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Shared across every call, so it only holds objects while one setup pass runs.
        /// </summary>
        private static readonly HashSet<GameObject> keep = new HashSet<GameObject>();
        private static readonly FieldInfo station = Members.Field<CreatureWarningDirector>("calmingStation");
        private static readonly FieldInfo[] hatchParts =
        {
            Members.Field<ShopDispenser>("_leftDoor"),
            Members.Field<ShopDispenser>("_rightDoor"),
            Members.Field<ShopDispenser>("_bulbRenderer"),
        };
    }

    [HarmonyPatch(typeof(ModeSetup), "Apply")]
    internal static class ProtectScene
    {
        private static void Prefix(Scene scene)
        {
            Lab.BeforeSetup(scene);
        }

        /// <summary>
        /// A finalizer runs even when Apply throws, so the keep set and RoomScene state never leak
        /// into the next setup.
        /// </summary>
        private static void Finalizer()
        {
            Lab.Done();
        }
    }

    [HarmonyPatch(typeof(ModeSetup), "Find")]
    internal static class PreserveSelectedObjects
    {
        private static void Postfix(System.Type type, List<Component> __result)
        {
            Lab.Filter(type, __result);
        }
    }

    [HarmonyPatch(typeof(IncrementalScene), "SwapDangerBoards")]
    internal static class WallBoards
    {
        /// <summary>
        /// Returning false skips the stock SwapDangerBoards, and that happens only when
        /// SetUpDisplays handled the boards.
        /// </summary>
        private static bool Prefix(Scene scene)
        {
            return !Lab.SetUpDisplays(scene);
        }
    }

    [HarmonyPatch(typeof(IncrementalScene), "SwitchOffStoryHud")]
    internal static class OutageCard
    {
        /// <summary>
        /// Runs after the story HUD is switched off and turns the power-outage UI back on during an
        /// endless run.
        /// </summary>
        private static void Postfix(Scene scene)
        {
            if (!Run.Active)
                return;
            foreach (var ui in Members.InScene<PowerOutageUI>(scene))
                ui.gameObject.SetActive(true);
        }
    }

    // Debug dispensing and agitation starts share the same host validation.
    internal static class LabDebug
    {
        internal const string Code = "debugsloth";

        /// <summary>
        /// True only for the listen-server host: the server is active, it has a local connection
        /// and its client is ready.
        /// </summary>
        internal static bool IsHost
        {
            get
            {
                return Run.Active && NetworkServer.active &&
                    NetworkServer.localConnection != null && NetworkClient.ready;
            }
        }

        internal static int MatchCode(int matched, char typed)
        {
            return Match(Code, matched, typed);
        }

        /// <summary>
        /// Advances a typed-code match by one character, without regard to case. A count below zero
        /// or already complete restarts from zero. For example, with "deb" matched (3), typing 'U'
        /// gives 4. A wrong 'd' restarts the match at 1, and any other wrong character gives 0.
        /// </summary>
        internal static int Match(string code, int matched, char typed)
        {
            if (matched < 0 || matched >= code.Length)
                matched = 0;
            var value = char.ToLowerInvariant(typed);
            if (value == code[matched])
                return matched + 1;
            return value == code[0] ? 1 : 0;
        }

        internal static string ToolName(bool shovel)
        {
            return shovel ? "MK1 shovel" : "MK1 pickaxe";
        }

        /// <summary>
        /// Builds a free rush order for the first-tier tool, keyed "shovel1" or "pickaxe1".
        /// </summary>
        internal static ShopDelivery.Order ToolOrder(bool shovel)
        {
            var key = shovel ? "shovel1" : "pickaxe1";
            return new ShopDelivery.Order
            {
                kind = ShopDelivery.Kind.Tool,
                key = key,
                rush = true,
                paidCents = 0,
            };
        }

        /// <summary>
        /// Checks each prerequisite in turn and returns the first message that applies. A success
        /// message is returned only after the order reaches ShopDelivery.ServerOrder.
        /// </summary>
        internal static string Dispense(bool shovel)
        {
            if (!IsHost || SaveManager.LoadInProgress)
                return "The lab is loading.";
            var tools = IncrementalTools.Instance;
            var list = tools?.List;
            if (list == null || ShopDelivery.Instance == null)
                return "The delivery platform is getting ready.";
            var order = ToolOrder(shovel);
            var index = list.IndexOf(order.key);
            var tool = index >= 0 ? list.tiers[index]?.prefab : null;
            // The tier found for the key must hold a prefab of the matching tool type, so a key
            // that resolves to some other item is refused.
            if (tool == null || (shovel ? tool is Shovel : tool is Pickaxe) == false)
                return ToolName(shovel) + " is unavailable in this run.";
            ShopDelivery.ServerOrder(order);
            return "One " + ToolName(shovel) + " is queued for delivery.";
        }

        /// <summary>
        /// Refuses while the egg is changing or finished, when the event is not eligible, or while
        /// another event, an announcement, a power outage or a leaking pipe is active. If the
        /// hazard's own ServerCanRun check fails, it explains why instead.
        /// </summary>
        internal static string Start(EventDirector director, WorldEvent hazard)
        {
            if (!IsHost || SaveManager.LoadInProgress || IncrementalEggSwap.ServerSwapping ||
                IncrementalEggSwap.ServerEggComing || EggProgress.Instance?.Finished == true)
                return "Wait for the egg to arrive.";
            if (director == null || !director.isServer || hazard == null || !hazard.isActiveAndEnabled ||
                !Hazards.EligibleType(hazard))
                return "That event is unavailable.";
            if (director.RunningCount > 0 || director.ServerAnnouncing ||
                Hazards.PowerOut || BurstPipe.AnyLeaking)
                return "Stop the current event before starting another.";
            if (!hazard.ServerCanRun())
                return Unavailable(hazard);
            // Looks up the hazard's index by reference in the director's list, because
            // BeginImmediately takes the index and not the event.
            for (var i = 0; i < director.Events.Count; i++)
                if (director.Events[i] == hazard)
                {
                    Hazards.BeginImmediately(director, i);
                    return Name(hazard) + " started.";
                }
            return "That event is unavailable.";
        }

        /// <summary>
        /// Reports whether Hazards.StopForDebug actually stopped an event.
        /// </summary>
        internal static string Stop(EventDirector director)
        {
            if (!IsHost || SaveManager.LoadInProgress || director == null || !director.isServer)
                return "Wait for the lab to finish loading.";
            if (!Hazards.StopForDebug(director))
                return "No agitation event to stop.";
            return "Agitation event stopped.";
        }

        /// <summary>
        /// Gives a display name for each known event type and falls back to the event's EventId for
        /// any other type.
        /// </summary>
        internal static string Name(WorldEvent hazard)
        {
            return hazard is BeetleSwarmEvent ? "Biocontamination" :
                hazard is TentacleEvent ? "Tentacle breakout" :
                hazard is PowerCutEvent ? "Power outage" :
                hazard is PipeBurstEvent ? "Pipe leakage" :
                hazard is ConveyorJamEvent ? "Conveyor jam" :
                hazard is ContainmentTremorEvent ? "Containment tremor" :
                hazard is SurveyEchoEvent ? "Survey Echo" :
                hazard is ListeningEvent ? "The Egg Is Listening" :
                hazard is HitchhikerEvent ? "The Hitchhiker" :
                hazard is UnmanifestedParcelEvent ? "Unmanifested Parcel" :
                hazard is TissueTendrilEvent ? "Tissue Tendril" :
                hazard is BackbeatEvent ? "Backbeat" :
                hazard is SpecimenBreachEvent ? "Specimen Breach" :
                hazard is LanternRefugeEvent ? "Lantern Refuge" :
                hazard is FloorClaimEvent ? "Floor Claim" :
                hazard is EyeballEvent ? "Eyeball outbreak" :
                hazard is MagneticFieldEvent ? "Magnetic field" : hazard.EventId;
        }

        /// <summary>
        /// Gives a hint for each event type whose ServerCanRun refused. Specimen Breach tells a
        /// missing prefab apart from other missing conditions.
        /// </summary>
        private static string Unavailable(WorldEvent hazard)
        {
            return hazard is TissueTendrilEvent ? "Tissue Tendril needs a player near visible exposed tissue and a clear egg." :
                hazard is HitchhikerEvent ? "The Hitchhiker needs an autominer or robot in the lab." :
                hazard is ConveyorJamEvent ? "Conveyor jam needs a maintenance panel and an active deposit box." :
                hazard is SurveyEchoEvent ? "Survey Echo needs the wall displays and a maintenance panel." :
                hazard is PipeBurstEvent ? "Pipe leakage needs an accessible pipe." :
                hazard is BeetleSwarmEvent ? "Biocontamination needs an exposed surface or room for beetles near the egg." :
                hazard is TentacleEvent ? "Tentacle breakout needs an opening in the egg." :
                hazard is EyeballEvent ? "Eyeball outbreak needs an opening in the egg." :
                hazard is BackbeatEvent ? "Backbeat needs the sedation computer." :
                hazard is SpecimenBreachEvent ? (SpecimenAssets.Prefab == null ?
                "The chicken prefab is unavailable." : "Specimen Breach needs an active egg and the Incremental recycler.") :
                Name(hazard) + " is unavailable in the current lab state.";
        }
    }

    // The goal tool has a private tier slot beyond the range used by stock payout and upgrades.
    [HarmonyPatch(typeof(ToolRecycler), "OnHopper")]
    internal static class LanternRecycler
    {
        /// <summary>
        /// Amount in cents paid for one recycled lantern.
        /// </summary>
        internal const int Cents = 1000;
        /// <summary>
        /// No real tier index can reach int.MaxValue, so Price, Name and Key can tell lanterns
        /// apart from stock tiers.
        /// </summary>
        internal const int LanternTier = int.MaxValue;
        /// <summary>
        /// Set by the payout transpiler. Lanterns are accepted only after the payout code has been
        /// rewritten to understand the reserved tier.
        /// </summary>
        internal static bool PayoutPatched;

        /// <summary>
        /// Redirects each call to IncrementalTools.TierIndexOf in OnHopper to TierForIntake. That
        /// method takes the same argument and returns an int, so the stack stays unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var stock = Members.Method<IncrementalTools>("TierIndexOf");
            var replacement = AccessTools.Method(typeof(LanternRecycler), "TierForIntake");
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(stock))
                    instruction.operand = replacement;
                yield return instruction;
            }
        }

        /// <summary>
        /// When the payout is not patched, flashlights get the stock tier lookup, so the stock
        /// payout never indexes the tier array with the reserved value.
        /// </summary>
        internal static int TierForIntake(HeldItem item)
        {
            return Run.Active && PayoutPatched && item is Flashlight ? LanternTier : IncrementalTools.TierIndexOf(item);
        }
    }

    [HarmonyPatch]
    internal static class LanternRecyclerPayout
    {
        /// <summary>
        /// ServerTake is a coroutine, so its body lives in the compiled enumerator's MoveNext.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.EnumeratorMoveNext(Members.Method<ToolRecycler>("ServerTake"));
        }

        /// <summary>
        /// Replaces the first price call, the first name call and the first tier-key lookup with
        /// static helpers that also handle the reserved tier. Each helper takes the same stack
        /// values as the instruction it replaces.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var stockPrice = Members.Method<IncrementalTools>("RecycleCents");
            var stockName = Members.Method<IncrementalTools>("NameArg");
            var key = Members.Field<ToolTierList.Tier>("key");
            var price = code.FindIndex(delegate(CodeInstruction instruction) { return instruction.Calls(stockPrice); });
            var name = code.FindIndex(delegate(CodeInstruction instruction) { return instruction.Calls(stockName); });
            var lookup = code.FindIndex(delegate(CodeInstruction instruction) { return instruction.LoadsField(key); });
            // The rewrite goes ahead only when all three spots are found and the key load comes
            // right after an array element load. Otherwise the code is returned unchanged and
            // lanterns stay out of the recycler.
            LanternRecycler.PayoutPatched = price >= 0 && name >= 0 && lookup > 0 &&
                code[lookup - 1].opcode == OpCodes.Ldelem_Ref;
            if (!LanternRecycler.PayoutPatched)
            {
                Plugin.Log?.LogWarning("The recycler payout layout has changed. Lantern recycling is unavailable.");
                return code;
            }
            ReplaceCall(code[price], "Price");
            ReplaceCall(code[name], "Name");
            // The array element load takes the tier array and an index. Key takes the same two
            // values and returns the key string itself, so the following field load becomes a
            // no-op.
            ReplaceCall(code[lookup - 1], "Key");
            code[lookup].opcode = OpCodes.Nop;
            code[lookup].operand = null;
            return code;
        }

        private static void ReplaceCall(CodeInstruction instruction, string name)
        {
            instruction.opcode = OpCodes.Call;
            instruction.operand = AccessTools.Method(typeof(LanternRecyclerPayout), name);
        }

        internal static int Price(IncrementalTools tools, int tier)
        {
            return tier == LanternRecycler.LanternTier ? LanternRecycler.Cents : tools.RecycleCents(tier);
        }

        internal static string Name(IncrementalTools tools, int tier)
        {
            return tier == LanternRecycler.LanternTier ? "Lantern" : tools.NameArg(tier);
        }

        internal static string Key(ToolTierList.Tier[] tiers, int tier)
        {
            return tier == LanternRecycler.LanternTier ? "lantern" : tiers[tier].key;
        }
    }
}
