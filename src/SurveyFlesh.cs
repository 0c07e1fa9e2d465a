/*
 * Adds a hidden overlay of generated flesh texture that fills a survey screen and animates it
 * while active. Attach creates a stretched RawImage child that ignores raycasts, so it never
 * blocks clicks, and leaves it inactive until something enables it. OnEnable moves it to the last
 * sibling so it draws above the screen's other children. Update pulses its tint and crop, and
 * OnDestroy frees the texture it created.
 */
using UnityEngine;
using UnityEngine.UI;

namespace EndlessContainment
{
    internal sealed class SurveyFlesh : MonoBehaviour
    {
        private RawImage image;
        private Texture2D texture;
        private RectTransform rect;

        internal static void Attach(RectTransform screen)
        {
            var overlay = new GameObject("Survey flesh",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            var flesh = overlay.AddComponent<SurveyFlesh>();
            flesh.rect = (RectTransform)overlay.transform;
            flesh.rect.SetParent(screen, false);
            flesh.rect.anchorMin = Vector2.zero;
            flesh.rect.anchorMax = Vector2.one;
            flesh.rect.offsetMin = flesh.rect.offsetMax = Vector2.zero;
            flesh.image = overlay.GetComponent<RawImage>();
            flesh.image.raycastTarget = false;
            flesh.texture = MakeTexture();
            flesh.image.texture = flesh.texture;
            overlay.SetActive(false);
        }

        /// <summary>
        /// A low-frequency Perlin field bends sine streaks that shade from outline to dark. Where
        /// that field exceeds about 0.16, plus some fine noise, the pixels lighten.
        /// </summary>
        private static Texture2D MakeTexture()
        {
            var result = new Texture2D(128, 88, TextureFormat.RGBA32, false)
            {
                name = "Pulsing survey tissue",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave
            };
            var pixels = new Color32[128 * 88];
            var dark = new Color(0.57f, 0.34f, 0.30f);
            var outline = new Color(0.19f, 0.053f, 0.067f);
            var light = new Color(0.74f, 0.45f, 0.37f);
            for (var y = 0; y < 88; y++)
            for (var x = 0; x < 128; x++)
            {
                var u = x / 128f;
                var v = y / 88f;
                var f = Mathf.PerlinNoise(u * 5f + 2.5f, v * 3.2f + 1.7f);
                var noise = Mathf.PerlinNoise(u * 65f, v * 60f);
                var streak = Mathf.Abs(Mathf.Sin(v * 16f + u * 9f + f * 6f));
                var color = Color.Lerp(outline, dark, Mathf.SmoothStep(0f, 1f, streak));
                color = Color.Lerp(color, light, Mathf.Clamp01((f - 0.16f) * 0.85f + noise * 0.13f));
                pixels[y * 128 + x] = color;
            }

            result.SetPixels32(pixels);
            // Passing true drops the CPU-side pixel copy, since the texture is never edited again.
            result.Apply(false, true);
            return result;
        }

        private void OnEnable()
        {
            if (rect != null)
            {
                rect.SetAsLastSibling();
            }
        }

        private void Update()
        {
            // Swings between 0 and 1 about 0.6 times a second, shifting the tint from deep red
            // toward the texture's own colours.
            var pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 3.8f);
            image.color = new Color(1f, 0.66f + pulse * 0.30f, 0.63f + pulse * 0.24f);
            // The crop varies from 0.02 to 0.032 per edge, so the tissue appears to swell and
            // shrink.
            var inset = 0.02f + 0.012f * pulse;
            image.uvRect = new Rect(inset, inset, 1f - 2f * inset, 1f - 2f * inset);
        }

        private void OnDestroy()
        {
            if (texture != null)
            {
                Destroy(texture);
            }
        }
    }
}
