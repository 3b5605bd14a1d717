/*
 * One entry of the video config: its id, its label, its path under the Videos folder, and its
 * playback, display and chroma-key settings.
 */
using System;

namespace VALVATOR.Visuals.Video
{
    [Serializable]
    public class Video
    {
        public string id;
        public string label;
        public string path;
        public VideoPlaybackMode playback;
        public VideoDisplayMode display;
        public AspectRatio aspectRatio;
        public string chromaKeyColor;
        public float chromaKeyHueRange;
        public float chromaKeyFuzziness;
    }
}
