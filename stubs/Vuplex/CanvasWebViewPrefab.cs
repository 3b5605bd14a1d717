// Stand-in for Vuplex.WebView.CanvasWebViewPrefab (Vuplex 3D WebView): its web view is ready when the prefab wakes, and from
// its first frame it loads InitialUrl, as a real one loads the page once its browser has started; no page is rendered.
using System;
using UnityEngine;

namespace Vuplex.WebView
{
    public partial class CanvasWebViewPrefab : MonoBehaviour
    {
        private StandInWebView _webView;
        private bool _loaded;

        public string InitialUrl { get; set; }

        public IWebView WebView => _webView;

        private void Awake()
        {
            _webView = new StandInWebView();
        }

        private void Update()
        {
            if (!_loaded)
            {
                _loaded = true;
                if (!string.IsNullOrEmpty(InitialUrl))
                {
                    _webView.LoadUrl(InitialUrl);
                }

                return;
            }

            _webView.Pump();
        }
    }
}
