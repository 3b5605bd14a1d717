/*
 * Drives the game's menus and networking end to end. It finds UI components through Table.Get with
 * a field-name string, invokes their button and toggle handlers as a user would, then steps the
 * engine until scenes load or connection flags change. Most tests start a server in this process
 * through MenuWithServer and join it over loopback, either by typed address (Joined) or through
 * the discovered-server list. The chunk tests host through the base class instead. The last test
 * also replays transferer RPCs by reflection, as a second console would receive them.
 */
using System;
using System.Linq;
using deVoid.Utils;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Valvator.Player;
using VALVATOR.Config;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.FlightDirector.UI;
using VALVATOR.Networking;
using VALVATOR.Ship;
using VALVATOR.Ship.Defense;
using VALVATOR.UI;
using VALVATOR.UI.MainMenu;
using Xunit;
using Object = UnityEngine.Object;

namespace Valvator.Tests
{
    // Networking and the main menu: host, join, pick a role, leave, reconnect, settings, images sent in chunks.
    public class NetworkingTests : GameTest
    {
        /// <summary>
        /// FindObjectOfType gives null while the MainMenu scene is unloaded, so callers can use a
        /// non-null result as a sign that the menu is back.
        /// </summary>
        private static MainMenuController Menu() => Object.FindObjectOfType<MainMenuController>();

        /// <summary>
        /// GetSceneByName gives an invalid scene for a name that is not loaded, and its isLoaded is
        /// false, so this works for scenes that were never opened.
        /// </summary>
        private static bool Loaded(string scene) => SceneManager.GetSceneByName(scene).isLoaded;

        // The main menu, with a server on this machine as the headless start runs it (its Server scene, no client of its own).
        private static MainMenuController MenuWithServer()
        {
            StartToMainMenu();
            // Set only while the Server scene loads and its server comes up, then cleared below,
            // so the rest of the test runs with the variable unset, as GameTest's constructor
            // leaves it.
            Environment.SetEnvironmentVariable("VALVATOR_HEADLESS", "1");
            SceneManager.LoadScene("Server", LoadSceneMode.Additive);
            Assert.True(EngineLoop.RunUntil(() => NetworkServer.active, 60));
            Environment.SetEnvironmentVariable("VALVATOR_HEADLESS", null);
            return Menu();
        }

        // Join panel opened, address typed, connect pressed.
        private static JoinServerUi JoinByAddress(MainMenuController menu, string address)
        {
            // Each lookup names a member as a string, so renaming that member in the UI class
            // fails these tests only when they run.
            Table.Get<Button>(menu, "joinServerButton").onClick.Invoke();
            JoinServerUi join = Table.Get<JoinServerUi>(menu, "joinServerUi");
            ManualConnectionUi manual = Table.Get<ManualConnectionUi>(join, "manualConnectionUi");
            Table.Get<TMP_InputField>(manual, "ipAddressInputField").text = address;
            // The click goes to the Button that the pseudo-disabler holds, the same handler a
            // user's press reaches.
            Table.Get<ButtonPseudoDisabler>(manual, "manualConnectButton").button.onClick.Invoke();
            return join;
        }

        /// <summary>
        /// Joins the in-process server over loopback and returns the station list once it is ready.
        /// </summary>
        private static StationSelectionUi Joined(MainMenuController menu)
        {
            JoinServerUi join = JoinByAddress(menu, "127.0.0.1");
            StationSelectionUi stations = Table.Get<StationSelectionUi>(join, "stationSelectionUi");
            // A connection alone is not enough: the loading panel must also be hidden, which the
            // failure message ties to a ship being listed; the wait allows up to 600 frames.
            Assert.True(EngineLoop.RunUntil(() => NetworkClient.isConnected && !Table.Get<GameObject>(stations, "loadingPanel").activeSelf, 600), "no ship listed");
            return stations;
        }

        [Fact]
        public void J3_HostingFromTheMenuLoadsTheChosenModulesAndSpawnsTheChosenShip()
        {
            StartToMainMenu();
            MainMenuController menu = Menu();
            Table.Get<Button>(menu, "startServerButton").onClick.Invoke();
            StartServerUi start = Table.Get<StartServerUi>(menu, "startServerUi");
            Assert.True(EngineLoop.RunUntil(() => Table.Get<GameObject>(start, "contentsPanel").activeSelf, 300));
            Assert.True(Table.Get<GameObject>(start, "contentPackFoundPanel").activeSelf);

            // Index 0 in each combo box picks its first entry; the asserts below expect
            // Example_Ship and Demo, so those are the first entries listed.
            Table.Get<AutoCompleteComboBoxModified>(start, "shipComboBox").SelectItemIndex(0);
            Table.Get<AutoCompleteComboBoxModified>(start, "scriptComboBox").SelectItemIndex(0);
            // With the viewscreen off and the flight director on, only the FlightDirector scene
            // may load, which the checks that follow confirm.
            Table.Get<Toggle>(start, "viewscreenToggle").isOn = false;
            Table.Get<Toggle>(start, "flightDirectorToggle").isOn = true;
            Table.Get<ButtonPseudoDisabler>(start, "startServerButton").button.onClick.Invoke();

            // Waiting until MainMenu is unloaded as well ensures the scene switch has finished,
            // not merely started.
            Assert.True(EngineLoop.RunUntil(() => Loaded("FlightDirector") && Object.FindObjectOfType<ShipController>() != null && !Loaded("MainMenu"), 600));
            Assert.True(NetworkServer.active && NetworkClient.isConnected);
            Assert.False(Loaded("Viewscreen"));
            Assert.Equal("Example_Ship", ConfigManager.GetSelectedShipConfigId());
            Assert.Equal("Demo", ConfigManager.SelectedDefaultScriptId);
            // The ship's config id is read after further frames; the base class's Host likewise
            // waits for ShipConfigId to become non-empty after the spawn.
            Frames(10);
            Assert.Equal("Example_Ship", Object.FindObjectOfType<ShipController>().ShipConfigId);
        }

        [Fact]
        public void J5_JoiningByTypedAddressConnectsAndShowsTheShip()
        {
            MainMenuController menu = MenuWithServer();
            StationSelectionUi stations = Joined(menu);

            Assert.True(NetworkClient.isConnected);
            // A successful join stores the typed address under this PlayerPrefs key.
            Assert.Equal("127.0.0.1", PlayerPrefs.GetString("Last Server IP Address"));
            TextToggleUi ship = Table.Get<TextToggleUi[]>(stations, "shipToggles")[0];
            Assert.True(ship.gameObject.activeSelf);
            // The list shows the ship's display name, which differs from its config id
            // Example_Ship.
            Assert.Equal("Example Ship", Table.Get<TMP_Text>(ship, "text").text);
        }

        [Fact]
        public void J5_AMalformedAddressIsRefusedAndTheUserCanTryAgain()
        {
            MainMenuController menu = MenuWithServer();
            bool refused = false;
            // The listener is added before the join so the disconnect signal cannot be missed.
            Signals.Get<OnClientDisconnectedSignal>().AddListener(() => refused = true);
            // 300 is above 255, so this is not a valid IPv4 address.
            JoinServerUi join = JoinByAddress(menu, "300.1.2.3");
            Assert.True(EngineLoop.RunUntil(() => refused, 120), "not refused");
            // The client must be inactive, not only disconnected, for a new connect to start
            // cleanly.
            Assert.False(NetworkClient.active, "client active");
            Assert.False(Table.Get<GameObject>(Table.Get<StationSelectionUi>(join, "stationSelectionUi"), "stationSelectionPanel").activeSelf);

            // Cancelling and then joining the right address checks that the refused attempt left
            // nothing behind.
            Table.Get<Button>(join, "cancelButton").onClick.Invoke();
            Joined(menu);
            Assert.True(NetworkClient.isConnected);
        }

        // A wrong address that no server answers; the join panel closed and opened again, the right address joins.
        [Fact]
        public void J5_AfterAnUnansweredAddressTheJoinPanelReopenedJoins()
        {
            MainMenuController menu = MenuWithServer();
            bool failed = false;
            Signals.Get<OnClientDisconnectedSignal>().AddListener(() => failed = true);
            // An address in a private range that the test expects no machine to answer; the
            // failure arrives as a disconnect signal within 120 frames.
            JoinServerUi join = JoinByAddress(menu, "192.168.1.250");
            Assert.True(EngineLoop.RunUntil(() => failed, 120), "no failure");

            Table.Get<Button>(join, "closeButton").onClick.Invoke();
            // Two frames let the panel finish closing before Joined opens it again.
            Frames(2);
            Joined(menu);
            Assert.True(NetworkClient.isConnected);
        }

        [Fact]
        public void J6_ADiscoveredServerIsListedAndAutoConnectJoinsIt()
        {
            MainMenuController menu = MenuWithServer();
            Table.Get<Button>(menu, "joinServerButton").onClick.Invoke();
            JoinServerUi join = Table.Get<JoinServerUi>(menu, "joinServerUi");
            AutomaticConnectionUi automatic = Table.Get<AutomaticConnectionUi>(join, "automaticConnectionUi");
            // Only the toggle is set: discovery must find the local server and join it without a
            // further click.
            Table.Get<Toggle>(automatic, "autoConnectToggle").isOn = true;

            Assert.True(EngineLoop.RunUntil(() => NetworkClient.isConnected, 300), "auto-connect did not join");
            TextToggleUi found = Table.Get<TextToggleUi[]>(automatic, "discoveredServerToggles")[0];
            Assert.True(found.gameObject.activeSelf);
            // The server runs in this process, so the discovered entry shows the loopback address.
            Assert.Equal("127.0.0.1", Table.Get<TMP_Text>(found, "text").text);
            // The toggle is persisted as 1 under this key.
            Assert.Equal(1, PlayerPrefs.GetInt("Auto Connect"));
        }

        [Fact]
        public void J7_PickingACrewStationOpensItAndMarksItTakenLeavingFreesIt()
        {
            StationSelectionUi stations = Joined(MenuWithServer());
            CrewStationButtonUi[] buttons = Table.Get<CrewStationButtonUi[]>(stations, "crewStationButtons");
            // The helm is the first button; the second is the one for Tactical, which the cue
            // below takes.
            CrewStationButtonUi helm = buttons[0];
            Assert.True(helm.gameObject.activeSelf);
            // Another console takes Tactical: its button no longer looks like a free one.
            Image Hexagon(CrewStationButtonUi button) => Table.Get<PolygonButton>(button, "button").GetComponent<Image>();
            // While both stations are free, their hexagons share a colour.
            Assert.Equal(Hexagon(helm).color, Hexagon(buttons[1]).color);
            // Marks Tactical as connected on the ship's state, as another console taking it would,
            // without a second client.
            VALVATOR.Scripting.Cue.CreateAndExecute("CrewStations.SetConnected", new { station = "Tactical", value = true }, Object.FindObjectOfType<ShipController>().Id);
            Frames(3);
            Assert.NotEqual(Hexagon(helm).color, Hexagon(buttons[1]).color);
            helm.OnClick.Invoke();

            Assert.True(EngineLoop.RunUntil(() => Loaded("CrewStationBase") && !Loaded("MainMenu"), 600));
            Frames(5);
            // The same details object is checked again after the exit, so the server must update
            // it in place when it frees the station.
            VALVATOR.Config.CrewStations.CrewStationDetails details = Object.FindObjectOfType<ShipController>().CrewStationState.GetStationDetailsByName("Helm");
            Assert.True(details.connected);
            Assert.Equal("Helm", SessionPrefs.GetString("Assigned Crew Station", ""));

            // J9: the console leaves the session; the server frees the station it held.
            Table.Get<Button>(Object.FindObjectOfType<VALVATOR.UI.CrewStations.CrewStationUi>(), "exitButton").onClick.Invoke();
            // Two frames suffice for the exit to reach the server and clear the connected flag.
            Frames(2);
            Assert.False(details.connected);
        }

        // The flight director role is picked in J9's test.
        [Fact]
        public void J7_PickingTheViewscreenRoleOpensItsScene()
        {
            StationSelectionUi stations = Joined(MenuWithServer());
            // The specialty roles appear only some frames after the join, so the wait comes before
            // the click.
            Assert.True(EngineLoop.RunUntil(() => Table.Get<GameObject>(stations, "specialtyRolesContainer").activeSelf, 60));
            Table.Get<Button>(stations, "viewscreenButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => Loaded("Viewscreen") && !Loaded("MainMenu"), 600));
            // The viewscreen is bound to the ship's id; -1 is only the default returned when
            // nothing was stored.
            Assert.Equal(Object.FindObjectOfType<ShipController>().Id, SessionPrefs.GetInt("Assigned Ship ID", -1));
        }

        [Fact]
        public void J9_LeavingTheFlightDirectorDisconnectsAndReturnsToTheMainMenu()
        {
            StationSelectionUi stations = Joined(MenuWithServer());
            Table.Get<Button>(stations, "flightDirectorButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => Object.FindObjectOfType<FdMenuUi>() != null && !Loaded("MainMenu"), 600));

            Table.Get<Button>(Object.FindObjectOfType<FdMenuUi>(), "mainMenuButton").onClick.Invoke();
            // Menu() is non-null only once the main menu's controller exists again.
            Assert.True(EngineLoop.RunUntil(() => Loaded("MainMenu") && Menu() != null, 300));
            Assert.False(NetworkClient.active);
            // Neither the game scenes nor the reconnection scene may remain after the return.
            Assert.False(Loaded("FlightDirector") || Loaded("Server") || Loaded("FlightDirectorReconnection"));
            // Exactly one network manager remains after going back to the menu.
            Assert.Single(Object.FindObjectsByType<ValvatorNetworkManager>());
        }

        [Fact]
        public void J10_ALostConnectionShowsTheReconnectionScreenAndReconnects()
        {
            // Joined through the discovered server list (auto-connect), as J6.
            MainMenuController menu = MenuWithServer();
            Table.Get<Button>(menu, "joinServerButton").onClick.Invoke();
            JoinServerUi join = Table.Get<JoinServerUi>(menu, "joinServerUi");
            // Joined through auto-connect rather than a typed address, so the reconnection runs on
            // a discovered server.
            Table.Get<Toggle>(Table.Get<AutomaticConnectionUi>(join, "automaticConnectionUi"), "autoConnectToggle").isOn = true;
            Assert.True(EngineLoop.RunUntil(() => NetworkClient.isConnected, 300));
            Table.Get<Button>(Table.Get<StationSelectionUi>(join, "stationSelectionUi"), "flightDirectorButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => Loaded("FlightDirector") && !Loaded("MainMenu"), 600));

            // Single() requires exactly one connection on the server: the headless server has no
            // client of its own, so this is the test's client, dropped from the server side.
            NetworkServer.connections.Values.Single().Disconnect();
            // First the reconnection scene must replace the flight director within 60 frames; then
            // the still-running server lets it return within 600.
            Assert.True(EngineLoop.RunUntil(() => Loaded("FlightDirectorReconnection") && !Loaded("FlightDirector"), 60), "no reconnection screen");
            Assert.True(EngineLoop.RunUntil(() => Loaded("FlightDirector") && !Loaded("FlightDirectorReconnection"), 600), "did not reconnect");
            Assert.True(NetworkClient.isConnected);
        }

        [Fact]
        public void J10_TheReconnectionScreensExitGoesBackToTheMainMenu()
        {
            StartToMainMenu();
            // The scene is opened directly, without a lost connection, to test only its exit
            // button.
            SceneManager.LoadScene("CrewStationReconnection", LoadSceneMode.Additive);
            Frames(2);
            Button exit = Table.Get<Button>(Object.FindObjectOfType<ReconnectionUiBase>(), "exitButton");
            // The exit button starts hidden, yet invoking its handler still works.
            Assert.False(exit.gameObject.activeSelf);
            exit.onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => Loaded("MainMenu") && !Loaded("CrewStationReconnection"), 60));
        }

        [Fact]
        public void J11_MainMenuSettingsAreKeptAcrossARestart()
        {
            StartToMainMenu();
            Table.Get<Toggle>(Object.FindObjectOfType<GraphicsSettingsUi>(), "cameraShakeViewscreenToggle").isOn = false;
            Table.Get<Toggle>(Object.FindObjectOfType<AudioSettingsUi>(), "connectionSoundEffectToggle").isOn = false;
            Table.Get<Toggle>(Object.FindObjectOfType<CrewStationsSettingsUi>(), "allowMenuToggle").isOn = false;
            Table.Get<Toggle>(Object.FindObjectOfType<FullscreenToggleUi>(), "fullscreenToggle").isOn = false;
            // Exit asks the engine to quit, and EngineLoop records the request.
            Table.Get<Button>(Menu(), "exitButton").onClick.Invoke();
            Assert.True(EngineLoop.QuitRequested);

            // A restart within the same test: engine and signals are cleared, but DataRoot is
            // kept, so whatever the settings wrote survives into the second start.
            EngineLoop.Reset();
            Signals.Clear();
            StartToMainMenu();
            Assert.False(Table.Get<Toggle>(Object.FindObjectOfType<GraphicsSettingsUi>(), "cameraShakeViewscreenToggle").isOn);
            // A toggle left untouched stays on, so only the changed settings changed.
            Assert.True(Table.Get<Toggle>(Object.FindObjectOfType<GraphicsSettingsUi>(), "cameraShakeCrewStationToggle").isOn);
            Assert.False(Table.Get<Toggle>(Object.FindObjectOfType<AudioSettingsUi>(), "connectionSoundEffectToggle").isOn);
            Assert.False(Table.Get<Toggle>(Object.FindObjectOfType<CrewStationsSettingsUi>(), "allowMenuToggle").isOn);
            Assert.False(Table.Get<Toggle>(Object.FindObjectOfType<FullscreenToggleUi>(), "fullscreenToggle").isOn);
            // The fullscreen setting is applied to the screen as well as restored on its toggle.
            Assert.False(Screen.fullScreen);
        }

        [Fact]
        public void J14_AConsoleReceivesTheShipImageInChunks()
        {
            Host();
            ShipController ship = Object.FindObjectOfType<ShipController>();
            ChunkedSpriteTransferer transferer = Table.Get<ChunkedSpriteTransferer>(ship.GetComponent<DefenseState>(), "spriteTransferer");
            // 32-byte chunks force the image across many chunks.
            Table.Set(transferer, "defaultChunkSizeBytes", 32);
            Sprite received = null;
            Guid requester = Guid.NewGuid();
            // Only a sprite sent to this requester is kept; any other delivery leaves received as
            // it was.
            Signals.Get<TopDownShipSpriteChangedSignal>().AddListener((id, by, sprite) => received = by == requester ? sprite : received);

            Signals.Get<RequestTopDownShipSpriteCommandSignal>().Dispatch(ship.Id, requester, null);
            Assert.True(EngineLoop.RunUntil(() => received != null, 60));
            Texture2D png = new Texture2D(2, 2);
            // The size received is compared with the content pack's PNG on disk.
            ImageConversion.LoadImage(png, System.IO.File.ReadAllBytes(System.IO.Path.Combine(ConfigManager.ContentPackPath, "Images", "Example_Ship_Top.png")));
            Assert.Equal((png.width, png.height), (received.texture.width, received.texture.height));
        }

        [Fact]
        public void J14_MissingChunksAreAskedForAgain()
        {
            Host();
            ChunkedSpriteTransferer transferer = Table.Get<ChunkedSpriteTransferer>(Object.FindObjectOfType<DefenseState>(), "spriteTransferer");
            Table.Set(transferer, "defaultChunkSizeBytes", 32);
            int completed = 0;
            transferer.OnTransferCompleted += (_, _, _) => completed++;
            Sprite sprite = null;
            Signals.Get<RequestCrewStationSpriteSignal>().Dispatch("Example_Ship_Top.png", s => sprite = s);
            Assert.True(EngineLoop.RunUntil(() => sprite != null, 60));
            Guid id = Guid.NewGuid();
            // A full send to the local connection sets the baseline: one completion.
            transferer.SendSpriteToTarget(NetworkServer.localConnection, sprite, id).Forget();
            Assert.True(EngineLoop.RunUntil(() => completed == 1, 60));

            // A second console heard the transfer's start and only its first chunk: the rest it asks for again.
            byte[] bytes = ImageConversion.EncodeToPNG(sprite.texture);
            // Ceiling division: a 100-byte PNG gives (100 + 31) / 32 = 4 chunks, the last one
            // holding 4 bytes.
            int chunks = (bytes.Length + 31) / 32;
            // The same Guid fills both Guid parameters, and the size, chunk size and count match
            // the real encoding, so the receiver expects every chunk.
            Rpc(transferer, "TargetBeginSpriteTransfer", NetworkServer.localConnection, id, id, bytes.Length, 32, chunks, sprite.rect, new Vector2(0.5f, 0.5f), sprite.pixelsPerUnit);
            // Only chunk 0 is delivered. Completing a second time requires the receiver to ask for
            // chunks 1 onward and the sender to send them again.
            Rpc(transferer, "TargetReceiveSpriteChunk", NetworkServer.localConnection, id, 0, bytes.Take(32).ToArray());
            Assert.True(EngineLoop.RunUntil(() => completed == 2, 180), "missing chunks were not sent again");
        }

        // A message arriving over the network: the client side of an RPC.
        private static void Rpc(object target, string method, params object[] args)
        {
            // Finds a non-public instance method by name. GetMethod returns null for an unknown
            // name, which throws here, and throws AmbiguousMatchException if the name is
            // overloaded.
            target.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(target, args);
        }
    }
}
