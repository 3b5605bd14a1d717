// Stand-in for Vuplex.WebView.IWebView (Vuplex 3D WebView): the web view a prefab holds (no browser here).
using System;

namespace Vuplex.WebView
{
    public partial interface IWebView
    {
        event EventHandler<ProgressChangedEventArgs> LoadProgressChanged;
        string Url { get; }
        void LoadUrl(string url);
    }
}
