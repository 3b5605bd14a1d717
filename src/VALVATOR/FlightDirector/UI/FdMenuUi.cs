/*
 * Leaves the current session from the main-menu button. It tells the disconnection handler to
 * ignore the disconnect, stops the host or the client depending on whether this instance is the
 * server, waits 250 ms, and then loads the "Reset" scene. The _exiting flag is never cleared, so
 * repeated clicks start the shutdown only once.
 */
using System;
using System.Diagnostics;
using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes;
using VALVATOR.Networking;
using VALVATOR.Scripting;
using VALVATOR.UI.Shared;
using Mirror;
using PrimeTween;
using Template.Scripts.UI;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace VALVATOR.FlightDirector.UI
{
    public class FdMenuUi: MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private Button mainMenuButton;
        [SerializeField] private FdDisconnectionHandler disconnectionHandler;
        
        private bool _exiting;

        private void Awake()
        {
            mainMenuButton.onClick.AddListener(OnMainMenuButton);
        }

        private void OnDestroy()
        {
            mainMenuButton.onClick.RemoveListener(OnMainMenuButton);
        }

        private void OnMainMenuButton()
        {
            // A second click while the exit is running returns here instead of stopping the
            // network twice.
            if(_exiting) return;
            _exiting = true;
            OnExitAsync().Forget();
        }
        
        private async UniTaskVoid OnExitAsync()
        {
            // This is called before StopHost or StopClient, so the handler is told to ignore the
            // disconnect before those calls are made.
            disconnectionHandler.IgnoreDisconnect();
            if(ValvatorNetworkManager.IsServer)
            {
                ValvatorNetworkManager.singleton.StopHost();
            }else{
                ValvatorNetworkManager.singleton.StopClient();
            }
            // UniTask.Delay takes milliseconds, so this waits a quarter second before the scene
            // load.
            await UniTask.Delay(250);
            SceneManager.LoadScene("Reset");
        }
    }
}
