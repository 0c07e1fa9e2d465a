// Stand-in for the ImpactCFX effects library (host library, not rebuilt): a global instance, material
// and tag types, and a raycaster whose queued impacts reach the audio processor at once; the processor
// records each played effect (after any patches) in ImpactAudioEffectProcessor.Played.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using ImpactCFX.Audio;

namespace ImpactCFX
{
    public enum CollisionType
    {
        Collision = 0
    }

    public struct ImpactTagMask
    {
        public int Value;
    }

    public class ImpactMaterialAuthoring : ScriptableObject
    {
    }

    public struct CollisionResultData
    {
        public GameObject HitObject;
        public Vector3 Point;
        public Vector3 Normal;
        public Vector3 Velocity;
        public ImpactTagMask TagMask;
        public CollisionType CollisionType;
        public int SourceId;
        public int Priority;
        public ImpactMaterialAuthoring Material;
    }

    public class ImpactCFXGlobal : MonoBehaviour
    {
        public static ImpactCFXGlobal Instance { get; private set; }
        public static bool HasInstance => Instance != null;

        public ImpactAudioEffectProcessor AudioProcessor = new ImpactAudioEffectProcessor();
        private ImpactAudioSourceBase pooled;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        internal ImpactAudioSourceBase Pooled()
        {
            if (pooled == null)
            {
                GameObject holder = new GameObject("Impact audio source");
                holder.transform.SetParent(transform, false);
                pooled = holder.AddComponent<ImpactAudioSourceBase>();
            }
            return pooled;
        }
    }

    public static class ImpactRaycaster
    {
        // The hit surface is the collider struck; the effect's hit object is the given GameObject.
        public static void QueueRaycastInverted3D(RaycastHit hit, Vector3 velocity, ImpactTagMask tagMask, CollisionType collisionType, int sourceId, int priority, GameObject hitObject, ImpactMaterialAuthoring material)
        {
            if (!ImpactCFXGlobal.HasInstance || hit.collider == null) return;
            ImpactCFXGlobal global = ImpactCFXGlobal.Instance;
            CollisionResultData data = new CollisionResultData
            {
                HitObject = hitObject, Point = hit.point, Normal = hit.normal, Velocity = velocity, TagMask = tagMask,
                CollisionType = collisionType, SourceId = sourceId, Priority = priority, Material = material
            };
            AudioEffectResult effect = new AudioEffectResult { Volume = Mathf.Clamp01(velocity.magnitude), Pitch = 1f, IsEffectValid = true };
            global.AudioProcessor.PlayPooledEffect(effect, global.Pooled(), data);
        }
    }
}

namespace ImpactCFX.Audio
{
    public struct AudioEffectResult
    {
        public float Volume;
        public float Pitch;
        public bool IsEffectValid;
    }

    public class ImpactAudioSourceBase : MonoBehaviour
    {
        public AudioEffectResult LastEffect;
        public Vector3 LastPoint;
    }

    public class ImpactAudioEffectProcessor
    {
        public static readonly List<(AudioEffectResult effect, CollisionResultData collision)> Played = new List<(AudioEffectResult, CollisionResultData)>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayPooledEffect(AudioEffectResult effectResult, ImpactAudioSourceBase audioSource, CollisionResultData collisionResultData)
        {
            if (!effectResult.IsEffectValid) return;
            if (audioSource != null)
            {
                audioSource.LastEffect = effectResult;
                audioSource.LastPoint = collisionResultData.Point;
            }
            Played.Add((effectResult, collisionResultData));
        }
    }
}
