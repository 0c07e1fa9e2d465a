using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;

namespace EndlessContainment
{
    /// <summary>
    /// protects the objects the mode needs from the setup's teardown, and lays out the danger
    /// boards
    /// </summary>
    internal static class Lab
    {
        // the creature calmer's own terminal
        static readonly FieldInfo station = Members.Field<CreatureWarningDirector>("calmingStation");
        // everything the incremental room owns, kept out of reach of the
        // mode setup's teardown
        static readonly HashSet<GameObject> keep = new HashSet<GameObject>();

        internal static void BeforeSetup(Scene scene)
        {
            // emptied on every setup, so nothing from an earlier scene is spared
            keep.Clear();
            // resolved at the save's slot before a run is configured
            if (GameMode.IsIncremental && NetworkServer.active && !Run.Configured)
            {
                // a slot that does not exist yet is passed with the flag set to true
                int saved = SaveSlots.SelectedSlot;
                IncrementalEgg.ResolveForHost(saved,
                    !SaveSlots.SlotExists(saved), 0);
            }
            // outside a run nothing is kept and Filter does nothing
            if (!Run.Active) return;
            KeepScene<AgitationManager>(scene);
            KeepScene<CreatureWarningDirector>(scene);
            KeepScene<EventDirector>(scene);
            KeepScene<EggShakeEvent>(scene);
            KeepScene<DangerApp>(scene);
            KeepScene<DangerHeatmap>(scene);
            KeepScene<EggScanDisplay>(scene);
            // the hazards the mode rolls, and what shows an outage
            KeepScene<BeetleSwarmEvent>(scene);
            KeepScene<TentacleEvent>(scene);
            KeepScene<PowerCutEvent>(scene);
            KeepScene<EyeballEvent>(scene);
            KeepScene<MagneticFieldEvent>(scene);
            KeepScene<PowerCutController>(scene);
            KeepScene<PowerOutageUI>(scene);
            foreach (var cwd in Members.InScene<CreatureWarningDirector>(scene))
            {
                // the calming terminal is kept, with its waypoint, its alarm
                // and what its station refers to in the scene
                if (station.GetValue(cwd) is CreatureWarningDirector.Terminal term)
                {
                    Keep(term.station);
                    Keep(term.waypoint);
                    Keep(term.alarm);
                    // walks from ComputerStation up to, but not including, NetworkBehaviour;
                    // DeclaredOnly reads each level's own private fields once
                    if (term.station != null)
                        // not ShopDispenser: keeping it would put that box
                        // back in the middle of the lab
                        for (Type t = typeof(ComputerStation);
                            t != typeof(NetworkBehaviour); t = t.BaseType)
                            foreach (var field in t.GetFields(
                                BindingFlags.NonPublic | BindingFlags.Instance
                                | BindingFlags.DeclaredOnly))
                                if (field.IsDefined(typeof(SerializeField), true)
                                    && field.GetValue(term.station)
                                        is UnityEngine.Object o)
                                {
                                    // only references into this scene are kept
                                    if (o is Component c
                                        && c.gameObject.scene == scene
                                        && !(c is ShopDispenser))
                                        Keep(c);
                                    // a referenced GameObject is kept through its transform
                                    if (o is GameObject g
                                        && g.scene == scene)
                                        Keep(g.transform);
                                }
               }
            }

        }

        static void KeepScene<T>(Scene scene) where T : Component
        {
            foreach (var o in Members.InScene<T>(scene)) Keep(o);
        }

        // kept with every parent above it
        static void Keep(Component component)
        {
            if (component == null) return;
            // every ancestor is added too, so components on a kept object's parents are left out
            // of the teardown as well
            for (var transform = (Transform)component.transform; transform != null;
                transform = transform.parent) keep.Add(transform.gameObject);
        }

        // of the components the setup is about to act on, removes those
        // this mode kept. wall sections are left to it
        internal static void Filter(Type type, List<UnityEngine.Component> found)
        {
            // nothing is filtered outside a run, when nothing was kept, or for wall sections
            if (!Run.Active || keep.Count == 0 || type == typeof(LabWallSection)) return;
            found.RemoveAll(c => c != null && keep.Contains(c.gameObject));
        }

        internal static void Done() => keep.Clear();

        // a single danger board is split into the agitation half and a
        // survey half; every further board gets a survey of its own
        internal static bool SetUpDisplays(Scene scene)
        {
            if (!Run.Active) return false;
            // enabled boards first, so apps[0] is an active one whenever any board is active
            var apps = Members.InScene<DangerApp>(scene)
                .OrderByDescending(app => app.isActiveAndEnabled).ToArray();
            if (apps.Length == 0)
            {
                // false lets the original board swap run
                Plugin.Log.LogError("No danger board in the incremental room.");
                return false;
            }
            var survey = Resources.Load<RectTransform>("Incremental/PF_App_Survey");
            // with no survey prefab the original is still skipped, and the boards stay as they are
            if (survey == null) return true;
            if (apps.Length == 1)
            {
                var board = (RectTransform)apps[0].transform;
                // the children are taken before the panels are added, so the new panels are not
                // moved into themselves
                var original = Enumerable.Range(0, board.childCount)
                    .Select(i => board.GetChild(i)).ToArray();
                var agitation = Panel(board, "Agitation", -0.25f);
                foreach (var child in original) child.SetParent(agitation, false);
                var surveyPanel = Panel(board, "Survey", 0.25f);
                Fill(UnityEngine.Object.Instantiate(survey, surveyPanel, false));
                return true;
            }
            // the first board is left alone; each further board is disabled, its children hidden,
            // and a survey placed on it
            foreach (var app in apps.Skip(1))
            {
                app.enabled = false;
                var rect = (RectTransform)app.transform;
                for (int i = 0; i < rect.childCount; i++)
                    rect.GetChild(i).gameObject.SetActive(false);
                Fill(UnityEngine.Object.Instantiate(survey, rect, false));
            }
            return true;
        }

        static RectTransform Panel(RectTransform parent, string name, float offset)
        {
            var panel = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            panel.SetParent(parent, false);
            Fill(panel);
            // shifted to one side of the middle
            panel.anchorMin += new Vector2(offset, 0f);
            panel.anchorMax += new Vector2(offset, 0f);
            // and scaled to half
            panel.localScale = Vector3.one * 0.5f;
            return panel;
        }

        static void Fill(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
    }

    // the mode setup's teardown spares what the lab keeps
    [HarmonyPatch(typeof(ModeSetup), "Apply")]
    static class ProtectScene
    {
        /// <summary>
        /// fills the keep set before the teardown looks anything up
        /// </summary>
        static void Prefix(Scene scene) => Lab.BeforeSetup(scene);
        /// <summary>
        /// a finalizer, so the keep set is emptied even when Apply throws
        /// </summary>
        static void Finalizer() => Lab.Done();
    }

    [HarmonyPatch(typeof(ModeSetup), "Find")]
    static class PreserveSelectedObjects
    {
        static void Postfix(Type type, List<UnityEngine.Component> __result) =>
            Lab.Filter(type, __result);
    }

    [HarmonyPatch(typeof(IncrementalScene), "SwapDangerBoards")]
    static class WallBoards
    {
        /// <summary>
        /// returning true from SetUpDisplays skips the original
        /// </summary>
        static bool Prefix(Scene scene) => !Lab.SetUpDisplays(scene);
    }

    // the outage card is switched back on after the story hud goes off
    [HarmonyPatch(typeof(IncrementalScene), "SwitchOffStoryHud")]
    static class OutageCard
    {
        static void Postfix(Scene scene)
        {
            if (!Run.Active) return;
            foreach (var screen in Members.InScene<PowerOutageUI>(scene))
                screen.gameObject.SetActive(true);
        }
    }
}
