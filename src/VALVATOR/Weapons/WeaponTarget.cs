namespace VALVATOR.Weapons
{
    /// <summary>
    /// Which systems of the target a hit damages. The weapons station sends its lower-case names
    /// (a cue's int "targetSystem"); NPC code uses the others. Same number, same meaning.
    /// </summary>
    public enum WeaponTarget
    {
        // Damage spread over the target's systems at random (the station's "no system selected").
        Random = 0,
        /// <summary>
        /// The lower-case names share their numbers, so 1 and "weapons" mean the same member.
        /// ToString of such a value may give either name.
        /// </summary>
        none = Random,

        AllWeapons = 1,
        weapons = AllWeapons,

        AllShields = 2,
        shields = AllShields,

        AllEngines = 3,
        engines = AllEngines,

        // Fired by an NPC's own weapon: aimed at no particular system.
        Weapon = 4,

        // Damage applied by a cue ("Character.ApplyDamage"), not by a weapon: aimed at no particular system.
        Enemies = 5
    }
}
