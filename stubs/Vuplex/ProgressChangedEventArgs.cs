// Stand-in for Vuplex.WebView.ProgressChangeType / ProgressChangedEventArgs (Vuplex 3D WebView): page-load progress reports.
using System;

namespace Vuplex.WebView
{
    public enum ProgressChangeType
    {
        Started,
        Updated,
        Finished,
        Failed
    }

    public partial class ProgressChangedEventArgs : EventArgs
    {
        public ProgressChangedEventArgs(ProgressChangeType type, float progress)
        {
            Type = type;
            Progress = progress;
        }

        public ProgressChangeType Type { get; }
        public float Progress { get; }
    }
}
