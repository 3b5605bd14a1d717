// Stand-in for the web view behind Vuplex's IWebView (Vuplex 3D WebView): a page "loads" when it can be read: a local file,
// or an http(s) URL on this machine (fetched for real); any other host fails, as this build has no outside network.
// Progress events are raised on the main thread, from the prefab's Update.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Vuplex.WebView
{
    internal sealed partial class StandInWebView : IWebView
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private Task<bool> _load;
        private bool _startedRaised;

        public event EventHandler<ProgressChangedEventArgs> LoadProgressChanged;

        public string Url { get; private set; }

        public void LoadUrl(string url)
        {
            Url = url;
            _startedRaised = false;
            _load = Task.Run(() => CanLoad(url));
        }

        internal void Pump()
        {
            if (_load == null)
            {
                return;
            }

            if (!_startedRaised)
            {
                _startedRaised = true;
                LoadProgressChanged?.Invoke(this, new ProgressChangedEventArgs(ProgressChangeType.Started, 0f));
                return;
            }

            if (!_load.IsCompleted)
            {
                return;
            }

            bool ok = _load.Status == TaskStatus.RanToCompletion && _load.Result;
            _load = null;
            LoadProgressChanged?.Invoke(this, new ProgressChangedEventArgs(ok ? ProgressChangeType.Finished : ProgressChangeType.Failed, ok ? 1f : 0f));
        }

        private static async Task<bool> CanLoad(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                return false;
            }

            if (uri.IsFile)
            {
                return File.Exists(uri.LocalPath);
            }

            if ((uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || !uri.IsLoopback)
            {
                return false;
            }

            try
            {
                using HttpResponseMessage response = await Client.GetAsync(uri);
                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
