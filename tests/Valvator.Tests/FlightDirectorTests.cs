using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Valvator.Player;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.FlightDirector;
using VALVATOR.FlightDirector.UI;
using VALVATOR.FlightDirector.UI.Dashboard;
using VALVATOR.Motion;
using VALVATOR.Scripting;
using VALVATOR.Setup;
using VALVATOR.UI;
using Xunit;

namespace Valvator.Tests
{
    // The flight director console (FlightDirector scene, loaded on the host by ServerModuleLoader) driven through its own UI.
    public class FlightDirectorTests : GameTest
    {
        private AssignedShip _ship;

        // The host as the main menu starts it with the flight director module on (configs checked first, as StartServerUi
        // does); contentPack may add files to the content pack before it is read.
        private AssignedShip HostWithFlightDirector(Action<string> contentPack = null)
        {
            PlayerPrefs.SetInt("Server Module Flight Director", 1);
            StartToMainMenu();
            // The start's own load reads the content pack first; the pack is changed once it is done.
            var started = ConfigManager.Instance.GetConfigsStatusAsync();
            Assert.True(EngineLoop.RunUntil(() => started.Status != UniTaskStatus.Pending, 600), "configs did not load at start");
            contentPack?.Invoke(ConfigManager.ContentPackPath);
            var configs = ConfigManager.Instance.GetConfigsStatusAsync(true);
            Assert.True(EngineLoop.RunUntil(() => configs.Status != UniTaskStatus.Pending, 600), "configs did not load");
            SceneManager.LoadScene("Server", LoadSceneMode.Additive);
            Assert.True(EngineLoop.RunUntil(() => NetworkServer.active && SceneManager.GetSceneByName("FlightDirector").isLoaded, 600), "no FlightDirector scene");
            _ship = UnityEngine.Object.FindObjectsByType<AssignedShip>().First(a => a.name == "Assigned Ship");
            Assert.True(EngineLoop.RunUntil(() => _ship.Id != -1, 300), "the console was not assigned to the ship");
            Frames(5);
            return _ship;
        }

        private static T Ui<T>() where T : Component => UnityEngine.Object.FindObjectsByType<T>().First();

        private static T Field<T>(object ui, string field) => Table.Get<T>(ui, field);

        // A snapshot file written whole (the save writes it after creating it).
        private static bool Written(string file)
        {
            try
            {
                return File.Exists(file) && Newtonsoft.Json.Linq.JToken.Parse(File.ReadAllText(file)) != null;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return false;
            }
        }

        private static void WriteCueCard(string contentPack, string id, string cuesJson) =>
            File.WriteAllText(Path.Combine(contentPack, "Scripting", "CueCards", id + ".json"),
                "{ \"id\": \"" + id + "\", \"label\": \"" + id + "\", \"cues\": " + cuesJson + " }");

        // Records the last value a ship signal carried for the console's ship.
        private static Func<T> Last<TSignal, T>() where TSignal : ASignal<int, T>, new()
        {
            T last = default;
            Signals.Get<TSignal>().AddListener((id, value) => last = value);
            return () => last;
        }

        // J50: a script's notes show on the console's note panel, the previous and next buttons page through them; the clear
        // button empties it.
        [Fact]
        public void NotesFromScriptShowAndClearButtonClears()
        {
            AssignedShip ship = HostWithFlightDirector();
            FdNoteUi notes = Ui<FdNoteUi>();

            Cue.CreateAndExecute("Scripts.FlightDirectorNote", new MultipurposeStringValueCue { value = "Wait for the crew" }, ship.Id);
            Cue.CreateAndExecute("Scripts.FlightDirectorNote", new MultipurposeStringValueCue { value = "Start the briefing" }, ship.Id);
            Frames(3);
            Assert.Equal("Start the briefing", Field<TextMeshProUGUI>(notes, "noteText").text);
            Button previous = Field<Button[]>(notes, "previousButtons").Single();
            Assert.True(previous.gameObject.activeSelf);
            previous.onClick.Invoke();
            Assert.Equal("Wait for the crew", Field<TextMeshProUGUI>(notes, "noteText").text);
            Field<Button[]>(notes, "nextButtons").Single().onClick.Invoke();
            Assert.Equal("Start the briefing", Field<TextMeshProUGUI>(notes, "noteText").text);

            Field<Button>(notes, "clearButton").onClick.Invoke();
            Frames(3);
            Assert.Equal("", Field<TextMeshProUGUI>(notes, "noteText").text);
        }

        // J50: the pause and play toggles stop and restart the simulation's time.
        [Fact]
        public void PauseAndResumeTime()
        {
            HostWithFlightDirector();
            FdTimeUi time = Ui<FdTimeUi>();

            Field<Toggle>(time, "pauseToggle").isOn = true;
            Frames(2);
            Assert.False(TimeState.TimeRunning);

            Field<Toggle>(time, "playToggle").isOn = true;
            Frames(2);
            Assert.True(TimeState.TimeRunning);
        }

        // J49: a timer created on the console shows in its row, running; the row's pause and play toggles stop and restart it.
        [Fact]
        public void TimerRowPausesAndResumesItsTimer()
        {
            HostWithFlightDirector();
            var timer = Last<TimerChangedSignal, (string id, int secondsRemaining, bool running)>();
            FdTimerUi timers = Ui<FdTimerUi>();

            Field<TMP_InputField>(timers, "idEntryField").text = "Countdown";
            Field<TMP_InputField>(timers, "minutesEntryField").text = "1";
            Field<TMP_InputField>(timers, "cueCardIdEntryField").text = "Demo_Welcome";
            Field<Button>(timers, "createTimerButton").onClick.Invoke();
            Frames(3);
            FdTimerListItemUi row = Field<List<FdTimerListItemUi>>(timers, "listItems").Single(r => r.gameObject.activeSelf);
            Assert.Equal(("Countdown", true), (timer().id, timer().running));

            Field<Toggle>(row, "pauseToggle").isOn = true;
            Frames(3);
            Assert.False(timer().running);
            Field<Toggle>(row, "playToggle").isOn = true;
            Frames(3);
            Assert.True(timer().running);
        }

        // J17: the helm override, throttle slider, boost (for the seconds its slider sets) and reorient controls reach the
        // ship's helm.
        [Fact]
        public void HelmOverrideThrottleBoostAndReorient()
        {
            AssignedShip ship = HostWithFlightDirector();
            var overridden = Last<FdThrottleOverrideChangedSignal, bool>();
            var throttle = Last<FdThrottleChangedSignal, float>();
            var boosting = Last<BoostingChangedSignal, bool>();
            var steering = Last<FdSteeringOverrideChangedSignal, bool>();
            FdThrottleInput throttleInput = Ui<FdThrottleInput>();

            Field<Toggle>(throttleInput, "overrideThrottleToggle").isOn = true;
            Field<Slider>(throttleInput, "throttleSlider").value = 0.75f;
            Field<Toggle>(Ui<FdSteeringInput>(), "overrideSteeringToggle").isOn = true;
            Field<Slider>(Ui<FdHelmBoostUi>(), "durationSlider").value = 5f;
            Field<Toggle>(Ui<FdHelmBoostUi>(), "boostToggle").isOn = true;
            Frames(90);

            Assert.True(overridden());
            Assert.Equal(0.75f, throttle(), 2);
            Assert.True(steering());
            Assert.True(boosting());

            Button reorient = Field<Button>(Ui<FdReorientUi>(), "reorientButton");
            reorient.onClick.Invoke();
            Frames(2);
            Assert.False(reorient.interactable);
            Assert.True(UnityEngine.Object.FindObjectsByType<VALVATOR.Motion.HelmState>().Single().Reorienting);
        }

        // The ship's blip dragged on the sensor map, the coordinates typed in the confirmation and confirmed; returns the ship.
        private static VALVATOR.NPCs.Spawning.SpawnedObject DragShipBlip(string x, string y, string z)
        {
            var playerShip = Blips().Keys.Single(o => o != null && o.IsPlayerShip);
            FdSensorScreenMoveUi move = Ui<FdSensorScreenMoveUi>();
            Input.SimulateMousePosition(Vector3.zero);
            var blip = (FdSensorBlipUi)Blips()[playerShip];
            blip.OnBeginDrag(null);
            blip.OnEndDrag(null);
            Assert.True(Field<RectTransform>(move, "popupContainer").gameObject.activeSelf, "no move confirmation");
            Field<TMP_InputField>(move, "xInputField").text = x;
            Field<TMP_InputField>(move, "yInputField").text = y;
            Field<TMP_InputField>(move, "zInputField").text = z;
            Field<Button>(move, "confirmMoveButton").onClick.Invoke();
            Frames(30);
            return playerShip;
        }

        // J17: the ship's blip dragged on the sensor map teleports the ship there; so does the set-ship-position cue (as the
        // director types it), which also turns it.
        [Fact]
        public void ShipBlipDraggedTeleportsTheShip()
        {
            HostWithFlightDirector();
            var playerShip = DragShipBlip("120", "-40", "15");
            Assert.Equal(new Vector3(120f, 15f, -40f), playerShip.transform.position);

            FdCueManualEntryUi entry = Ui<FdCueManualEntryUi>();
            Field<TMP_InputField>(entry, "inputField").text =
                "{ \"type\": \"Helm.SetShipPosition\", \"Data\": { \"position\": { \"x\": 30, \"y\": 60, \"z\": 5 }, \"yaw\": 90, \"pitch\": 0 } }";
            Field<Button>(entry, "executeButton").onClick.Invoke();
            Frames(30);
            Assert.Equal(new Vector3(30f, 5f, 60f), playerShip.transform.position);
            Assert.Equal(90f, playerShip.transform.eulerAngles.y, 1);

            // Another blip dropped off the map while the ship's confirmation is open leaves that confirmation to the ship.
            var scout = SpawnFromTray("Scout");
            Vector3 scoutAt = scout.transform.position;
            FdSensorScreenMoveUi move = Ui<FdSensorScreenMoveUi>();
            Input.SimulateMousePosition(Vector3.zero);
            ((FdSensorBlipUi)Blips()[playerShip]).OnEndDrag(null);
            Field<TMP_InputField>(move, "xInputField").text = "300";
            Field<TMP_InputField>(move, "yInputField").text = "200";
            Field<TMP_InputField>(move, "zInputField").text = "0";
            Input.SimulateMousePosition(new Vector3(5000f, 5000f, 0f));
            ((FdSensorBlipUi)Blips()[scout]).OnEndDrag(null);
            Field<Button>(move, "confirmMoveButton").onClick.Invoke();
            Frames(30);
            Assert.Equal(new Vector3(300f, 0f, 200f), playerShip.transform.position);
            Assert.True(Vector3.Distance(scoutAt, scout.transform.position) < 50f, "the dropped-off blip moved");
        }

        // J48: a cue typed into the manual entry field runs on the ship; so does one pasted into the cue field.
        [Fact]
        public void HandTypedCueRuns()
        {
            AssignedShip ship = HostWithFlightDirector();
            var status = Last<StatusTextChangedSignal, string>();
            FdCueManualEntryUi entry = Ui<FdCueManualEntryUi>();

            Field<TMP_InputField>(entry, "inputField").text = "{ \"type\": \"Alerts.SetStatusText\", \"Data\": { \"value\": \"Docking\" } }";
            Field<Button>(entry, "executeButton").onClick.Invoke();
            Frames(5);

            Assert.Equal("Docking", status());

            // One copied from elsewhere, pasted into the cue field (Ctrl+V) and submitted, runs too.
            GUIUtility.systemCopyBuffer = "{ \"type\": \"Alerts.SetStatusText\", \"Data\": { \"value\": \"Undocking\" } }";
            Input.SimulateKey(KeyCode.LeftControl, true);
            Input.SimulateKey(KeyCode.V, true);
            Frames(2);
            Input.SimulateKey(KeyCode.V, false);
            Input.SimulateKey(KeyCode.LeftControl, false);
            Field<Button>(Ui<CueController>(), "submitButton").onClick.Invoke();
            Frames(5);
            Assert.Equal("Undocking", status());
        }

        // J48: a hotkey from FlightDirector.json and the camera-shake trigger button run their cue cards.
        [Fact]
        public void HotkeyAndTriggerButtonRunTheirCueCards()
        {
            HostWithFlightDirector(pack =>
            {
                WriteCueCard(pack, "Hotkey_Status", "[ { \"type\": \"Alerts.SetStatusText\", \"Data\": { \"value\": \"Hotkey\" } } ]");
                WriteCueCard(pack, "CameraShake", "[ { \"type\": \"Visuals.ShakeViewscreenCamera\", \"Data\": { } } ]");
                File.WriteAllText(Path.Combine(pack, "FlightDirector", "FlightDirector.json"),
                    "{ \"keyboardHotkeys\": [ { \"key\": \"F5\", \"cueCardId\": \"Hotkey_Status\" } ] }");
            });
            var status = Last<StatusTextChangedSignal, string>();
            FdConfigLoader config = Ui<FdConfigLoader>();
            Assert.True(EngineLoop.RunUntil(() => config.FlightDirectorConfig?.keyboardHotkeys?.Count == 1, 300), "FlightDirector.json not loaded");

            Input.SimulateKey(KeyCode.F5, true);
            Frames(2);
            Input.SimulateKey(KeyCode.F5, false);
            Frames(3);
            Assert.Equal("Hotkey", status());

            int shakes = 0;
            Signals.Get<ViewscreenCameraShakenSignal>().AddListener(_ => shakes++);
            Field<Button>(Ui<FdTriggerCueCardButton>(), "button").onClick.Invoke();
            Frames(3);
            Assert.Equal(1, shakes);
        }

        // Opens the first cue of a script's cue card in the cue editor, as the director double-clicks them; returns the
        // editor's property rows.
        private static List<CuePropertyUiBase> OpenCue(string script, string cueCardLabel)
        {
            FdScriptUi scriptUi = Ui<FdScriptUi>();
            var scripts = Field<UnityEngine.UI.Extensions.AutoCompleteComboBoxModified>(scriptUi, "scriptComboBox");
            scripts.SelectItemIndex(scripts.AvailableOptions.IndexOf(script));
            ScriptCueCardListItemUi card = Field<List<ScriptCueCardListItemUi>>(scriptUi, "cueCardListItems")
                .Single(c => Field<TextMeshProUGUI>(c, "label").text == cueCardLabel);
            Field<ButtonDoubleClickListener>(card, "openCueCardButton").onDoubleClick.Invoke();
            CueCardCueListItemUi cue = Field<List<CueCardCueListItemUi>>(Ui<FdCueCardUi>(), "cueListItems").First();
            Field<ButtonDoubleClickListener>(cue, "openCueButton").onDoubleClick.Invoke();
            Frames(2);
            return Field<Transform>(Ui<FdCueDataElementUiHandler>(), "container").GetComponentsInChildren<CuePropertyUiBase>().ToList();
        }

        private static T Row<T>(List<CuePropertyUiBase> rows, string key) where T : CuePropertyUiBase =>
            rows.OfType<T>().Single(r => Field<TextMeshProUGUI>(r, "keyLabel").text.StartsWith(key));

        // J48: a cue of the shipped script opened in the cue editor, its text changed there, runs with the new text.
        [Fact]
        public void EditedCueParameterRuns()
        {
            HostWithFlightDirector();
            string logged = null;
            Signals.Get<OnEventRegisteredSignal>().AddListener((id, type, value) => logged = value);

            var rows = OpenCue("Demo", "Welcome");
            Assert.Equal("Alerts.RegisterEvent", Field<TextMeshProUGUI>(Ui<FdCueUi>(), "typeLabel").text);
            Assert.Empty(Field<Transform>(Ui<FdCueDataElementUiHandler>(), "container").GetComponentsInChildren<CuePropertyErrorUi>());
            Field<TMP_InputField>(Row<CuePropertyUiStringEntry>(rows, "Value"), "inputField").onEndEdit.Invoke("Docking bay clear");
            Field<Button>(Ui<FdCueUi>(), "executeButton").onClick.Invoke();
            Frames(3);

            Assert.Equal("Docking bay clear", logged);
        }

        // J48: each kind of property editor writes its entry back into the cue; the cue card's list shows the edited cue.
        [Theory]
        [InlineData("Hyperdrive.SetHyperdriveCharge", "{ \"Value\": 0.2 }", "7", "Set Hyperdrive Charge: 1")]
        [InlineData("Scripts.SetCounter", "{ \"Id\": \"Jumps\", \"Value\": 1 }", "3", "Set Jumps Counter to 3")]
        [InlineData("Systems.SetReactorTemperature", "{ \"Value\": 50 }", "80", "Reactor Temperature: 80")]
        [InlineData("Stage.SetTimeRunning", "{ \"Value\": true }", "False", "Pause Time")]
        public void PropertyEditorsWriteIntoTheCue(string type, string data, string input, string shown)
        {
            HostWithFlightDirector(pack => File.WriteAllText(Path.Combine(pack, "Scripting", "Scripts", "Edit.json"),
                "{ \"id\": \"Edit\", \"label\": \"Edit\", \"cueCards\": [ { \"id\": \"Card\", \"label\": \"Card\", \"cues\": [ { \"type\": \"" + type + "\", \"Data\": " + data + " } ] } ] }"));

            var row = OpenCue("Edit", "Card").Single(r => Field<TextMeshProUGUI>(r, "keyLabel").text.StartsWith("Value"));
            if (row is CuePropertyUiBoolToggle)
            {
                Field<Toggle>(row, "toggle").isOn = bool.Parse(input);
            }
            else
            {
                Field<TMP_InputField>(row, "inputField").onEndEdit.Invoke(input);
            }
            Field<Button>(Ui<FdCueUi>(), "closeButton").onClick.Invoke();
            Frames(2);

            CueCardCueListItemUi cue = Field<List<CueCardCueListItemUi>>(Ui<FdCueCardUi>(), "cueListItems").Single(c => c != null);
            Assert.Equal(shown, Field<TextMeshProUGUI>(cue, "label").text);
        }

        // J32: the status text typed on the console becomes the ship's status.
        [Fact]
        public void StatusTextEntry()
        {
            HostWithFlightDirector();
            var status = Last<StatusTextChangedSignal, string>();

            Field<TMP_InputField>(Ui<FdStatusUi>(), "inputField").onEndEdit.Invoke("Condition two");
            Frames(3);

            Assert.Equal("Condition two", status());
        }

        // J32: the red alert toggle runs the shipped RedAlert cue card, which turns the ship's alert red.
        [Fact]
        public void AlertToggleRunsAlertCueCard()
        {
            HostWithFlightDirector();

            Field<Toggle>(Ui<FdAlertsUi>(), "redAlertToggle").isOn = true;
            Frames(5);

            Assert.Equal("Red", Field<string>(Ui<VALVATOR.Ship.Alerts.AlertsState>(), "alertLevel"));
        }

        // J33: an event typed on the console, of the type picked there, is registered in the ship's event log and shows on the
        // sensor map's HUD; the sensor-map toggle hides the HUD there.
        [Fact]
        public void EventSubmittedToTheLog()
        {
            AssignedShip ship = HostWithFlightDirector();
            string logged = null, loggedType = null;
            Signals.Get<OnEventRegisteredSignal>().AddListener((id, type, value) => (loggedType, logged) = (type, value));
            var onSensors = Last<ShowEventHudOnFdSensorsChangedSignal, bool>();
            FdEventHudUi hud = Ui<FdEventHudUi>();
            var mapHud = UnityEngine.Object.FindObjectsByType<ViewscreenEventHudManager>().Single(m => Field<bool>(m, "flightDirector"));
            Toggle onFdSensors = Field<Toggle>(hud, "displayOnFdSensorsToggle");
            onFdSensors.isOn = true;
            Frames(3);

            var types = Field<UnityEngine.UI.Extensions.AutoCompleteComboBoxModified>(hud, "typeComboBox");
            types.SelectItemIndex(types.AvailableOptions.IndexOf("Warning"));
            Field<TMP_InputField>(hud, "eventInputField").text = "Contact bearing 040";
            Field<Button>(hud, "submitButton").onClick.Invoke();
            Frames(3);
            Assert.Equal(("Warning", "Contact bearing 040"), (loggedType, logged));
            Assert.Contains(Field<List<ViewscreenEventHudUi>>(mapHud, "activeEventUis"), ui => Field<TextMeshProUGUI>(ui, "text").text == "CONTACT BEARING 040");

            onFdSensors.isOn = false;
            Frames(3);
            Assert.False(onSensors());
        }

        // J49: a counter of the script shows in the console's counter list; a value typed into its row sets the counter.
        [Fact]
        public void CounterRowSetsTheCounter()
        {
            HostWithFlightDirector();
            Cue.CreateAndExecute("Scripts.SetCounter", new { id = "Kills", value = 2 }, -1);
            Frames(3);
            FdCounterListItemUi row = Field<List<FdCounterListItemUi>>(Ui<FdCounterUi>(), "listItems").Single(r => r.gameObject.activeSelf);

            TMP_InputField entry = Field<TMP_InputField>(row, "valueEntry");
            entry.text = "10";
            entry.onEndEdit.Invoke(entry.text);
            Frames(3);

            int kills = -1;
            Signals.Get<RequestCounterValueSignal>().Dispatch("Kills", (found, value) => kills = value);
            Assert.Equal(10, kills);
        }

        // J36: a slot added on the console appears in its list (an empty auto-create threshold is put at 0 in its own field);
        // its quantity slider sets the count; remove takes it away.
        [Fact]
        public void InventoryAddSetQuantityAndRemove()
        {
            HostWithFlightDirector();
            var removed = Last<InventorySlotRemovedSignal, string>();
            FdInventoryUi inventory = Ui<FdInventoryUi>();

            Field<TMP_InputField>(inventory, "addIdInputField").text = "Missile";
            Field<TMP_InputField>(inventory, "addQuantityInputField").text = "3";
            Field<TMP_InputField>(inventory, "addCapacityInputField").text = "5";
            var thresholdShown = new List<string>();
            Field<TMP_InputField>(inventory, "autoCreateThresholdInputField").onValueChanged.AddListener(thresholdShown.Add);
            Field<Button>(inventory, "addButton").onClick.Invoke();
            Assert.Contains("0", thresholdShown);
            Frames(5);

            FdInventoryListItemUi row = Field<List<FdInventoryListItemUi>>(inventory, "listItems").Single(r => r.gameObject.activeSelf);
            SliderEntryWidget widget = Field<SliderEntryWidget>(row, "sliderEntryWidget");
            Assert.Equal(3f, widget.Value);

            Field<TMP_InputField>(widget, "inputField").onEndEdit.Invoke("4");
            Frames(30);
            Assert.Equal(4f, widget.Value);
            Assert.Equal(4, UnityEngine.Object.FindObjectsByType<VALVATOR.Ship.Inventory.InventoryState>().Single().GetQuantityForItemId("Missile"));

            var combo = Field<UnityEngine.UI.Extensions.AutoCompleteComboBoxModified>(inventory, "removeSlotComboBox");
            combo.SetValueWithoutNotify("Missile");
            Field<Button>(inventory, "removeButton").onClick.Invoke();
            Frames(5);
            Assert.Equal("Missile", removed());
            Assert.False(row.gameObject.activeSelf);
        }

        // J37: the console logs all connected stations in and out, sets a station's health on its row, lowers all their health
        // and puts an overlay on them.
        [Fact]
        public void CrewStationsLoginHealthAndOverlay()
        {
            AssignedShip ship = HostWithFlightDirector();
            // The Helm station connects, as its console does on joining.
            Cue.CreateAndExecute("CrewStations.SetConnected", new { station = "Helm", value = true }, ship.Id);
            var logins = new Dictionary<string, bool>();
            var health = new Dictionary<string, float>();
            var overlays = new Dictionary<string, string>();
            Signals.Get<CrewStationLoginChangedSignal>().AddListener((id, station, value) => logins[station] = value);
            Signals.Get<CrewStationHealthChangedSignal>().AddListener((id, station, value) => health[station] = value);
            Signals.Get<CrewStationOverlayChangedSignal>().AddListener((id, station, value) => overlays[station] = value);
            FdCrewUi crew = Ui<FdCrewUi>();

            Toggle login = Field<Toggle>(crew, "loginToggle");
            login.isOn = true;
            Frames(2);
            Assert.True(logins["Helm"]);
            // The station's own row: its health slider takes a percent.
            FdCrewListItemUi helm = Field<List<FdCrewListItemUi>>(crew, "crewUis").Single(row => Field<TextMeshProUGUI>(row, "crewName").text == "Helm:");
            Field<TMP_InputField>(Field<SliderEntryWidget>(helm, "healthSlider"), "inputField").onEndEdit.Invoke("60");
            Frames(30);
            Assert.Equal(60f, health["Helm"]);
            Field<Button>(crew, "decreaseHealthButton").onClick.Invoke();
            Field<Button>(crew, "moreOptionsButton").onClick.Invoke();
            Field<TMP_InputField>(crew, "inputField").onEndEdit.Invoke("Static");
            login.isOn = false;
            Frames(5);

            Assert.Equal(55f, health["Helm"]);
            Assert.Equal("Static", overlays["Helm"]);
            Assert.False(logins["Helm"]);
        }

        // J38: the systems panel sets a system's health and power, reinforces and exposes it, the repair speed (shown as the
        // ship has it), the reactor's temperature (J25) and damage absorption; its damage-all button lowers every system's health.
        [Fact]
        public void SystemsPanelDamagePowerReinforceExposeRepairSpeedAbsorption()
        {
            AssignedShip ship = HostWithFlightDirector();
            var health = new Dictionary<string, float>();
            var power = new Dictionary<string, float>();
            Signals.Get<SystemHealthPercentChangedSignal>().AddListener((id, system, value) => health[system] = value);
            Signals.Get<SystemPowerPercentChangedSignal>().AddListener((id, system, value) => power[system] = value);
            var reinforced = Last<ReinforcedSystemListChangedSignal, string>();
            var temperature = Last<ReactorTemperatureChangedSignal, float>();
            var exposed = Last<ExposedSystemListChangedSignal, string>();
            var absorption = Last<CharacterDamageAbsorptionEnabledChangedSignal, bool>();
            FdSystemsUi systems = Ui<FdSystemsUi>();
            var rows = Field<AYellowpaper.SerializedCollections.SerializedDictionary<string, FdSystemsUi.RepairListItem>>(systems, "repairListItems");
            var powerRows = Field<AYellowpaper.SerializedCollections.SerializedDictionary<string, SliderEntryWidget>>(systems, "powerSliders");

            Field<TMP_InputField>(rows["Sensors"].sliderWidget, "inputField").onEndEdit.Invoke("40");
            Field<TMP_InputField>(powerRows["Weapons"], "inputField").onEndEdit.Invoke("80");
            rows["Shields"].reinforceToggle.isOn = true;
            rows["Engines"].exposeToggle.isOn = true;
            SliderEntryWidget repairSpeed = Field<SliderEntryWidget>(systems, "repairSpeedSlider");
            Assert.Equal(0.25f, repairSpeed.Value, 2);
            Field<TMP_InputField>(repairSpeed, "inputField").onEndEdit.Invoke("0.5");
            Field<TMP_InputField>(Field<SliderEntryWidget>(systems, "reactorTemperatureSlider"), "inputField").onEndEdit.Invoke("60");
            Toggle damageAbsorption = Field<Toggle>(systems, "damageAbsorptionToggle");
            damageAbsorption.isOn = !damageAbsorption.isOn;
            Frames(40);

            Assert.InRange(health["Sensors"], 0.4f, 0.45f);
            Assert.Equal(0.8f, power["Weapons"], 2);
            Assert.Contains("Shields", reinforced());
            Assert.Contains("Engines", exposed());
            Assert.InRange(temperature(), 50f, 70f);
            var repairs = UnityEngine.Object.FindObjectsByType<VALVATOR.Ship.CrewStations.Repairs.RepairControllerBase>().Single();
            Assert.Equal(0.5f, Field<RepairsConfig>(repairs, "settings").repairAmountPerSecond, 2);
            Assert.Equal(damageAbsorption.isOn, absorption());

            // Reinforced a second time (a cue card), then switched off on the panel, the system is no longer reinforced.
            Cue.CreateAndExecute("Systems.SetReinforced", new { system = "Shields", value = true }, ship.Id);
            Frames(5);
            rows["Shields"].reinforceToggle.isOn = false;
            Frames(5);
            Assert.DoesNotContain("Shields", reinforced());

            var before = rows.ToDictionary(row => row.Key, row => row.Value.sliderWidget.Value);
            Field<Button>(systems, "damageAllSystemsButton").onClick.Invoke();
            Frames(5);
            Assert.All(before, system => Assert.True(rows[system.Key].sliderWidget.Value < system.Value, system.Key));
        }

        // J51: a snapshot saved from the console is written to the content pack and loading it restores the ship (its position
        // too) and the NPCs.
        [Fact]
        public void SaveSnapshotAndLoadItBack()
        {
            AssignedShip ship = HostWithFlightDirector();
            var status = Last<StatusTextChangedSignal, string>();
            VALVATOR.NPCs.Spawning.SpawnedObject scout = SpawnFromTray("Scout");
            Guid guid = scout.Guid;
            FdSaveLoadUi saveLoad = Ui<FdSaveLoadUi>();
            Cue.CreateAndExecute("Alerts.SetStatusText", new MultipurposeStringValueCue { value = "Before" }, ship.Id);
            var playerShip = DragShipBlip("120", "-40", "15");

            Field<Button>(saveLoad, "saveSnapshotButton").onClick.Invoke();
            Field<TMP_InputField>(saveLoad, "saveInputField").text = "fd_snapshot";
            Field<Button>(saveLoad, "confirmSaveButton").onClick.Invoke();
            string file = Path.Combine(ConfigManager.ContentPackPath, "Snapshots", "fd_snapshot.json");
            Assert.True(EngineLoop.RunUntil(() => Written(file), 300), "no snapshot file");

            Cue.CreateAndExecute("Alerts.SetStatusText", new MultipurposeStringValueCue { value = "After" }, ship.Id);
            DragShipBlip("300", "200", "-50");
            Field<Button>(saveLoad, "loadSnapshotButton").onClick.Invoke();
            Field<TMP_InputField>(saveLoad, "loadInputField").text = "fd_snapshot";
            foreach (string option in new[] { "playerShipToggle", "charactersToggle", "miscToggle" })
            {
                Field<Toggle>(saveLoad, option).isOn = true;
            }
            Field<Button>(saveLoad, "confirmLoadButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => status() == "Before", 300), "status not restored: " + status());
            // The stage is cleared and the snapshot's NPCs are spawned again.
            Assert.True(EngineLoop.RunUntil(() => VALVATOR.NPCs.Spawning.SpawnedObject.GetSpawnedObjectByGuid(guid) is { CharacterState.CharacterName: "Scout" } back
                && !ReferenceEquals(back, scout), 300), "the NPC was not brought back");
            Assert.Equal(new Vector3(120f, 15f, -40f), playerShip.transform.position);
        }

        // J51: "Load last autosave" pressed before any autosave was written loads nothing, and a snapshot saved afterwards
        // still loads.
        [Fact]
        public void ALoadBeforeAnySaveDoesNotBlockTheNextLoad()
        {
            AssignedShip ship = HostWithFlightDirector();
            var status = Last<StatusTextChangedSignal, string>();
            FdSaveLoadUi saveLoad = Ui<FdSaveLoadUi>();
            Field<Button>(saveLoad, "loadLastAutosaveButton").onClick.Invoke();
            Frames(10);

            Cue.CreateAndExecute("Alerts.SetStatusText", new MultipurposeStringValueCue { value = "Before" }, ship.Id);
            Field<Button>(saveLoad, "saveSnapshotButton").onClick.Invoke();
            Field<TMP_InputField>(saveLoad, "saveInputField").text = "fd_slot";
            Field<Button>(saveLoad, "confirmSaveButton").onClick.Invoke();
            string file = Path.Combine(ConfigManager.ContentPackPath, "Snapshots", "fd_slot.json");
            Assert.True(EngineLoop.RunUntil(() => Written(file), 300), "no snapshot file");

            Cue.CreateAndExecute("Alerts.SetStatusText", new MultipurposeStringValueCue { value = "After" }, ship.Id);
            Field<Button>(saveLoad, "loadSnapshotButton").onClick.Invoke();
            Field<TMP_InputField>(saveLoad, "loadInputField").text = "fd_slot";
            Field<Toggle>(saveLoad, "playerShipToggle").isOn = true;
            Field<Toggle>(saveLoad, "miscToggle").isOn = true;
            Field<Button>(saveLoad, "confirmLoadButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => status() == "Before", 300), "status not restored: " + status());
        }

        // Sets the hyperdrive panel up as the director does: the Frontier star map, at Home, a destination typed, the charge,
        // the prepared and bypass-checks toggles; returns the panel.
        private static FdStarMapHyperdriveUi SetUpJump(float charge, bool prepared, string destination, bool bypass)
        {
            FdStarMapHyperdriveUi hyperdrive = Ui<FdStarMapHyperdriveUi>();
            Field<TMP_InputField>(Field<SliderEntryWidget>(hyperdrive, "chargeWidget"), "inputField").onEndEdit.Invoke(charge.ToString(System.Globalization.CultureInfo.InvariantCulture));
            foreach ((string combo, string option) in new[] { ("starMapComboBox", "Frontier"), ("currentLocationComboBox", "Home") })
            {
                var comboBox = Field<UnityEngine.UI.Extensions.AutoCompleteComboBoxModified>(hyperdrive, combo);
                comboBox.SelectItemIndex(comboBox.AvailableOptions.IndexOf(option));
                Frames(20);
            }
            Field<TMP_InputField>(hyperdrive, "destinationEntry").onEndEdit.Invoke(destination);
            Field<Toggle>(hyperdrive, "preparedToggle").isOn = prepared;
            Field<Toggle>(hyperdrive, "bypassChecksToggle").isOn = bypass;
            Frames(30);
            return hyperdrive;
        }

        // J30: from the star map panel the director picks map, location and destination, charges and prepares the drive,
        // sets the jump's seconds and the preparation's tasks per crew, jumps, and exiting hyperspace runs its cue card and
        // arrives at the destination.
        [Fact]
        public void StarMapHyperdriveJumpAndExit()
        {
            HostWithFlightDirector();
            var location = Last<StarMapCurrentLocationChangedSignal, string>();
            var video = Last<PlayingVideoIdChangedSignal, string>();
            var duration = Last<HyperjumpDurationChangedSignal, float>();
            var tasksPerCrew = Last<HyperjumpPreparationTasksPerCrewChangedSignal, int>();
            FdStarMapHyperdriveUi hyperdrive = SetUpJump(1f, true, "Outpost", false);
            Field<TMP_InputField>(Field<SliderEntryWidget>(hyperdrive, "durationWidget"), "inputField").onEndEdit.Invoke("30");
            Field<TMP_InputField>(Field<SliderEntryWidget>(hyperdrive, "tasksPerCrewWidget"), "inputField").onEndEdit.Invoke("3");
            Frames(20);
            Assert.Equal(30f, duration());
            Assert.Equal(3, tasksPerCrew());

            Assert.True(Field<Button>(hyperdrive, "jumpButton").gameObject.activeSelf);
            Field<Button>(hyperdrive, "jumpButton").onClick.Invoke();
            Frames(3);
            Assert.Equal("Jumping to Outpost", Field<TextMeshProUGUI>(hyperdrive, "jumpingToLabel").text);
            Assert.True(EngineLoop.RunUntil(() => video() == "Hyperspace", 300), "no hyperspace video");
            Field<Button>(hyperdrive, "exitHyperspaceButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => location() == "Outpost", 300), "not arrived: " + location());
            Assert.Equal("Outpost", Field<TextMeshProUGUI>(hyperdrive, "currentLocationLabel").text);
            Assert.Equal(string.Empty, video()); // the ExitHyperspace cue card stops the hyperspace video
        }

        // J30: the jump button hides when the checks fail (an uncharged drive), unless they are bypassed.
        [Theory]
        [InlineData(0f, true, "Outpost", false, false)]
        [InlineData(0f, false, "Home", true, true)]
        public void JumpButtonFollowsTheChecks(float charge, bool prepared, string destination, bool bypass, bool shown)
        {
            HostWithFlightDirector();

            Assert.Equal(shown, Field<Button>(SetUpJump(charge, prepared, destination, bypass), "jumpButton").gameObject.activeSelf);
        }

        // Drags a spawn-tray character onto the sensor map and confirms it under a name; returns its blip's object. The
        // favourites tray's first character, or with an id, that character from the "Example" tray picked in the tray's menu.
        // J31: the special procedures panel starts the procedure picked, with the tasks per crew its slider sets, on the
        // logged-in stations; its complete button ends it.
        [Fact]
        public void SpecialProcedureStartsWithTheTasksPerCrewSet()
        {
            AssignedShip ship = HostWithFlightDirector();
            Cue.CreateAndExecute("CrewStations.SetConnected", new { station = "Engineering", value = true }, ship.Id);
            Frames(2);
            Field<Toggle>(Ui<FdCrewUi>(), "loginToggle").isOn = true;
            var procedure = Last<ControlCenterSpecialProcedureChangedSignal, string>();
            var tasks = Last<ControlCenterTasksChangedSignal, string>();
            FdSpecialProceduresUi procedures = Ui<FdSpecialProceduresUi>();
            Frames(2);

            Field<UnityEngine.UI.Extensions.AutoCompleteComboBoxModified>(procedures, "comboBox").SelectItemIndex(0);
            Field<Slider>(procedures, "tasksPerCrewSlider").value = 3;
            Button start = Field<Button>(procedures, "startButton");
            Assert.True(start.gameObject.activeSelf);
            start.onClick.Invoke();
            Frames(3);
            Assert.Equal("Emergency Power Reroute", procedure());
            Assert.Equal(3, Newtonsoft.Json.Linq.JArray.Parse(tasks()).Count(task => (string)task["station"] == "Engineering"));

            Field<Button>(procedures, "completeButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => string.IsNullOrEmpty(procedure()), 300), "not completed: " + procedure());
        }

        private static VALVATOR.NPCs.Spawning.SpawnedObject SpawnFromTray(string name, string id = null)
        {
            if (id != null)
            {
                Field<List<SpawnTrayMenuItemUi>>(Ui<FdSpawnTrayUi>(), "spawnTrayMenuItems")[0].Button.onClick.Invoke();
            }
            FdSpawnTrayItemUi item = Field<List<FdSpawnTrayItemUi>>(Ui<FdSpawnTrayUi>(), "spawnTrayItems").First(i => i.gameObject.activeSelf && (id == null || i.Id == id));
            FdSensorScreenSpawnUi spawn = Ui<FdSensorScreenSpawnUi>();
            Input.SimulateMousePosition(Vector3.zero);
            item.OnEndDrag(null);
            Field<TMP_InputField>(spawn, "nameInputField").text = name;
            Field<Button>(spawn, "confirmSpawnButton").onClick.Invoke();
            VALVATOR.NPCs.Spawning.SpawnedObject spawned = null;
            EngineLoop.RunUntil(() => (spawned = Blips().Keys.FirstOrDefault(o => o != null && o.CharacterState?.CharacterName == name)) != null, 300);
            return spawned;
        }

        private static Dictionary<VALVATOR.NPCs.Spawning.SpawnedObject, VALVATOR.UI.Shared.SensorBlipUiBase> Blips() =>
            Field<AYellowpaper.SerializedCollections.SerializedDictionary<VALVATOR.NPCs.Spawning.SpawnedObject, VALVATOR.UI.Shared.SensorBlipUiBase>>(Ui<FdSensorScreenUi>(), "activeBlips");

        // J39: a character dragged from the spawn tray onto the sensor map and confirmed is spawned and shows as a blip.
        [Fact]
        public void SpawnFromTrayOntoSensorMap()
        {
            HostWithFlightDirector();
            Assert.Equal("Example_Drone", Field<List<FdSpawnTrayItemUi>>(Ui<FdSpawnTrayUi>(), "spawnTrayItems").First(i => i.gameObject.activeSelf).Id);

            Assert.NotNull(SpawnFromTray("Scout"));

            // Another character dropped off the map while the drone's confirmation is open leaves that confirmation to the drone.
            Field<List<SpawnTrayMenuItemUi>>(Ui<FdSpawnTrayUi>(), "spawnTrayMenuItems")[0].Button.onClick.Invoke();
            var items = Field<List<FdSpawnTrayItemUi>>(Ui<FdSpawnTrayUi>(), "spawnTrayItems").Where(i => i.gameObject.activeSelf).ToList();
            FdSensorScreenSpawnUi spawn = Ui<FdSensorScreenSpawnUi>();
            Input.SimulateMousePosition(Vector3.zero);
            items.First(i => i.Id == "Example_Drone").OnEndDrag(null);
            Field<TMP_InputField>(spawn, "nameInputField").text = "Drone Two";
            Input.SimulateMousePosition(new Vector3(5000f, 5000f, 0f));
            items.First(i => i.Id == "Example_Fighter").OnEndDrag(null);
            Field<Button>(spawn, "confirmSpawnButton").onClick.Invoke();
            VALVATOR.NPCs.Spawning.SpawnedObject second = null;
            Assert.True(EngineLoop.RunUntil(() => (second = Blips().Keys.FirstOrDefault(o => o != null && o.CharacterState?.CharacterName == "Drone Two")) != null, 300), "not spawned");
            Assert.Equal("Example_Drone", second.CharacterState.CharacterId);
        }

        // Clicks a blip on the sensor map, as the director selects a character.
        private static void Select(VALVATOR.NPCs.Spawning.SpawnedObject spawned)
        {
            Field<Button>(Blips()[spawned], "button").onClick.Invoke();
            Frames(2);
        }

        // Right-clicks another character's blip and picks an order for the selected one from the context menu.
        private static void OrderFromContextMenu(VALVATOR.NPCs.Spawning.SpawnedObject target, string button)
        {
            Field<Template.Scripts.UI.MultiClickableButton>(Blips()[target], "multiClickableButton")
                .OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Right });
            Field<Button>(Ui<FdSensorsContextMenuUi>(), button).onClick.Invoke();
            Frames(2);
        }

        // J41: the motion panel orders a selected NPC to meander, hold position, follow the ship and sets its speed; the
        // context menu on another NPC's blip sends it to ram that one.
        [Fact]
        public void NpcMotionOrders()
        {
            HostWithFlightDirector();
            var scout = SpawnFromTray("Scout", "Example_Fighter");
            Select(scout);
            FdTargetMotionUi motion = Ui<FdTargetMotionUi>();
            Assert.True(Field<GameObject>(motion, "motionContainer").activeSelf);

            Field<Toggle>(motion, "meanderToggle").isOn = true;
            Frames(2);
            Assert.Equal(CharacterMotionStateEnum.Meander, scout.NpcMotionState.CurrentMotionState);
            Field<Toggle>(motion, "holdPositionToggle").isOn = true;
            Frames(2);
            Assert.Equal(CharacterMotionStateEnum.HoldPosition, scout.NpcMotionState.CurrentMotionState);
            Field<Slider>(motion, "normalizedSpeedSlider").value = 0.3f;
            Field<Toggle>(motion, "followToggle").isOn = true;
            Field<Button>(motion, "followShipButton").onClick.Invoke();
            Frames(2);
            Assert.Equal(CharacterMotionStateEnum.FollowShip, scout.NpcMotionState.CurrentMotionState);
            Assert.Equal(0.3f, scout.NpcMotionState.NormalizedSpeed, 2);

            var raider = SpawnFromTray("Raider");
            OrderFromContextMenu(raider, "ramButton");
            Assert.Equal(CharacterMotionStateEnum.Ram, scout.NpcMotionState.CurrentMotionState);
            Assert.Equal(raider.Id, scout.NpcMotionState.TargetId);
        }

        // J42: the combat panel sets a selected NPC's stance, sends it at the ship and makes it hostile or benign; the
        // context menu on another NPC's blip sets it to attack that one.
        [Fact]
        public void NpcCombatStanceAndAffiliation()
        {
            HostWithFlightDirector();
            var scout = SpawnFromTray("Scout", "Example_Fighter");
            Select(scout);
            FdTargetCombatUi combat = Ui<FdTargetCombatUi>();

            Field<Toggle>(combat, "holdFireToggle").isOn = true;
            Frames(2);
            Assert.Equal(CharacterCombatStateEnum.HoldFire, scout.NpcCombatState.CurrentCombatState);
            Field<Toggle>(combat, "attackToggle").isOn = true;
            Field<Button>(combat, "attackShipButton").onClick.Invoke();
            Frames(2);
            Assert.Equal(CharacterCombatStateEnum.Attack, scout.NpcCombatState.CurrentCombatState);

            Field<Button>(combat, "becomeHostileButton").onClick.Invoke();
            Frames(2);
            Assert.True(scout.NpcAffiliationState.IsHostileTowardPlayerShip());
            Field<Button>(combat, "becomeBenignButton").onClick.Invoke();
            Frames(2);
            Assert.False(scout.NpcAffiliationState.IsHostileTowardPlayerShip());

            var raider = SpawnFromTray("Raider");
            OrderFromContextMenu(raider, "attackButton");
            Assert.Equal(raider.Id, scout.NpcCombatState.TargetId);
        }

        // J43: the details, health/shields and appearance panels edit a selected NPC.
        [Fact]
        public void NpcDetailsHealthAndAppearance()
        {
            HostWithFlightDirector();
            var scout = SpawnFromTray("Scout", "Example_Fighter");
            Select(scout);
            FdTargetEditDetailsUi details = Ui<FdTargetEditDetailsUi>();
            FdTargetHealthUi health = Ui<FdTargetHealthUi>();

            Field<TMP_InputField>(details, "nameEntry").onEndEdit.Invoke("Marauder");
            Field<TMP_InputField>(details, "classificationEntry").onEndEdit.Invoke("Pirate");
            Field<TMP_InputField>(details, "labelsEntry").onEndEdit.Invoke("Pirate; Raider");
            Field<TMP_InputField>(details, "colorEntry").onEndEdit.Invoke("00FF00");
            Field<Toggle>(details, "canAttackToggle").isOn = false;
            Field<CycleProtectedSlider>(health, "healthSlider").Slider.value = 0.5f;
            Field<CycleProtectedSlider>(health, "shieldsSlider").Slider.value = 0.25f;
            Field<Toggle>(health, "damageAbsorptionToggle").isOn = true;
            Frames(10);

            Assert.Equal("Marauder", scout.CharacterState.CharacterName);
            Assert.Equal("Pirate", scout.CharacterState.Classification);
            Assert.Equal(new[] { "Pirate", "Raider" }, scout.NpcAffiliationState.Labels);
            Assert.Equal("#00FF00", scout.NpcAppearanceState.SensorSpriteColor);
            Assert.False(scout.NpcCombatState.CanAttack);
            Assert.Equal(25f, scout.NpcHealthState.Health, 1);
            Assert.Equal(5f, scout.NpcHealthState.Shields, 1);
            Assert.True(scout.NpcHealthState.DamageAbsorptionEnabled);
            Assert.Equal("Marauder Details", Field<TextMeshProUGUI>(details, "header").text);
        }

        // J40: a selected NPC is deleted from the context menu; clearing the stage (after confirming) removes the rest.
        [Fact]
        public void DeleteSelectedAndClearStage()
        {
            HostWithFlightDirector();
            FdSensorsContextMenuUi menu = Ui<FdSensorsContextMenuUi>();
            var scout = SpawnFromTray("Scout");
            SpawnFromTray("Raider");

            Field<Button>(Blips()[scout], "button").onClick.Invoke();
            Frames(2);
            Field<Button>(menu, "deleteButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => !Blips().Keys.Any(o => o != null && o.CharacterState?.CharacterName == "Scout"), 300), "Scout not deleted");

            Field<Button>(menu, "clearStageButton").onClick.Invoke();
            Field<Button>(menu, "clearStageConfirmationButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => !Blips().Keys.Any(o => o != null && !o.IsPlayerShip), 300), "stage not cleared");
        }
    }
}
