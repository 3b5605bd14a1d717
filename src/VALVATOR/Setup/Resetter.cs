/*
 * Restarts the app by destroying every GameObject except this one and the objects named in the
 * preserve list, including inactive ones. It then loads the Init scene in single mode.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VALVATOR.Setup
{
    public class Resetter : MonoBehaviour
    {
        [SerializeField] private List<string> objectsToPreserve = new List<string> { "PrimeTweenManager", "[Debug Updater]" };

        private void Start()
        {
            GameObject[] allObjects = GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Include);

            foreach (var gObj in allObjects)
            {
                if (gObj == gameObject) continue;

                // Exact name match; a preserved object still goes when any ancestor of it is
                // destroyed.
                if (objectsToPreserve.Contains(gObj.name)) continue;

                Destroy(gObj);
            }

            SceneManager.LoadScene("Init", LoadSceneMode.Single);
        }
    }
}
