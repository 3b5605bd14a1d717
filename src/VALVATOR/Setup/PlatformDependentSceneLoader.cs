/*
 * Chooses a startup platform and loads its initialization scene. Start first resolves AutoDetect
 * from the runtime platform, then lets a headless check override any choice. It switches scenes
 * only from build index 0. In Debug mode it loads nothing and Update waits for a hotkey to load
 * the desktop or mobile scene.
 */
using EditorAttributes;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VALVATOR.Setup
{
    public class PlatformDependentSceneLoader : MonoBehaviour
    {
        public enum Platform
        {
            AutoDetect,
            Desktop,
            Mobile,
            Debug,
            Headless
        }

        [Tooltip("The platform will automatically be Mobile on mobile devices")]
        public Platform platform;

        [Header("Initialization Scenes")]
        [SerializeField, SceneDropdown] private string headless;
        [SerializeField, SceneDropdown] private string desktop;
        [SerializeField, SceneDropdown] private string mobile;

        [Header("Debugging Hotkeys")]
        [SerializeField] private KeyCode desktopHotkey = KeyCode.D;
        [SerializeField] private KeyCode mobileHotkey = KeyCode.M;

        private void Start()
        {
            if (platform == Platform.AutoDetect)
                platform = AutoDetectPlatform();

            // Placed after auto-detection so a headless run becomes Headless whatever was set in
            // the inspector or detected.
            PlatformSafeguardInBuilds();
            
            // From any other scene the component only resolves the platform and leaves the scene
            // alone.
            if (SceneManager.GetActiveScene().buildIndex != 0) return;
            if (platform == Platform.Debug) return;
            // AutoDetect and Debug are ruled out by this point, so any value that is neither
            // Headless nor Desktop loads the mobile scene.
            SceneManager.LoadScene(platform == Platform.Headless ? headless : platform == Platform.Desktop ? desktop : mobile);
        }

        private void Update()
        {
            if (platform != Platform.Debug) return;

            // Desktop is checked first, so pressing both hotkeys in one frame loads the desktop
            // scene.
            if (Input.GetKeyDown(desktopHotkey))
            {
                SceneManager.LoadScene(desktop);
                return;
            }

            if (Input.GetKeyDown(mobileHotkey))
            {
                SceneManager.LoadScene(mobile);
                return;
            }
        }

        private static Platform AutoDetectPlatform()
        {
            // Only Android and iOS count as mobile; every other runtime falls back to Desktop.
            if (Application.platform == RuntimePlatform.Android || 
                Application.platform == RuntimePlatform.IPhonePlayer)
                return Platform.Mobile;
            
            return Platform.Desktop;
        }

        private void PlatformSafeguardInBuilds()
        {
            if (Utils.IsHeadless())
            {
                platform = Platform.Headless;
            }
        }
    }
}
