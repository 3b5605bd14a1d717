/*
 * Additively loads optional server-side scenes after the host starts, choosing them by PlayerPrefs
 * toggles. The listener is only bound while the component is enabled.
 */
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VALVATOR.Setup
{
    public class ServerModuleLoader : MonoBehaviour
    {
        private void OnEnable()
        {
            Signals.Get<OnHostStartedSignal>().AddListener(OnHostStarted);
        }

        private void OnDisable()
        {
            Signals.Get<OnHostStartedSignal>().RemoveListener(OnHostStarted);
        }

        /// <summary>
        /// Additive loading keeps the current scene and adds each module scene on top of it.
        /// </summary>
        private static void OnHostStarted()
        {
            // Viewscreen is on when its key is unset because it defaults to 1, while the other two
            // default to off; only a stored value of exactly 1 enables a module.
            if (PlayerPrefs.GetInt("Server Module Viewscreen", 1) == 1)
                SceneManager.LoadScene("Viewscreen", LoadSceneMode.Additive);
            
            if (PlayerPrefs.GetInt("Server Module Flight Director", 0) == 1)
                SceneManager.LoadScene("FlightDirector", LoadSceneMode.Additive);
            
            if (PlayerPrefs.GetInt("Server Module Hardware Helm", 0) == 1)
                SceneManager.LoadScene("Helm", LoadSceneMode.Additive);
        }
    }
}
