/*
 * Routes the main menu's buttons to their panels and tracks in _menuState which panel is open, so
 * Escape can close it. Each Show call is paired with a state change, and each panel's OnHide event
 * returns the state to MainMenu, which keeps the two in step however a panel is closed. Starting a
 * server goes through StartServerUi's event, which hides the panel and hands the scene change to
 * MainMenuExiter. Joining goes through JoinServerUi.Open before the panel is shown. Handlers are
 * attached in OnEnable and detached in OnDisable.
 */
using System;
using Cysharp.Threading.Tasks;
using EditorAttributes;
using Template.Scripts.UI;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.MainMenu
{
    public class MainMenuController : MonoBehaviour
    {
        [Header("Start Server")]
        [SerializeField] private Button startServerButton;
        [SerializeField] private ShowAndHideEffect startServerPanel;
        [SerializeField] private StartServerUi startServerUi;
        [SerializeField] private MainMenuExiter exiter;

        [Header("Join Server")]
        [SerializeField, SceneDropdown] private string serverScene;
        [SerializeField] private Button joinServerButton;
        [SerializeField] private ShowAndHideEffect joinServerPanel;
        [SerializeField] private JoinServerUi joinServerUi;

        [Header("Settings")]
        [SerializeField] private Button settingsButton;
        [SerializeField] private ShowAndHideEffect settingsPanel;
        [SerializeField] private Toggle contentPackSettingsToggle;

        [Header("About")]
        [SerializeField] private Button aboutButton;
        [SerializeField] private ShowAndHideEffect aboutPanel;
        
        [Header("Exit")]
        [SerializeField] private Button exitButton;

        /// <summary>
        /// Defaults to MainMenu as the first enum member, and Start also sets it explicitly.
        /// </summary>
        private MenuState _menuState;
        
        private void OnEnable()
        {
            startServerButton.onClick.AddListener(OnStartServerButton);
            joinServerButton.onClick.AddListener(OnJoinServerButton);
            exitButton.onClick.AddListener(OnExitButton);
            settingsButton.onClick.AddListener(OnSettingsButton);
            aboutButton.onClick.AddListener(OnAboutButton);
            startServerPanel.OnHide += OnStartServerPanelClosed;
            joinServerPanel.OnHide += OnJoinServerPanelClosed;
            settingsPanel.OnHide += OnSettingsPanelClosed;
            aboutPanel.OnHide += OnAboutPanelClosed;
            startServerUi.OnStartServerTriggered += OnStartServerTriggered;
        }
        
        private void OnDisable()
        {
            startServerButton.onClick.RemoveListener(OnStartServerButton);
            joinServerButton.onClick.RemoveListener(OnJoinServerButton);
            exitButton.onClick.RemoveListener(OnExitButton);
            settingsButton.onClick.RemoveListener(OnSettingsButton);
            aboutButton.onClick.RemoveListener(OnAboutButton);
            startServerPanel.OnHide -= OnStartServerPanelClosed;
            joinServerPanel.OnHide -= OnJoinServerPanelClosed;
            settingsPanel.OnHide -= OnSettingsPanelClosed;
            aboutPanel.OnHide -= OnAboutPanelClosed;
            startServerUi.OnStartServerTriggered -= OnStartServerTriggered;
        }

        private void Start()
        {
            // All panels start hidden, and the true argument is passed only here, at startup.
            startServerPanel.Hide(true);
            joinServerPanel.Hide(true);
            settingsPanel.Hide(true);
            aboutPanel.Hide(true);
            SetMenuState(MenuState.MainMenu);
        }

        private void Update()
        {
            // From the bare main menu, Escape quits the application. From any panel, it closes
            // that panel.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                CloseTheOpenPanel();
            }
        }

        /// <summary>
        /// Hiding a panel raises its OnHide, whose handler sets the state back to MainMenu, so no
        /// state change is made here. A value outside the enum throws.
        /// </summary>
        private void CloseTheOpenPanel()
        {
            switch (_menuState)
            {
                case MenuState.MainMenu:
                    OnExitButton();
                    break;
                case MenuState.StartServer:
                    startServerPanel.Hide();
                    break;
                case MenuState.JoinServer:
                    joinServerPanel.Hide();
                    break;
                case MenuState.Settings:
                    settingsPanel.Hide();
                    break;
                case MenuState.About:
                    aboutPanel.Hide();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void SetMenuState(MenuState newState)
        {
            _menuState = newState;
        }
        
        private void OnStartServerButton() => OnStartServerButtonAsync().Forget();

        /// <summary>
        /// _menuState stays MainMenu until the second frame delay has passed, so Escape is handled
        /// by the MainMenu case until then.
        /// </summary>
        private async UniTaskVoid OnStartServerButtonAsync()
        {
            startServerUi.Refresh();
            // Wait for the Control Module to show everything that's being cached in Awake
            await UniTask.DelayFrame(1);
            startServerPanel.Show();
            await UniTask.DelayFrame(1);        // Give the panel one frame to show before we set the state
            SetMenuState(MenuState.StartServer);
        }
        
        /// <summary>
        /// Open runs before Show so the panel appears already reset to its options view.
        /// </summary>
        private void OnJoinServerButton()
        {
            joinServerUi.Open();
            joinServerPanel.Show();
            SetMenuState(MenuState.JoinServer);
        }

        private void OnStartServerPanelClosed()
        {
            SetMenuState(MenuState.MainMenu);
        }
        
        private void OnJoinServerPanelClosed()
        {
            SetMenuState(MenuState.MainMenu);
        }

        private void OnSettingsButton()
        {
            settingsPanel.Show();
            SetMenuState(MenuState.Settings);
        }
        
        private void OnSettingsPanelClosed()
        {
            SetMenuState(MenuState.MainMenu);
        }

        private void OnAboutButton()
        {
            aboutPanel.Show();
            SetMenuState(MenuState.About);
        }

        private void OnAboutPanelClosed()
        {
            SetMenuState(MenuState.MainMenu);
        }

        /// <summary>
        /// The panel is hidden and the state reset before the transition starts. ExitToScene
        /// returns at once if a transition is already running.
        /// </summary>
        private void OnStartServerTriggered()
        {
            startServerPanel.Hide();
            SetMenuState(MenuState.MainMenu);
            exiter.ExitToScene(serverScene).Forget();
        }

        /// <summary>
        /// Closes whatever panel the state names, opens settings and switches on the content-pack
        /// toggle. Both JoinServerUi and StartServerUi call this.
        /// </summary>
        public void OpenContentPackSettings()
        {
            CloseTheOpenPanel();
            OnSettingsButton();
            contentPackSettingsToggle.isOn = true;
        }
        
        /// <summary>
        /// Static because it touches no instance state. Application.Quit has no effect in the
        /// editor.
        /// </summary>
        private static void OnExitButton()
        {
            Debug.Log("[MainMenuController] Exiting");
            Application.Quit();
        }

        /// <summary>
        /// One value per panel, plus MainMenu for no panel open. CloseTheOpenPanel needs a case for
        /// each value.
        /// </summary>
        internal enum MenuState
        {
            MainMenu,
            StartServer,
            JoinServer,
            Settings,
            About
        }
    }
}
