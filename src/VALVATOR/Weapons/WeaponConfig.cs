using System;
using System.Collections.Generic;

namespace VALVATOR.Weapons
{
    /// <summary>
    /// A weapon as the content pack defines it (ContentPack/Weapons/*.json): its name, the inventory
    /// item it uses as ammunition, its models and sounds, and what a hit does (effect value).
    /// </summary>
    [Serializable]
    public class WeaponConfig
    {
        /// <summary>
        /// Key in the registry. A file without an id is skipped, and a later file with the same id
        /// replaces an earlier one.
        /// </summary>
        public string id;
        public string label;
        public string ammoId;
        public string model;
        public string impactModel;
        public string launchSound;
        public List<string> impactSounds = new();
        public float effectValue;
    }
}
