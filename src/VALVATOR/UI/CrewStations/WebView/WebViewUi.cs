/*
 * Shows a configured web page inside a crew-station canvas, with a loading indicator while it
 * loads and a failure indicator if it cannot. Init stores the settings, writes the upper-cased
 * help text and starts an async wait for the prefab's web view to exist. Once it exists,
 * load-progress events decide what is shown. Awake hides the page panel before Init runs.
 */
using System;
using Cysharp.Threading.Tasks;
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes;
using TMPro;
using UnityEngine;
using Vuplex.WebView;

namespace VALVATOR.UI.CrewStations.WebView
{
    public class WebViewUi : MonoBehaviour, IWebViewModuleSettingsConsumer
    {
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private CanvasWebViewPrefab canvasWebViewPrefab;

        [SerializeField] private Template.Scripts.UI.ShowAndHideEffect showAndHideEffect;
        [SerializeField] private GameObject loadingIndicator;
        [SerializeField] private Template.Scripts.UI.ShowAndHideEffect failedIndicator;
        [SerializeField] private TextMeshProUGUI helpText;
        
        private WebViewModuleSettings _settings = new();
        private CanvasWebViewPrefab _canvasWebViewPrefab;

        private void Awake()
        {
            showAndHideEffect.Hide(true);
            loadingIndicator.SetActive(true);
        }

        private void OnDestroy()
        {
            // Removing a handler that was never added is harmless, so this only needs to guard
            // against a missing prefab or web view.
            if(canvasWebViewPrefab != null && canvasWebViewPrefab.WebView != null)
                canvasWebViewPrefab.WebView.LoadProgressChanged -= OnLoadProgressChanged;
        }

        public void Init(WebViewModuleSettings settings)
        {
            // A null argument falls back to default settings, so Validate and the help text always
            // have an object.
            _settings = settings ?? new WebViewModuleSettings();
            _settings.Validate();
            helpText.SetText(_settings.helpText.ToUpperInvariant());
            LoadWebViewAsync().Forget();
        }

        private async UniTaskVoid LoadWebViewAsync()
        {
            loadingIndicator.SetActive(true);
            showAndHideEffect.Hide(true);
            canvasWebViewPrefab.InitialUrl = _settings.url;

            var initialized = false;
            
            // Poll for the WebView to become available
            for (var i = 0; i < 100; i++)
            {
                // WebView stays null until the prefab has created it. With up to 100 checks and a
                // 0.1 s delay after each, the wait lasts about 10 seconds before OnFailed runs.
                if (canvasWebViewPrefab.WebView != null)
                {
                    initialized = true;
                    break;
                }
                
                await UniTask.Delay(TimeSpan.FromSeconds(0.1f));
            }

            if (initialized)
            {
                canvasWebViewPrefab.WebView.LoadProgressChanged += OnLoadProgressChanged;
            }
            else
            {
                OnFailed();
            }
        }

        private void OnLoadProgressChanged(object sender, ProgressChangedEventArgs args)
        {
            // Finished reveals the page, Failed shows the failure state and Started only logs.
            // Updated is ignored, and any other value throws.
            switch (args.Type)
            {
                case ProgressChangeType.Finished:
                    loadingIndicator.SetActive(false);
                    showAndHideEffect.Show(false);
                    Debug.Log($"[WebViewUi] Finished loading: {_settings.url}");
                    break;
                
                case ProgressChangeType.Failed:
                    OnFailed();
                    break;

                case ProgressChangeType.Started:
                    Debug.Log($"[WebViewUi] Started loading: {_settings.url}");
                    break;

                default: throw new ArgumentOutOfRangeException();

                case ProgressChangeType.Updated:
                    // Ignore
                    break;
            }
        }

        /// <summary>
        /// Reached from both the polling timeout and a Failed progress event.
        /// </summary>
        private void OnFailed()
        {
            loadingIndicator.SetActive(false);
            showAndHideEffect.Hide(false);
            failedIndicator.Show(false);
            Debug.LogError($"[WebViewUi] Failed loading: {_settings.url}");
        }
    }
}
