namespace VALVATOR.Weapons
{
    /// <summary>
    /// Numbered 0, 1, 2 in this order. Unity stores enums by number, so reordering changes what
    /// saved values mean.
    /// </summary>
    public enum WeaponType
    {
        Projectile,
        Beam,
        Blaster
    }
}
