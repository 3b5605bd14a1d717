// Stand-in for UnityEngine.Networking download/upload handlers (Unity web module): buffer, file and audio clip.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public partial class DownloadHandler : IDisposable
    {
        private readonly MemoryStream _buffer;

        protected DownloadHandler() : this(true)
        {
        }

        internal DownloadHandler(bool keepsData)
        {
            _buffer = keepsData ? new MemoryStream() : null;
        }

        public bool isDone { get; private set; }
        public virtual byte[] data => _buffer == null ? null : Bytes();
        /// <summary>
        /// Always decodes as UTF-8 here. Unity takes the encoding from the charset in the
        /// response's Content-Type and falls back to UTF-8 only when none is given.
        /// </summary>
        public virtual string text => _buffer == null ? null : Encoding.UTF8.GetString(Bytes());

        private byte[] Bytes()
        {
            lock (_buffer)
            {
                return _buffer.ToArray();
            }
        }

        internal virtual void OnBegin(long expectedLength)
        {
        }

        internal virtual void OnReceive(byte[] chunk, int count)
        {
            if (_buffer != null)
            {
                lock (_buffer)
                {
                    _buffer.Write(chunk, 0, count);
                }
            }
        }

        internal virtual void OnComplete()
        {
            isDone = true;
        }

        // aborted: the request was cancelled (Abort or timeout); otherwise it failed.
        internal virtual void OnAbort(bool aborted = true)
        {
            isDone = true;
        }

        public virtual void Dispose()
        {
        }
    }

    public sealed partial class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() : base(true)
        {
        }
    }

    public sealed partial class DownloadHandlerFile : DownloadHandler
    {
        private readonly string _path;
        private readonly bool _append;
        private FileStream _file;

        public DownloadHandlerFile(string path) : this(path, false)
        {
        }

        /// <summary>
        /// The base(false) call keeps no buffer, so data and text give null in this stub. Unity's
        /// DownloadHandlerFile throws NotSupportedException for raw data access instead.
        /// </summary>
        public DownloadHandlerFile(string path, bool append) : base(false)
        {
            _path = path;
            _append = append;
        }

        // When set, a cancelled download leaves no file behind.
        public bool removeFileOnAbort { get; set; }

        internal override void OnBegin(long expectedLength)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            _file = new FileStream(_path, _append ? FileMode.Append : FileMode.Create, FileAccess.Write);
        }

        internal override void OnReceive(byte[] chunk, int count) => _file?.Write(chunk, 0, count);

        internal override void OnComplete()
        {
            if (_file == null)
            {
                OnBegin(0);
            }
            CloseFile();
            base.OnComplete();
        }

        internal override void OnAbort(bool aborted = true)
        {
            CloseFile();
            if (aborted && removeFileOnAbort && File.Exists(_path))
            {
                File.Delete(_path);
            }
            base.OnAbort(aborted);
        }

        private void CloseFile()
        {
            _file?.Dispose();
            _file = null;
        }

        public override void Dispose() => CloseFile();
    }

    public sealed partial class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly string _url;
        private readonly AudioType _type;
        private AudioClip _clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType) : base(true)
        {
            _url = url;
            _type = audioType;
        }

        // WAV data is read into samples; other formats give a clip with the name and no samples.
        public AudioClip audioClip
        {
            get
            {
                if (_clip == null && isDone)
                {
                    string name = ClipName(_url);
                    byte[] bytes = data ?? new byte[0];
                    _clip = WavReader.TryRead(bytes, name, out AudioClip wav) ? wav : AudioClip.Empty(name);
                }
                return _clip;
            }
        }

        public static AudioClip GetContent(UnityWebRequest www) => (www?.downloadHandler as DownloadHandlerAudioClip)?.audioClip;

        private static string ClipName(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return string.Empty;
            }
            string path = Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ? Uri.UnescapeDataString(uri.AbsolutePath) : url;
            return Path.GetFileNameWithoutExtension(path);
        }
    }

    public partial class UploadHandler : IDisposable
    {
        public virtual byte[] data { get; protected set; }
        public string contentType { get; set; }

        public virtual void Dispose()
        {
        }
    }

    public sealed partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }
}
