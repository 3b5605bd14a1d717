/*
 * Adds no members to WeaponStateBase; it exists as a distinct state component type.
 */
namespace VALVATOR.NPCs.Combat
{
    public class BlasterState : WeaponStateBase
    {
    }
}
