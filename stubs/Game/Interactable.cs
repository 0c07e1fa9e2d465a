// Stand-in for the game's Interactable (host program, not rebuilt): something a player aims at and
// uses; the prompt names the action.
using UnityEngine;

public class Interactable : MonoBehaviour
{
    public virtual string PromptKey => "";

    public virtual bool CanInteract(PlayerItemHolder holder)
    {
        return isActiveAndEnabled && holder != null;
    }

    public virtual void Interact(PlayerItemHolder holder)
    {
    }
}
