// Stand-in for the game's ToggleableLight (host program, not rebuilt): a lamp that is switched on or
// off, can sputter (flicker dark now and then) and can fade out while dying.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ToggleableLight : MonoBehaviour
{
    [SerializeField] Light[] lights;
    [SerializeField] float flickerPeriod = 0.35f;
    bool _on;
    bool _sputtering;
    float _dyingFrom, _dyingSeconds;
    float[] _intensities;

    void Awake()
    {
        if (lights == null || lights.Length == 0) lights = GetComponentsInChildren<Light>(true);
        _intensities = new float[lights.Length];
        for (int i = 0; i < lights.Length; i++) _intensities[i] = lights[i].intensity;
    }

    public void SetOn(bool on)
    {
        _on = on;
        Apply();
    }

    public void SetSputtering(bool sputtering) => _sputtering = sputtering;

    public void SetDying(float from, float seconds)
    {
        _dyingFrom = from;
        _dyingSeconds = seconds;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsFlickerDarkNow()
    {
        if (!_sputtering || flickerPeriod <= 0f) return false;
        return Mathf.PerlinNoise(Time.time / flickerPeriod, 0.5f) < 0.3f;
    }

    void Update() => Apply();

    void Apply()
    {
        if (lights == null) return;
        bool lit = _on && !IsFlickerDarkNow();
        float fade = _dyingSeconds > 0f ? Mathf.Clamp01(1f - (Time.time - _dyingFrom) / _dyingSeconds) : 1f;
        for (int i = 0; i < lights.Length; i++)
        {
            if (lights[i] == null) continue;
            lights[i].enabled = lit;
            if (_intensities != null && i < _intensities.Length) lights[i].intensity = _intensities[i] * fade;
        }
    }
}
