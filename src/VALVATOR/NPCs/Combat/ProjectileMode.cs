/*
 * Selects a projectile mode, networked or local, with explicit values zero and one.
 */
namespace VALVATOR.NPCs.Combat
{
    public enum ProjectileMode
    {
        Networked = 0,
        Local = 1
    }
}
