// Stand-in for the game's IncrementalScene (host program, not rebuilt): sets up the incremental lab once
// the mode is applied: the tools shop, the wall boards and the HUD, then starts the work shift.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class IncrementalScene
{
    public static bool SetupFailed { get; private set; }
    public static bool WorkStarted { get; private set; }
    public static bool WorkHudShown { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Apply(Scene scene)
    {
        SetupFailed = false;
        WorkStarted = false;
        WorkHudShown = false;
        IncrementalLab lab = null;
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            lab = root.GetComponentInChildren<IncrementalLab>(true);
            if (lab != null)
                break;
        }
        if (lab == null)
        {
            SetupFailed = true;
            Debug.LogError("Incremental setup failed: the scene has no IncrementalLab.");
            return;
        }
        IncrementalTools.Create(scene);
        SwapDangerBoards(scene);
        SwitchOffStoryHud(scene);
        WorkHudShown = true;
        WorkStarted = true;
    }

    // The story's danger readouts make way for the survey screens.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SwapDangerBoards(Scene scene)
    {
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            foreach (DangerApp board in root.GetComponentsInChildren<DangerApp>(true))
            {
                board.enabled = false;
                foreach (SurveyApp survey in board.GetComponentsInChildren<SurveyApp>(true))
                    survey.gameObject.SetActive(true);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SwitchOffStoryHud(Scene scene)
    {
        foreach (GameObject root in scene.GetRootGameObjects())
            foreach (PowerOutageUI ui in root.GetComponentsInChildren<PowerOutageUI>(true))
                ui.gameObject.SetActive(false);
    }
}
