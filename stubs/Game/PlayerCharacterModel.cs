// Stand-in for the game's PlayerCharacterModel (host program, not rebuilt): the visible body of a
// player: body mesh, coat renderer tinted for the owner's coat (put on again when the owner's coat
// changes), and the name texture.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerCharacterModel : MonoBehaviour
{
    [SerializeField] SkinnedMeshRenderer bodyMesh;
    [SerializeField] Renderer coatRenderer;
    [SerializeField] PlayerController _coatController;
    bool _bodyVisible = true;

    public SkinnedMeshRenderer BodyMesh => bodyMesh;

    void OnEnable() => CoatWardrobeManager.AnyCoatChanged += CoatChanged;
    void OnDisable() => CoatWardrobeManager.AnyCoatChanged -= CoatChanged;

    // The owner's coat changed, or anyone's (0, a loaded wardrobe): the coat is put on again.
    void CoatChanged(ulong steamId)
    {
        if (_coatController != null && (steamId == 0 || steamId == _coatController.steamId)) ApplyCoat();
    }

    public void SetOwner(PlayerController owner)
    {
        _coatController = owner;
        ApplyCoat();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyCoat()
    {
        if (coatRenderer == null) return;
        coatRenderer.enabled = _bodyVisible;
        CoatWardrobeManager manager = CoatWardrobeManager.instance;
        if (manager != null && _coatController != null) CoatWardrobeManager.Tint(coatRenderer, manager.GetEquipped(_coatController.steamId));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBodyVisibility(bool visible)
    {
        _bodyVisible = visible;
        if (bodyMesh != null) bodyMesh.enabled = visible;
        if (coatRenderer != null) coatRenderer.enabled = visible;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyNameTexture()
    {
        if (coatRenderer == null || _coatController == null) return;
        coatRenderer.name = "Coat (" + _coatController.displayName + ")";
    }
}
