/*
 * Concrete projectile controller that inherits all its behaviour from ProjectileControllerBase.
 */
using UnityEngine;

namespace VALVATOR.NPCs.Combat
{
    public class ProjectileController : ProjectileControllerBase
    {
    }
}
