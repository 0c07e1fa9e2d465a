/*
 * Harmony patches that act only while Run.Active holds; otherwise every prefix returns true so the
 * original method runs. During a run they preserve chosen wall sections, add the facility after
 * scene setup, and block door closing and beds.
 */
using HarmonyLib; using Mirror; using System; using System.Collections.Generic; using System.Globalization; using System.Reflection; using TMPro; using UnityEngine; using UnityEngine.SceneManagement; using UnityEngine.UI;
namespace EndlessContainment {
[HarmonyPatch(typeof(LabWallSection),"ApplyIncremental")] static class OpenRoomCover {static bool Prefix(LabWallSection __instance){return !Run.Active||!Facility.PreserveSection(__instance);} }
[HarmonyPatch(typeof(IncrementalScene),"Apply")] static class InstallFacility {static void Postfix(Scene scene){if(Run.Active&&!IncrementalScene.SetupFailed)Facility.Create(scene);}}
[HarmonyPatch(typeof(QuartersDoor),"ServerClose")] static class OpenQuarters {static bool Prefix(){return !Run.Active;} }
/// <summary>
/// Setting __result to false and skipping the original makes every bed report as non-interactive
/// during a run.
/// </summary>
[HarmonyPatch(typeof(Bed),"CanInteract")] static class NoBedPrompt {static bool Prefix(ref bool __result){if(!Run.Active)return true;__result=false;return false;}}
[HarmonyPatch(typeof(Player),"UserCode_CmdRequestSleepInBed__Vector3")] static class NoPlayerBedRequest {static bool Prefix(){return !Run.Active;}}}
