// Stand-in for EZCameraShake's CameraShaker and CameraShakeInstance (host package, not rebuilt): shakes are
// recorded in Shakes instead of moving the camera.
using System.Collections.Generic;
using UnityEngine;

namespace EZCameraShake
{
    public class CameraShakeInstance
    {
        public float Magnitude, Roughness, fadeInDuration, fadeOutDuration;
        public Vector3 PositionInfluence, RotationInfluence;
    }

    public class CameraShaker : MonoBehaviour
    {
        public static CameraShaker Instance;
        public static bool GlobalShakesEnabled = true;

        public readonly List<CameraShakeInstance> Shakes = new List<CameraShakeInstance>();

        void Awake()
        {
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public CameraShakeInstance ShakeOnce(float magnitude, float roughness, float fadeInTime, float fadeOutTime,
            Vector3 posInfluence, Vector3 rotInfluence)
        {
            var shake = new CameraShakeInstance
            {
                Magnitude = magnitude, Roughness = roughness, fadeInDuration = fadeInTime, fadeOutDuration = fadeOutTime,
                PositionInfluence = posInfluence, RotationInfluence = rotInfluence
            };
            Shakes.Add(shake);
            return shake;
        }
    }
}
