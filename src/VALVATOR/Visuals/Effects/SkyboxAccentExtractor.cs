/*
 * Derives up to two accent colors from the six skybox faces each time the SkyboxController reports
 * a change, publishes them through OnAccentColorsChanged and applies them as the start color of
 * the target particle systems. The faces are shrunk on the GPU and read back on the main thread,
 * the pixel ranking runs on the thread pool, and the results are stored and pushed out only after
 * switching back to the main thread.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using ZLinq;
using Random = UnityEngine.Random;

namespace VALVATOR.Visuals.Effects
{
    public class SkyboxAccentExtractor : MonoBehaviour
    {
        public event Action<Color[]> OnAccentColorsChanged;

        [Header("References")] [SerializeField]
        private SkyboxController skyboxController;

        [SerializeField] private ParticleSystem[] targetParticleSystems;

        [SerializeField] private int downscaleSize = 16;

        [SerializeField, Range(0f, 1f)] private float minBrightness = 0.4f;
        [SerializeField, Range(0f, 1f)] private float maxBrightness = 0.98f;
        [SerializeField, Range(0f, 1f)] private float minSaturation = 0.25f;

        [Header("Output")] [SerializeField] private Color[] accentColors = new Color[2];

        private void Awake()
        {
            skyboxController.OnSkyboxChanged += GenerateAccentColorsAsync;
        }

        private void OnDestroy()
        {
            skyboxController.OnSkyboxChanged -= GenerateAccentColorsAsync;
        }

        public Color[] AccentColors => accentColors;

        private void GenerateAccentColorsAsync(SkyboxController.SkyboxTextures textures)
        {
            GenerateAccentsAsync(textures).Forget();
        }

        /// <summary>
        /// Until the ranking finishes, AccentColors returns a fresh two-entry array of default
        /// colors rather than the previous result.
        /// </summary>
        private async UniTaskVoid GenerateAccentsAsync(SkyboxController.SkyboxTextures textures)
        {
            // Downscale all textures to speed up processing
            accentColors = new Color[2];
            var downscaled = new[]
            {
                DownscaleTexture(textures.front, downscaleSize, downscaleSize),
                DownscaleTexture(textures.back, downscaleSize, downscaleSize),
                DownscaleTexture(textures.left, downscaleSize, downscaleSize),
                DownscaleTexture(textures.right, downscaleSize, downscaleSize),
                DownscaleTexture(textures.up, downscaleSize, downscaleSize),
                DownscaleTexture(textures.down, downscaleSize, downscaleSize)
            };

            // With the default downscaleSize of 16 this gathers 6 × 16 × 16 = 1536 pixels.
            var allPixels = new List<Color>();
            foreach (var tex in downscaled)
                allPixels.AddRange(tex.GetPixels());

            var accents = await UniTask.RunOnThreadPool(() => GetAccentColors(allPixels));

            await UniTask.SwitchToMainThread();
            accentColors = accents;
            OnAccentColorsChanged?.Invoke(accentColors);
            InjectAccentColors();
        }

        private static Texture2D DownscaleTexture(Texture2D source, int width, int height)
        {
            // Blit scales the whole source into the small temporary target; making it active lets
            // ReadPixels copy it back into a readable RGB24 texture without mipmaps.
            var rt = RenderTexture.GetTemporary(width, height);
            Graphics.Blit(source, rt);
            RenderTexture.active = rt;

            var resized = new Texture2D(width, height, TextureFormat.RGB24, false);
            resized.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            resized.Apply();

            RenderTexture.active = null;
            RenderTexture.ReleaseTemporary(rt);

            return resized;
        }

        private Color[] GetAccentColors(List<Color> pixels)
        {
            // Keeps pixels whose brightness lies strictly between the two limits and whose
            // saturation exceeds minSaturation, most vivid first by saturation times brightness: s
            // 0.8, v 0.9 scores 0.72 and ranks above s 0.9, v 0.6 at 0.54.
            var candidates = pixels
                .AsValueEnumerable()
                .Select(c =>
                {
                    Color.RGBToHSV(c, out var h, out var s, out var v);
                    return new { color = c, hue = h, saturation = s, brightness = v };
                })
                .Where(x =>
                    x.brightness > minBrightness &&
                    x.brightness < maxBrightness &&
                    x.saturation > minSaturation
                )
                .OrderByDescending(x => x.saturation * x.brightness)
                .ToList();

            // No pixel passed the filters: falls back to the two highest-scoring pixels regardless
            // of limits, or fewer if fewer pixels exist.
            if (candidates.Count == 0)
                return pixels
                    .AsValueEnumerable()
                    .OrderByDescending(c =>
                    {
                        Color.RGBToHSV(c, out _, out var s, out var v);
                        return s * v;
                    })
                    .Take(2)
                    .ToArray();

            // The second accent is the remaining candidate whose hue lies farthest round the color
            // wheel from the first.
            var first = candidates[0];

            // Find next color with different hue
            var second = candidates
                .AsValueEnumerable()
                .Skip(1)
                .OrderByDescending(x => HueDistance(x.hue, first.hue))
                .FirstOrDefault();

            // Only one candidate passed the filters, so a single color is returned.
            if (second == null)
                return new[] { first.color };
            return new[] { first.color, second.color };
        }

        private static float HueDistance(float h1, float h2)
        {
            // Hue wraps at 1, so the distance is taken the short way round: hues 0.9 and 0.1 give
            // diff 0.8 and a distance of 0.2.
            var diff = Mathf.Abs(h1 - h2);
            return Mathf.Min(diff, 1f - diff);
        }

        private void InjectAccentColors()
        {
            if (accentColors.Length == 0)
                return;
            // With one color both ends of the gradient are the same, so every particle starts with
            // that color.
            var secondColor = accentColors.Length > 1 ? accentColors[1] : accentColors[0];
            foreach (var ps in targetParticleSystems)
            {
                var main = ps.main;
                // A two-color MinMaxGradient gives each particle a random start color between the
                // two.
                main.startColor = new ParticleSystem.MinMaxGradient(accentColors[0], secondColor);
            }
        }
    }
}
