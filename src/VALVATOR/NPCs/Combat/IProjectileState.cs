/*
 * Exposes a read-only flag telling whether a projectile is still alive.
 */
namespace VALVATOR.NPCs.Combat
{
    public interface IProjectileState
    {
        bool IsAlive { get; }
    }
}
