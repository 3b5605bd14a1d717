// Stand-in for Vuplex.WebView.CanvasWebViewPrefab (Vuplex 3D WebView): creates its web view one frame after it starts and
// loads InitialUrl; no page is rendered.
using System;
using UnityEngine;

namespace Vuplex.WebView
{
    public partial class CanvasWebViewPrefab : MonoBehaviour
    {
        private StandInWebView _webView;
        private bool _started;

        public string InitialUrl { get; set; }

        public IWebView WebView => _webView;

        private void Start()
        {
            _started = true;
        }

        private void Update()
        {
            if (!_started)
            {
                return;
            }

            if (_webView == null)
            {
                _webView = new StandInWebView();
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
