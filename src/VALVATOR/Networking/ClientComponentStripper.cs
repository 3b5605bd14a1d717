/*
 * On clients only, with the server check done by ValvatorNetworkManager.IsServer, destroys each
 * non-null component listed in serverOnlyComponents once at Start.
 */
using UnityEngine;

namespace VALVATOR.Networking
{
    public class ClientComponentStripper : MonoBehaviour
    {
        [SerializeField] private Component[] serverOnlyComponents;

        private void Start()
        {
            if (ValvatorNetworkManager.IsServer) return;

            foreach (Component comp in serverOnlyComponents)
            {
                if (comp != null)
                    Destroy(comp);
            }
        }
    }
}
