// Stand-in for UnityEngine.AudioSource / AudioListener (Unity audio): no sound; play state follows the frame clock and the clip's length.
namespace UnityEngine
{
    public partial class AudioSource : Behaviour
    {
        private bool _playing;
        private bool _paused;
        private double _startTime;
        private double _pausedAt;
        private double _oneShotEnd = double.NegativeInfinity;
        [SerializeField] private AudioClip _clip;

        [field: SerializeField] public float volume { get; set; } = 1f;
        [field: SerializeField] public float pitch { get; set; } = 1f;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public bool mute { get; set; }
        [field: SerializeField] public bool playOnAwake { get; set; } = true;
        [field: SerializeField] public float spatialBlend { get; set; }
        [field: SerializeField] public int priority { get; set; } = 128;
        [field: SerializeField] public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public AudioClip clip
        {
            get => _clip;
            set
            {
                if (!ReferenceEquals(_clip, value))
                {
                    _playing = false;
                    _paused = false;
                }
                _clip = value;
            }
        }

        private static double Now => Time.timeAsDouble;

        private double Elapsed => ((_paused ? _pausedAt : Now) - _startTime) * System.Math.Abs(pitch);

        public bool isPlaying
        {
            get
            {
                if (Now < _oneShotEnd)
                {
                    return true;
                }
                if (!_playing || _paused || _clip == null)
                {
                    return false;
                }
                if (loop || Elapsed < 0)
                {
                    return true;
                }
                if (Elapsed < _clip.length)
                {
                    return true;
                }
                _playing = false;
                return false;
            }
        }

        // Playback position in seconds.
        public float time
        {
            get
            {
                if (!_playing || _clip == null || _clip.length <= 0f || Elapsed < 0)
                {
                    return 0f;
                }
                double t = Elapsed;
                return (float)(loop ? t % _clip.length : System.Math.Min(t, _clip.length));
            }
            set
            {
                double speed = System.Math.Max(System.Math.Abs(pitch), 1e-6);
                _startTime = (_paused ? _pausedAt : Now) - value / speed;
            }
        }

        public int timeSamples
        {
            get => _clip != null ? (int)(time * _clip.frequency) : 0;
            set => time = _clip != null && _clip.frequency > 0 ? (float)value / _clip.frequency : 0f;
        }

        public void Play()
        {
            if (_clip == null)
            {
                return;
            }
            _playing = true;
            _paused = false;
            _startTime = Now;
        }

        public void PlayDelayed(float delay)
        {
            Play();
            _startTime = Now + delay;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                return;
            }
            double end = Now + clip.length / System.Math.Max(System.Math.Abs(pitch), 1e-6);
            if (end > _oneShotEnd)
            {
                _oneShotEnd = end;
            }
        }

        public void Stop()
        {
            _playing = false;
            _paused = false;
            _oneShotEnd = double.NegativeInfinity;
        }

        public void Pause()
        {
            if (_playing && !_paused)
            {
                _paused = true;
                _pausedAt = Now;
            }
        }

        public void UnPause()
        {
            if (_paused)
            {
                _startTime += Now - _pausedAt;
                _paused = false;
            }
        }
    }

    public partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
