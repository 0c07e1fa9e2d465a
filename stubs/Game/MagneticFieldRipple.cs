// Stand-in for the game's MagneticFieldRipple (host program, not rebuilt): the visual ripple of a
// magnetic pull, with its pull speed; Begin sets its target intensity and Stop clears it.
using UnityEngine;

public class MagneticFieldRipple : MonoBehaviour
{
    [SerializeField] float pullSpeed = 1f;
    [SerializeField] float intensity = 1f;
    float _target;

    public void Begin()
    {
        _target = intensity;
    }

    public void Stop()
    {
        _target = 0f;
    }
}
