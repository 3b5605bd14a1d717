/*
 * Serializable web view settings: a URL and help text, which Validate turns from null into empty
 * strings.
 */
using System;

namespace VALVATOR.Config.CrewStations
{
    [Serializable]
    public class WebViewModuleSettings
    {
        public string url = "";
        public string helpText = "";

        public void Validate()
        {
            url ??= string.Empty;
            helpText ??= string.Empty;
        }
    }
}
