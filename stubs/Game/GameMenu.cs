// Stand-in for the game's GameMenu (host program, not rebuilt): the pause menu; Escape opens and
// closes it and it frees the cursor while open.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public class GameMenu : MonoBehaviour
{
    public static GameMenu instance;
    bool _open;

    public bool IsOpen => _open;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) SetOpen(!_open);
    }

    public void SetOpen(bool open)
    {
        _open = open;
        Cursor.lockState = open ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = open;
    }
}
