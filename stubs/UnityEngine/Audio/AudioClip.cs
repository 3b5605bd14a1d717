// Stand-in for UnityEngine.AudioClip (Unity audio): sample data in memory (no output).
using System;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public sealed partial class AudioClip : Object
    {
        [SerializeField] private float[] _data = new float[0];

        [field: SerializeField] public int samples { get; private set; }
        [field: SerializeField] public int channels { get; private set; }
        [field: SerializeField] public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // A zero length passes here and gives an empty clip; Unity rejects it.
            if (channels <= 0 || frequency <= 0 || lengthSamples < 0)
            {
                throw new ArgumentException("AudioClip.Create: channels and frequency must be positive.");
            }
            // stream is ignored: samples always sit in _data, where Unity streams such clips
            // through a callback.
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels]
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || channels == 0 || _data.Length == 0)
            {
                return false;
            }
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++)
            {
                _data[(start + i) % _data.Length] = data[i];
            }
            return true;
        }

        // A clip read from a file whose format is not decoded here: it has its name and no samples.
        internal static AudioClip Empty(string name) => new AudioClip { name = name };
    }
}
