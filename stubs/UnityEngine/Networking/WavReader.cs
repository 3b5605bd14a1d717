// Stand-in for the WAV decoding of UnityEngine.Networking.DownloadHandlerAudioClip (Unity web module): reads RIFF/WAVE PCM
// (8/16/24/32-bit integer, 32-bit float) into an AudioClip.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    internal static class WavReader
    {
        internal static bool TryRead(byte[] d, string name, out AudioClip clip)
        {
            clip = null;
            if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE")
            {
                return false;
            }
            int format = 0, channels = 0, rate = 0, bits = 0, pos = 12;
            while (pos + 8 <= d.Length)
            {
                string id = Encoding.ASCII.GetString(d, pos, 4);
                int size = BitConverter.ToInt32(d, pos + 4);
                int body = pos + 8;
                if (size < 0)
                {
                    return false;
                }
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(d, body);
                    channels = BitConverter.ToUInt16(d, body + 2);
                    rate = BitConverter.ToInt32(d, body + 4);
                    bits = BitConverter.ToUInt16(d, body + 14);
                    if (format == 0xFFFE && size >= 26)
                    {
                        format = BitConverter.ToUInt16(d, body + 24); // WAVE_FORMAT_EXTENSIBLE: sub-format
                    }
                }
                else if (id == "data")
                {
                    if (channels <= 0 || rate <= 0 || bits <= 0 || (format != 1 && format != 3))
                    {
                        return false;
                    }
                    int bytesPer = bits / 8;
                    int length = Math.Min(size, d.Length - body);
                    int frames = length / (bytesPer * channels);
                    float[] samples = new float[frames * channels];
                    for (int i = 0; i < samples.Length; i++)
                    {
                        samples[i] = Sample(d, body + i * bytesPer, bits, format == 3);
                    }
                    clip = AudioClip.Create(name, frames, channels, rate, false);
                    clip.SetData(samples, 0);
                    return true;
                }
                pos = body + size + (size & 1);
            }
            return false;
        }

        private static float Sample(byte[] d, int at, int bits, bool isFloat)
        {
            if (isFloat)
            {
                return bits == 64 ? (float)BitConverter.ToDouble(d, at) : BitConverter.ToSingle(d, at);
            }
            return bits switch
            {
                8 => (d[at] - 128) / 128f,
                16 => BitConverter.ToInt16(d, at) / 32768f,
                24 => ((d[at] | (d[at + 1] << 8) | ((sbyte)d[at + 2] << 16))) / 8388608f,
                32 => BitConverter.ToInt32(d, at) / 2147483648f,
                _ => 0f
            };
        }
    }
}
