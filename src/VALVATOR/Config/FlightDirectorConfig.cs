/*
 * Serializable flight director settings, built from lists of small nested records: sound effect
 * buttons, viewscreen overlay presets, spawn trays of character ids, default tray favorites, and
 * keyboard hotkeys tied to cue cards. Each nested type is a plain bag of fields with defaults.
 * Their string fields hold ids, paths, colors or enum-like names, and these classes never check
 * them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VALVATOR.Config
{
    [Serializable]
    public class FlightDirectorConfig
    {
        public List<QuickAccessSoundEffectsConfig> quickAccessSoundEffects = new();
        public List<ViewscreenOverlayPresetConfig> viewscreenOverlayPresets = new();
        public List<SpawnTrayConfig> spawnTrays = new();
        public List<string> defaultSpawnTrayFavorites = new();
        public List<KeyboardHotkeyConfig> keyboardHotkeys = new();
    }

    [Serializable]
    public class QuickAccessSoundEffectsConfig
    {
        public string id = "";
        public string color = "White";
        public string iconRelativePath = "";
    }

    [Serializable]
    public class ViewscreenOverlayPresetConfig
    {
        public bool typing = false;
        public bool hideWhenDone = false;
        public string label = "";
        /// <summary>
        /// Background and foreground types are plain strings defaulting to "None"; nothing here
        /// checks them against a fixed set, so a misspelled value is kept as written.
        /// </summary>
        public string backgroundType = "None";
        public string videoId = "";
        public string imagePath = "";
        public string backgroundColor = "";
        public float backgroundOpacity = 1f;
        public string foregroundType = "None";
        public List<string> text = new();
        public string horizontalAlignment = "Center";
        public string verticalAlignment = "Middle";
        public string textColor = "";
        public string soundEffectId = "";
    }

    [Serializable]
    public class SpawnTrayConfig
    {
        public string label = "";
        public List<string> characterIds = new();
    }

    [Serializable]
    public class KeyboardHotkeyConfig
    {
        /// <summary>
        /// All modifier flags default to false, and key and cueCardId stay empty until data sets
        /// them.
        /// </summary>
        public bool ctrl = false;
        public bool shift = false;
        public bool alt = false;
        public bool command = false;
        public string key = "";
        public string cueCardId = "";
    }
}
