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

        /// <summary>
        /// Stored exactly as set; Unity clamps volume to the range 0 to 1.
        /// </summary>
        [field: SerializeField] public float volume { get; set; } = 1f;
        [field: SerializeField] public float pitch { get; set; } = 1f;
        [field: SerializeField] public bool loop { get; set; }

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

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        /// <summary>
        /// volumeScale is ignored, as nothing is heard; in Unity it scales this one-shot's volume.
        /// </summary>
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
    }

    public partial class AudioListener : Behaviour
    {
    }
}
