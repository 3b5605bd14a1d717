/*
 * Drives this ship's skybox material from signals: one handler loads a new six-face skybox from
 * disk and blends to it, and others tween the tint, exposure and rotation. Awake replaces the
 * serialized material with a private copy and installs that copy as the scene skybox, so every
 * later call edits the copy. The material has two texture slots, A and B. A load puts the new
 * faces in A, tweens _Blend from 1 to 0, and then writes the new faces into both slots. Face
 * images are read off the main thread and kept in a static cache shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using PrimeTween;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.Visuals
{
    public class SkyboxController : MonoBehaviour
    {
        /// <summary>
        /// Every signal carries an object id, and handlers act only when it equals this ship's Id,
        /// so several controllers can listen to the same signals.
        /// </summary>
        [SerializeField] private AssignedShip assignedShip;
        
        [SerializeField] private Material skyboxMaterial;

        [Serializable]
        public struct SkyboxTextures
        {
            public Texture2D front;
            public Texture2D back;
            public Texture2D left;
            public Texture2D right;
            public Texture2D up;
            public Texture2D down;
        }

        /// <summary>
        /// Written into both slots at Start. `_currentTextures` is only set once a load has
        /// finished.
        /// </summary>
        [SerializeField] private SkyboxTextures initialTextures;
        private SkyboxTextures _currentTextures;
        private SkyboxTextures _nextTextures;

        /// <summary>
        /// Static, so all controllers share one cache. Thirty entries hold five full six-face
        /// skyboxes.
        /// </summary>
        private static readonly TextureCache TextureCache = new TextureCache(30);

        /// <summary>
        /// Compared with `OrdinalIgnoreCase`, so ".PNG" is accepted as well as ".png".
        /// </summary>
        private static readonly List<string> SupportedExtensions = new() { ".png", ".jpg", ".jpeg", ".bmp", ".jfif" };

        /// <summary>
        /// Made relative to the content pack root. Its separators are normalized on every load.
        /// </summary>
        private string _resourcesSubdirectory = "Environments/Skyboxes/";

        /// <summary>
        /// Read whenever a tween starts, so a change only affects tweens started after it.
        /// </summary>
        private float _transitionDuration = 1f;

        /// <summary>
        /// The order here sets the order of the loaded array, which TryLoadTextures maps back to
        /// fields by index 0 to 5.
        /// </summary>
        private static readonly string[] RequiredFaces = { "front", "back", "left", "right", "up", "down" };
        
        private static readonly int FrontTex = Shader.PropertyToID("_FrontTex");
        private static readonly int BackTex = Shader.PropertyToID("_BackTex");
        private static readonly int LeftTex = Shader.PropertyToID("_LeftTex");
        private static readonly int RightTex = Shader.PropertyToID("_RightTex");
        private static readonly int UpTex = Shader.PropertyToID("_UpTex");
        private static readonly int DownTex = Shader.PropertyToID("_DownTex");
        private static readonly int FrontTexB = Shader.PropertyToID("_FrontTexB");
        private static readonly int BackTexB = Shader.PropertyToID("_BackTexB");
        private static readonly int LeftTexB = Shader.PropertyToID("_LeftTexB");
        private static readonly int RightTexB = Shader.PropertyToID("_RightTexB");
        private static readonly int UpTexB = Shader.PropertyToID("_UpTexB");
        private static readonly int DownTexB = Shader.PropertyToID("_DownTexB");
        /// <summary>
        /// Mix factor between slot A (the "...Tex" properties) and slot B (the "...TexB"
        /// properties).
        /// </summary>
        private static readonly int Blend = Shader.PropertyToID("_Blend");
        private static readonly int Tint = Shader.PropertyToID("_Tint");
        private static readonly int Exposure = Shader.PropertyToID("_Exposure");
        private static readonly int Rotation = Shader.PropertyToID("_Rotation");
        
        /// <summary>
        /// Raised with the new faces as soon as slot A holds them, before the blend tween starts.
        /// </summary>
        public Action<SkyboxTextures> OnSkyboxChanged;

        private void Awake()
        {
            // The listeners are added before the material check, so they are registered even when
            // Awake returns early.
            Signals.Get<SkyboxChangedSignal>().AddListener(SetSkybox);
            
            Signals.Get<SkyboxTintColorChangedSignal>().AddListener(SetTint);
            Signals.Get<SkyboxExposureChangedSignal>().AddListener(SetExposure);
            Signals.Get<SkyboxRotationChangedSignal>().AddListener(SetRotation);
            
            Signals.Get<SkyboxTransitionDurationChangedSignal>().AddListener(SetTransitionDuration);
            
            if (!skyboxMaterial)
            {
                Debug.LogError("[SkyboxController] Skybox material is not assigned.");
                return;
            }

            // Copying keeps tints, blends and texture swaps off the shared material asset.
            // RenderSettings then points at the copy.
            skyboxMaterial = new Material(skyboxMaterial);
            RenderSettings.skybox = skyboxMaterial;
        }

        private void Start()
        {
            LoadInitialTextures();
        }


        private void OnDestroy()
        {
            Signals.Get<SkyboxChangedSignal>().RemoveListener(SetSkybox);
            
            Signals.Get<SkyboxTintColorChangedSignal>().RemoveListener(SetTint);
            Signals.Get<SkyboxExposureChangedSignal>().RemoveListener(SetExposure);
            Signals.Get<SkyboxRotationChangedSignal>().RemoveListener(SetRotation);
            
            Signals.Get<SkyboxTransitionDurationChangedSignal>().RemoveListener(SetTransitionDuration);
        }

        private void LoadInitialTextures()
        {
            // Runs in Start, after Awake has made the copy, so both slots get the inspector
            // textures and show the same image whatever `_Blend` is.
            SetSkyboxTexturesA(initialTextures);
            SetSkyboxTexturesB(initialTextures);
        }

        private void SetSkybox(int objectId, string relativePath)
        {
            if (assignedShip.Id != objectId) return;
            // Uses the duration in effect now. A later SetTransitionDuration does not change a
            // running blend.
            LoadNextSkybox(relativePath, _transitionDuration).Forget();
        }

        private void SetTint(int objectId, string tintHexValue)
        {
            if (assignedShip.Id != objectId) return;

            var startingColor = skyboxMaterial.GetColor(Tint);

            Color endingColor;
            // On a parse failure the end colour equals the start colour, so the tween runs but
            // nothing visibly changes.
            if (ColorUtility.TryParseHtmlString(tintHexValue, out var parsedColor))
            {
                endingColor = parsedColor;
            }
            else
            {
                Debug.LogWarning($"[SkyboxController] Failed to parse tint color: {tintHexValue}");
                endingColor = startingColor;
            }
            
            // Starts from the material's current tint, so a new request picks up from wherever an
            // earlier tween left the value.
            Tween.Custom(
                startingColor,
                endingColor,
                _transitionDuration,
                newVal => skyboxMaterial.SetColor(Tint, newVal)
            );
        }

        private void SetExposure(int objectId, float exposure)
        {
            if (assignedShip.Id != objectId) return;

            // Like SetTint, it starts from the live material value and moves to the requested
            // value over `_transitionDuration` seconds.
            var startingExposure = skyboxMaterial.GetFloat(Exposure);
            
            Tween.Custom(
                startingExposure,
                exposure,
                _transitionDuration,
                newVal => skyboxMaterial.SetFloat(Exposure, newVal)
            );
        }
        
        private void SetRotation(int objectId, float rotation)
        {
            if (assignedShip.Id != objectId) return;
            var startingRotation = skyboxMaterial.GetFloat(Rotation);

            Tween.Custom(
                startingRotation,
                rotation,
                _transitionDuration,
                newVal => skyboxMaterial.SetFloat(Rotation, newVal)
            );
        }

        private void SetTransitionDuration(int objectId, float duration)
        {
            if (assignedShip.Id != objectId) return;
            // Also used by SetTint, SetExposure and SetRotation, not only by skybox loads.
            _transitionDuration = duration;
        }



        /// <summary>
        /// Loads the next skybox from the specified relative path and smoothly
        /// transitions to it using _Blend.
        /// </summary>
        /// <param name="relativePath">
        /// A path relative to the content pack that contains the six faces of the skybox.
        /// </param>
        /// <param name="transitionDuration">
        /// Duration in seconds over which the blend goes from 1 to 0.
        /// </param>
        private async UniTaskVoid LoadNextSkybox(string relativePath, float transitionDuration = 1.0f)
        {
            if (string.IsNullOrEmpty(relativePath))
            {
                return;
            }

            // Loading happens before any material change, so a failed load leaves the current
            // skybox as it is.
            var (didLoad, textures) = await TryLoadTextures(relativePath);

            if (!didLoad)
            {
                Debug.LogError($"[SkyboxController] Failed to load Skybox: {relativePath}");
                return;
            }
        
            _nextTextures = textures;

            // Only slot A changes here. Slot B still holds the previous faces while `_Blend` moves
            // from 1 down to 0.
            SetSkyboxTexturesA(_nextTextures);

            var blend = 1.0f;
            skyboxMaterial.SetFloat(Blend, blend);
            
            OnSkyboxChanged?.Invoke(_nextTextures);
            
            // Awaiting the tween keeps this method alive until the blend has finished and the
            // OnComplete step below has run.
            await Tween.Custom(1f, 0f, transitionDuration, newVal =>
                {
                    blend = newVal;
                    skyboxMaterial.SetFloat(Blend, blend);
                })
                .OnComplete(() =>
                {
                    // Once the blend is done both slots get the new faces and `_Blend` is pinned
                    // at 0, so the next load starts from a matching A/B pair.
                    _currentTextures = _nextTextures;
                    SetSkyboxTexturesA(_currentTextures);
                    SetSkyboxTexturesB(_currentTextures);

                    skyboxMaterial.SetFloat(Blend, 0);
                    
                    RenderSettings.skybox = skyboxMaterial;
                    // Re-bakes the environment lighting from the skybox that is now installed.
                    DynamicGI.UpdateEnvironment();
                });
        }
        
        private void SetSkyboxTexturesA(SkyboxTextures textures)
        {
            skyboxMaterial.SetTexture(FrontTex, textures.front);
            skyboxMaterial.SetTexture(BackTex, textures.back);
            skyboxMaterial.SetTexture(LeftTex, textures.left);
            skyboxMaterial.SetTexture(RightTex, textures.right);
            skyboxMaterial.SetTexture(UpTex, textures.up);
            skyboxMaterial.SetTexture(DownTex, textures.down);
        }
        
        private void SetSkyboxTexturesB(SkyboxTextures textures)
        {
            skyboxMaterial.SetTexture(FrontTexB, textures.front);
            skyboxMaterial.SetTexture(BackTexB, textures.back);
            skyboxMaterial.SetTexture(LeftTexB, textures.left);
            skyboxMaterial.SetTexture(RightTexB, textures.right);
            skyboxMaterial.SetTexture(UpTexB, textures.up);
            skyboxMaterial.SetTexture(DownTexB, textures.down);
        }
        
        private async UniTask<(bool didLoad, SkyboxTextures textures)> TryLoadTextures(
            string relativePath
        )
        {
            // A path that is null or empty counts as a failed load with empty textures.
            if (string.IsNullOrEmpty(relativePath))
            {
                return (false, default(SkyboxTextures));
            }

            SkyboxTextures textures = default;

            // Normalize path separators to system default
            _resourcesSubdirectory = _resourcesSubdirectory.NormalizePathSeparators();
            // Path.Combine is given normalized separators on both parts, so the StartsWith check
            // below compares like with like.
            relativePath = relativePath.NormalizePathSeparators();
            
            var skyboxRoot = Path.GetFullPath(Path.Combine(ConfigManager.ContentPackPath, _resourcesSubdirectory));
            var actualPath = Path.GetFullPath(Path.Combine(skyboxRoot, relativePath));
            
            // Both paths are made absolute, so ".." segments are resolved before the check. The
            // folder must lie inside the skybox root, plus one separator. For example "../Other"
            // resolves to a sibling of the root and is rejected. The check ignores case.
            if (!actualPath.StartsWith(skyboxRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(actualPath))
            {
                Debug.LogError($"[SkyboxController] Directory does not exist: {actualPath}");
                return (false, textures);
            }

            // Only the top level of the folder is listed. Subfolders and files with other
            // extensions are ignored.
            var allFiles = Directory.GetFiles(actualPath)
                .Where(f => SupportedExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                .ToList();

            var faceFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // A face matches the first file whose lowercased name contains the face word. For
            // example "Sky_Front_01.jpg" matches "front". One file can match several faces if its
            // name holds several face words.
            foreach (var face in RequiredFaces)
            {
                var match = allFiles.FirstOrDefault(f =>
                    Path.GetFileNameWithoutExtension(f)
                        .ToLowerInvariant()
                        .Contains(face));

                if (match != null) faceFiles[face] = match;
            }
            
            // All six faces must be found, or the load fails before any file is read.
            if (faceFiles.Count != RequiredFaces.Length)
            {
                Debug.LogError($"[SkyboxController] Not all skybox faces found in {actualPath}. Found: {string.Join(", ", faceFiles.Keys)}");
                return (false, textures);
            }

            // The six reads run at the same time. WhenAll returns results in RequiredFaces order,
            // which is why the fixed indices below are front, back, left, right, up and down.
            var textureTasks = RequiredFaces
                .Select(face => LoadImageAsync(faceFiles[face]))
                .ToArray();

            var loaded = await UniTask.WhenAll(textureTasks);
            
            textures.front = loaded[0];
            textures.back = loaded[1];
            textures.left = loaded[2];
            textures.right = loaded[3];
            textures.up = loaded[4];
            textures.down = loaded[5];
            
            // A null entry means that image's bytes could not be decoded. The whole set is then
            // reported as not loaded.
            if (loaded.Any(t => t == null)) {
                Debug.LogError("[SkyboxController] One or more skybox textures failed to load.");
                return (false, textures);
            }
            
            return (true, textures);
        }

        private static async UniTask<Texture2D> LoadImageAsync(string path)
        {
            // A hit returns the same Texture2D object that earlier callers got. A hit also moves
            // the entry to most recently used.
            if (TextureCache.TryGet(path, out var cachedTexture)) {
                return cachedTexture;
            }
            
            // Only the file read runs on the thread pool. Texture creation and decoding need
            // Unity's main thread, hence the switch back.
            var bytes = await UniTask.RunOnThreadPool(() => File.ReadAllBytes(path));

            await UniTask.SwitchToMainThread();

            // The 2×2 size is only a placeholder. LoadImage resizes the texture to the decoded
            // image. Clamp is set before loading.
            var texture = new Texture2D(2, 2)
            {
                wrapMode = TextureWrapMode.Clamp,
            };

            if (!texture.LoadImage(bytes)) {
                // Textures that fail to decode are not cached, so the next request for that path
                // reads the file again.
                return null;
            }

            TextureCache.Add(path, texture);
            return texture;
        }
    }

    /// <summary>
    /// Least-recently-used cache of textures keyed by path. The dictionary gives lookup by path,
    /// and the linked list keeps use order, with the newest at the head and the eviction candidate
    /// at the tail.
    /// </summary>
    public class TextureCache
    {
        private class CacheItem
        {
            public string Path;
            public Texture2D Texture;
        }

        private readonly int _maxSize;
        private readonly Dictionary<string, LinkedListNode<CacheItem>> _cacheMap = new();
        private readonly LinkedList<CacheItem> _lruList = new();

        public TextureCache(int maxSize)
        {
            _maxSize = maxSize;
        }

        public bool TryGet(string path, out Texture2D texture)
        {
            if (_cacheMap.TryGetValue(path, out var node))
            {
                _lruList.Remove(node);
                _lruList.AddFirst(node);
                texture = node.Value.Texture;
                return true;
            }

            texture = null;
            return false;
        }

        public void Add(string path, Texture2D texture)
        {
            // Adding a path that is already cached does nothing: the stored texture is kept and
            // its position is not refreshed.
            if (_cacheMap.ContainsKey(path)) return;

            // When full, the tail entry is dropped before the insert. For example, with max 30 and
            // 30 entries, the 31st add evicts the least recently used one, so the count stays at
            // 30.
            if (_cacheMap.Count >= _maxSize)
            {
                var last = _lruList.Last;
                _lruList.RemoveLast();
                _cacheMap.Remove(last.Value.Path);
                // Eviction destroys the Unity texture object itself, not just the cache entry.
                UnityEngine.Object.Destroy(last.Value.Texture);
            }

            var newNode = new LinkedListNode<CacheItem>(new CacheItem { Path = path, Texture = texture });
            _lruList.AddFirst(newNode);
            _cacheMap[path] = newNode;
        }
    }
}
