// Stand-in for UnityEngine.Audio.AudioMixer / AudioMixerGroup (Unity audio): exposed parameters keep their values; groups by name.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public partial class AudioMixer : Object
    {
        [SerializeField] private Dictionary<string, float> _parameters = new Dictionary<string, float>();
        private readonly List<AudioMixerGroup> _groups = new List<AudioMixerGroup>();

        public AudioMixer()
        {
            _groups.Add(new AudioMixerGroup { name = "Master", audioMixer = this });
        }

        // Unity answers only for exposed parameters; here a parameter is exposed once it has been set.
        public bool SetFloat(string name, float value)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            _parameters[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value)
        {
            if (name != null && _parameters.TryGetValue(name, out value))
            {
                return true;
            }
            value = 0f;
            return false;
        }
    }

    public partial class AudioMixerGroup : Object
    {
        [field: SerializeField] public AudioMixer audioMixer { get; internal set; }
    }
}
