/*
 * Lets the player pick a server found by network discovery and connect to it, either with a button
 * or automatically. Refresh, and each discovery update while the options panel is active, rebuilds
 * a fixed pool of toggles from the listener's list. It then keeps or replaces the selection and
 * runs the stored auto-connect check. The selected address is the state shared by the toggles, the
 * button and auto-connect, and JoinServerUi does the connecting.
 */
using System.Collections.Generic;
using VALVATOR.Networking;
using EditorAttributes;
using Mirror.Discovery;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.MainMenu
{
  public class AutomaticConnectionUi : MonoBehaviour
  {
    [SerializeField] private JoinServerUi joinServerUi;

    [SerializeField] private GameObject connectionOptionsPanel;

    [SerializeField] private ButtonPseudoDisabler automaticConnectButton;

    [SerializeField] private Toggle autoConnectToggle;

    [SerializeField] private TextToggleUi[] discoveredServerToggles;

    /// <summary>
    /// Empty means nothing is selected, and the button and auto-connect both treat it that way.
    /// </summary>
    private string _selectedAutomaticServerIp = "";

    private void OnEnable()
    {
      autoConnectToggle.onValueChanged.AddListener(OnAutoConnectToggleChanged);
      automaticConnectButton.button.onClick.AddListener(OnAutomaticConnectButton);

      NetworkDiscoveryListener.OnServerListUpdated += OnServerListUpdated;
    }

    private void OnDisable()
    {
      autoConnectToggle.onValueChanged.RemoveListener(OnAutoConnectToggleChanged);
      automaticConnectButton.button.onClick.RemoveListener(OnAutomaticConnectButton);

      NetworkDiscoveryListener.OnServerListUpdated -= OnServerListUpdated;
    }

    public void Refresh()
    {
      RefreshDiscoveredServerList();
      RefreshAutomaticConnectionButton();

      // SetIsOnWithoutNotify loads the stored flag without firing OnAutoConnectToggleChanged,
      // which would run a second connection check.
      autoConnectToggle.SetIsOnWithoutNotify(PlayerPrefs.GetInt("Auto Connect", 0) == 1);
    }

    private void RefreshAutomaticConnectionButton()
    {
      automaticConnectButton.SetEnabled(_selectedAutomaticServerIp.Length > 0);
    }

    private void OnAutomaticConnectButton()
    {
      // Clicks do nothing while the button is shown as disabled, which is while no server is
      // selected.
      if (automaticConnectButton.IsEnabled)
      {
        joinServerUi.AttemptConnection(_selectedAutomaticServerIp);
      }
    }

    private void OnDiscoveredServerToggleChanged(bool value, string ip)
    {
      if (value)
      {
        OnDiscoveredServerSelected(ip);
      }
    }

    private void OnDiscoveredServerSelected(string ip)
    {
      _selectedAutomaticServerIp = ip;
      RefreshAutomaticConnectionButton();
    }

    private void RefreshDiscoveredServerList()
    {
      // dump all existing toggles
      foreach (var entryToggle in discoveredServerToggles)
      {
        // Removing every listener first stops earlier lambdas, bound to old addresses, from firing
        // alongside the new ones.
        entryToggle.Toggle.onValueChanged.RemoveAllListeners();
        entryToggle.SetActive(false);
      }

      // copy current server list
      var newServerList = NetworkDiscoveryListener.GetServerList();

      var foundSelected = false;

      // Servers beyond the toggle pool are not shown; for example, 5 servers with 3 toggles shows
      // only the first 3.
      var activeUiCount = Mathf.Min(newServerList.Count, discoveredServerToggles.Length);
      for (int i = 0; i < activeUiCount; i++)
      {
        var ip = newServerList[i].EndPoint.Address.ToString();

        var isSelected = ip.Equals(_selectedAutomaticServerIp);
        if (isSelected)
        {
          foundSelected = true;
        }

        discoveredServerToggles[i].Set(ip, isSelected);
        discoveredServerToggles[i].SetActive(true);
        // ReSharper disable once AccessToModifiedClosure
        discoveredServerToggles[i].Toggle.onValueChanged.AddListener((value) => OnDiscoveredServerToggleChanged(value, ip));
      }

      // If the old selection is gone, setting isOn (unlike SetIsOnWithoutNotify) can fire the new
      // listener, so the first server becomes selected; with no servers the selection is cleared.
      if (!foundSelected && activeUiCount > 0)
      {
        discoveredServerToggles[0].Toggle.isOn = true;
      }
      else if (activeUiCount == 0)
      {
        _selectedAutomaticServerIp = "";
      }

      CheckForAutoConnect();
    }

    private void OnServerListUpdated(List<ServerResponse> obj)
    {
      if (connectionOptionsPanel.activeInHierarchy)
      {
        RefreshDiscoveredServerList();
      }
    }

    private void CheckForAutoConnect()
    {
      if (PlayerPrefs.GetInt("Auto Connect", 0) != 1)
      {
        return;
      }

      if (_selectedAutomaticServerIp.Length > 0)
      {
        joinServerUi.AttemptConnection(_selectedAutomaticServerIp);
      }
    }

    private void OnAutoConnectToggleChanged(bool value)
    {
      PlayerPrefs.SetInt("Auto Connect", value ? 1 : 0);
      CheckForAutoConnect();
    }

    [Button("Reset Auto-Connect")]
    internal void ResetAutoConnect()
    {
      PlayerPrefs.DeleteKey("Auto Connect");
      autoConnectToggle.isOn = false;
    }
  }
}
