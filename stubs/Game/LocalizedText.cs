// Stand-in for the game's LocalizedText (host program, not rebuilt): a UI label that shows the string
// stored under its id; the stand-in has one language, so the text is the id unless set.
using TMPro;
using UnityEngine;

public class LocalizedText : MonoBehaviour
{
    [SerializeField] string id = "";
    [SerializeField] string text;

    public string Id => id;

    void OnEnable() => Apply();

    void Apply()
    {
        if (TryGetComponent(out TMP_Text label)) label.text = string.IsNullOrEmpty(text) ? id : text;
    }
}
