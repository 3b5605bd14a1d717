/*
 * Shows a projectile's model on the client by instantiating the received prefab under modelParent.
 */
using UnityEngine;
using Object = UnityEngine.Object;

namespace VALVATOR.NPCs.Combat
{
    public class ProjectileState : WeaponStateBase
    {
        [SerializeField]
        private Transform modelParent;

        protected override void OnModelReceived(GameObject model)
        {
            Object.Instantiate(model, modelParent);
        }
    }
}
