// Stand-in for UnityEngine.Video.VideoPlayer (Unity video): no picture; prepares from a real file (MP4/MOV size and length read), plays on the frame clock and raises its events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }

    public partial class VideoClip : Object
    {
        [field: SerializeField] public double length { get; }
        [field: SerializeField] public uint width { get; }
        [field: SerializeField] public uint height { get; }
        [field: SerializeField] public double frameRate { get; } = 30.0;
    }

    public sealed partial class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        private static readonly List<VideoPlayer> Active = new List<VideoPlayer>();
        [SerializeField] private string _url = string.Empty;
        [SerializeField] private VideoClip _clip;
        private bool _preparing;
        private bool _playWhenPrepared;
        private int _preparedFrame = -1;
        private double _length;
        private double _frameRate = 30.0;
        private RenderTexture _texture;

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event EventHandler started;
        public event ErrorEventHandler errorReceived;

        [field: SerializeField] public VideoSource source { get; set; } = VideoSource.VideoClip;
        [field: SerializeField] public bool isLooping { get; set; }
        /// <summary>
        /// Fixed at 1 with no setter, unlike Unity's VideoPlayer, where playbackSpeed can be set;
        /// Tick advances time by deltaTime times this value.
        /// </summary>
        [field: SerializeField] public float playbackSpeed { get; } = 1f;
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        /// <summary>
        /// Setting time here only stores the number, whereas Unity's VideoPlayer seeks the video to
        /// it.
        /// </summary>
        public double time { get; set; }
        /// <summary>
        /// Get-only here, so renderMode and targetTexture keep their serialized values
        /// (MaterialOverride and none by default) and texture gives the internal texture; Unity
        /// lets both be set from code.
        /// </summary>
        [field: SerializeField] public VideoRenderMode renderMode { get; } = VideoRenderMode.MaterialOverride;
        [field: SerializeField] public RenderTexture targetTexture { get; }
        public Texture texture => targetTexture != null && renderMode == VideoRenderMode.RenderTexture ? targetTexture : _texture;

        public string url
        {
            get => _url;
            set
            {
                _url = value ?? string.Empty;
                source = VideoSource.Url;
                Unprepare();
            }
        }

        public VideoClip clip
        {
            get => _clip;
            set
            {
                _clip = value;
                source = VideoSource.VideoClip;
                Unprepare();
            }
        }

        // Prepare finishes on the next frame (before Update): prepareCompleted, or errorReceived when the file cannot be read.
        public void Prepare()
        {
            if (isPrepared || _preparing)
            {
                return;
            }
            _preparing = true;
            Track(true);
        }

        public void Play()
        {
            if (!isPrepared)
            {
                _playWhenPrepared = true;
                Prepare();
                return;
            }
            bool wasPlaying = isPlaying;
            isPlaying = true;
            isPaused = false;
            Track(true);
            if (!wasPlaying)
            {
                started?.Invoke(this);
            }
        }

        public void Stop()
        {
            isPlaying = false;
            isPaused = false;
            time = 0;
            Unprepare();
        }

        private void Unprepare()
        {
            isPrepared = false;
            _preparing = false;
            _playWhenPrepared = false;
            _texture = null;
            _length = 0;
            if (!isPlaying)
            {
                Track(false);
            }
        }

        private void Track(bool on)
        {
            lock (Active)
            {
                Active.Remove(this);
                if (on)
                {
                    Active.Add(this);
                }
            }
        }

        [ModuleInitializer]
        internal static void HookIntoLoop()
        {
            EngineLoop.BeforeUpdate += TickAll;
            EngineLoop.AfterReset += () =>
            {
                lock (Active)
                {
                    Active.Clear();
                }
            };
        }

        private static void TickAll()
        {
            VideoPlayer[] players;
            lock (Active)
            {
                Active.RemoveAll(p => p == null);
                players = Active.ToArray();
            }
            foreach (VideoPlayer player in players)
            {
                player.Tick();
            }
        }

        private void Tick()
        {
            if (_preparing)
            {
                FinishPrepare();
                return;
            }
            if (!isPlaying || !isActiveAndEnabled)
            {
                return;
            }
            if (_preparedFrame == Time.frameCount)
            {
                return;
            }
            time += Time.deltaTime * playbackSpeed;
            if (_length > 0 && time >= _length)
            {
                if (isLooping)
                {
                    time %= _length;
                }
                else
                {
                    time = _length;
                    isPlaying = false;
                    Track(false);
                }
                loopPointReached?.Invoke(this);
            }
        }

        private void FinishPrepare()
        {
            _preparing = false;
            string path = null;
            if (source == VideoSource.VideoClip)
            {
                if (_clip == null)
                {
                    Track(false);
                    errorReceived?.Invoke(this, "No video clip set.");
                    return;
                }
                _length = _clip.length;
                _frameRate = _clip.frameRate;
                _texture = new RenderTexture((int)_clip.width, (int)_clip.height, 0);
            }
            else
            {
                path = LocalPath(_url);
                if (path != null && !File.Exists(path))
                {
                    Track(false);
                    errorReceived?.Invoke(this, "Cannot read file: " + _url);
                    return;
                }
                int w = 0, h = 0;
                double seconds = 0;
                if (path != null)
                {
                    Mp4Info.TryRead(path, out seconds, out w, out h);
                }
                _length = seconds;
                _texture = new RenderTexture(w, h, 0);
            }
            isPrepared = true;
            _preparedFrame = Time.frameCount;
            prepareCompleted?.Invoke(this);
            if (_playWhenPrepared)
            {
                _playWhenPrepared = false;
                Play();
            }
            else if (!isPlaying)
            {
                Track(false);
            }
        }

        private static string LocalPath(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return string.Empty;
            }
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                // A URL that is not a file, such as http, gives a null path, so FinishPrepare
                // skips the file check and reading, and prepares with length 0 and a 0 by 0
                // texture. Playback then never reaches loopPointReached, whereas Unity's
                // VideoPlayer would stream such a URL.
                return uri.IsFile ? uri.LocalPath : null;
            }
            return Path.GetFullPath(url);
        }
    }

    // Reads duration (mvhd) and picture size (first tkhd with a size) from an MP4/QuickTime file.
    internal static class Mp4Info
    {
        internal static bool TryRead(string path, out double seconds, out int width, out int height)
        {
            seconds = 0;
            width = 0;
            height = 0;
            try
            {
                using FileStream file = File.OpenRead(path);
                byte[] head = new byte[16];
                long pos = 0;
                // Top-level boxes are skipped by their size; only "moov" is read into memory.
                while (pos + 8 <= file.Length)
                {
                    file.Position = pos;
                    file.ReadExactly(head, 0, 16 <= file.Length - pos ? 16 : 8);
                    long size = ReadU32(head, 0);
                    string type = System.Text.Encoding.ASCII.GetString(head, 4, 4);
                    if (size == 1)
                    {
                        size = (long)ReadU64(head, 8);
                    }
                    else if (size == 0)
                    {
                        size = file.Length - pos;
                    }
                    if (size < 8 || pos + size > file.Length)
                    {
                        break;
                    }
                    if (type == "moov")
                    {
                        byte[] moov = new byte[size];
                        file.Position = pos;
                        file.ReadExactly(moov, 0, (int)size);
                        Walk(moov, 0, moov.Length, ref seconds, ref width, ref height);
                        break;
                    }
                    pos += size;
                }
                return seconds > 0 || width > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Walk(byte[] d, int start, int end, ref double seconds, ref int width, ref int height)
        {
            int pos = start;
            while (pos + 8 <= end)
            {
                long size = ReadU32(d, pos);
                string type = System.Text.Encoding.ASCII.GetString(d, pos + 4, 4);
                int header = 8;
                if (size == 1)
                {
                    size = (long)ReadU64(d, pos + 8);
                    header = 16;
                }
                else if (size == 0)
                {
                    size = end - pos;
                }
                if (size < header || pos + size > end)
                {
                    return;
                }
                int body = pos + header;
                if (type == "moov" || type == "trak")
                {
                    Walk(d, body, (int)(pos + size), ref seconds, ref width, ref height);
                }
                else if (type == "mvhd")
                {
                    bool v1 = d[body] == 1;
                    uint timescale = ReadU32(d, body + (v1 ? 20 : 12));
                    double duration = v1 ? ReadU64(d, body + 24) : ReadU32(d, body + 16);
                    seconds = timescale > 0 ? duration / timescale : 0;
                }
                else if (type == "tkhd" && width == 0)
                {
                    int boxEnd = (int)(pos + size);
                    width = (int)(ReadU32(d, boxEnd - 8) >> 16);
                    height = (int)(ReadU32(d, boxEnd - 4) >> 16);
                }
                pos += (int)size;
            }
        }

        private static uint ReadU32(byte[] d, int i) => (uint)((d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3]);
        private static ulong ReadU64(byte[] d, int i) => ((ulong)ReadU32(d, i) << 32) | ReadU32(d, i + 4);
    }
}
