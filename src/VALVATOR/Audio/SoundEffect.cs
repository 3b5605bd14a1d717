/*
 * Serializable settings for one sound effect, plus a helper that turns an id into a readable
 * label.
 */
using System;
using UnityEngine;

namespace VALVATOR.Audio
{
    [Serializable]
    public class SoundEffect
    {
        [HideInInspector] public string id;
        public string path;
        public bool varyPitch;
        public bool loop;
        public float cooldownInterval = 0.5f;

        public bool preload;
        public AudioClip clip;

        [HideInInspector]
        public float lastPlayedTime = -100;
        
        /// <summary>
        /// Replaces underscores with spaces and puts a space before each uppercase letter after the
        /// first character, skipping past the inserted space; for example "DoorOpen" becomes "Door
        /// Open".
        /// </summary>
        public static string Prettify(string id)
        {
            id = id.Replace("_", " ");
            for(var i = 0; i < id.Length; i++)
            {
                if (!char.IsUpper(id[i]) || i <= 0) continue;
                id = id.Insert(i, " ");
                i++;
            }

            return id;
        }
    }
}
