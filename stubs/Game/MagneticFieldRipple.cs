// Stand-in for the game's MagneticFieldRipple (host program, not rebuilt): the visual ripple of a
// magnetic pull; Begin starts it moving at its pull speed toward its target intensity.
using UnityEngine;

public class MagneticFieldRipple : MonoBehaviour
{
    [SerializeField] float pullSpeed = 1f;
    [SerializeField] float intensity = 1f;
    float _target;
    float _current;
    float _speed;

    public float Current => _current;

    public void Begin()
    {
        _speed = pullSpeed;
        _target = intensity;
    }

    public void Stop()
    {
        _speed = pullSpeed;
        _target = 0f;
    }

    void Update()
    {
        _current = Mathf.MoveTowards(_current, _target, Mathf.Abs(_speed) * Time.deltaTime);
    }
}
