// Stand-in for the game's ModeSetup (host program, not rebuilt): prepares a loaded lab scene for the
// chosen mode; in incremental mode it removes the story-only objects and systems and seals the wall
// sections.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class ModeSetup
{
    // Story systems the incremental lab does without, each removed with its object.
    public static readonly Type[] StorySystems =
    {
        typeof(StoryOnly),
        typeof(AgitationManager),
        typeof(CreatureWarningDirector),
        typeof(EventDirector),
        typeof(EggShakeEvent),
        typeof(DangerHeatmap),
        typeof(EggScanDisplay),
        typeof(BeetleSwarmEvent),
        typeof(TentacleEvent),
        typeof(PowerCutEvent),
        typeof(EyeballEvent),
        typeof(MagneticFieldEvent),
        typeof(MagneticFieldRipple),
        typeof(PowerCutController),
        typeof(PipeBurstEvent),
        typeof(BurstPipe),
        typeof(PipeLeak),
        typeof(LabFlood),
        typeof(QuartersRoom),
        typeof(QuartersDoor),
        typeof(Wardrobe),
        typeof(CoatWardrobeManager),
        typeof(CoatShopApp),
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Apply(Scene scene)
    {
        if (!GameMode.IsIncremental)
            return;
        foreach (Type type in StorySystems)
            foreach (Component component in Find(type))
                if (component != null)
                    UnityEngine.Object.DestroyImmediate(component.gameObject);
        foreach (Component component in Find(typeof(LabWallSection)))
            if (component != null)
                ((LabWallSection)component).ApplyIncremental();
        foreach (Component component in Find(typeof(ShopDispenser)))
            if (component != null)
                component.gameObject.SetActive(false);
    }

    // Every component of the type in the loaded scenes, inactive ones included.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Component> Find(Type type)
    {
        var found = new List<Component>();
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            Scene scene = SceneManager.GetSceneAt(i);
            if (!scene.isLoaded)
                continue;
            foreach (GameObject root in scene.GetRootGameObjects())
                foreach (Component component in root.GetComponentsInChildren<Component>(true))
                    if (component != null && type.IsInstanceOfType(component))
                        found.Add(component);
        }
        return found;
    }
}
