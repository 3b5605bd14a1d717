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

        // J50: a script's note shows on the console's note panel; the clear button empties it.
        [Fact]
        public void NotesFromScriptShowAndClearButtonClears()
        {
            AssignedShip ship = HostWithFlightDirector();
            FdNoteUi notes = Ui<FdNoteUi>();

            Cue.CreateAndExecute("Scripts.FlightDirectorNote", new MultipurposeStringValueCue { value = "Wait for the crew" }, ship.Id);
            Frames(3);
            Assert.Equal("Wait for the crew", Field<TextMeshProUGUI>(notes, "noteText").text);

            Field<Button>(notes, "clearButton").onClick.Invoke();
            Frames(3);
            Assert.Equal("", Field<TextMeshProUGUI>(notes, "noteText").text);
        }

        // J50: the play/pause toggles stop and restart the simulation's time.
        [Fact]
        public void PauseAndResumeTime()
        {
            HostWithFlightDirector();
            Toggle play = Field<Toggle>(Ui<FdTimeUi>(), "playToggle");
            play.isOn = true;
            Frames(2);

            play.isOn = false;
            Frames(2);
            Assert.False(TimeState.TimeRunning);

            play.isOn = true;
            Frames(2);
            Assert.True(TimeState.TimeRunning);
        }

        // J17: the helm override, throttle slider, boost and reorient controls reach the ship's helm.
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
            Field<Toggle>(Ui<FdHelmBoostUi>(), "boostToggle").isOn = true;
            Frames(10);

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

        // J17: the ship's blip dragged on the sensor map, its coordinates typed in the confirmation and confirmed, teleports
        // the ship there.
        [Fact]
        public void ShipBlipDraggedTeleportsTheShip()
        {
            HostWithFlightDirector();
            var playerShip = Blips().Keys.Single(o => o != null && o.IsPlayerShip);
            FdSensorScreenMoveUi move = Ui<FdSensorScreenMoveUi>();

            Input.SimulateMousePosition(Vector3.zero);
            var blip = (FdSensorBlipUi)Blips()[playerShip];
            blip.OnBeginDrag(null);
            blip.OnEndDrag(null);
            Assert.True(Field<RectTransform>(move, "popupContainer").gameObject.activeSelf, "no move confirmation");
            Field<TMP_InputField>(move, "xInputField").text = "120";
            Field<TMP_InputField>(move, "yInputField").text = "-40";
            Field<TMP_InputField>(move, "zInputField").text = "15";
            Field<Button>(move, "confirmMoveButton").onClick.Invoke();
            Frames(30);

            Assert.Equal(new Vector3(120f, 15f, -40f), playerShip.transform.position);
        }

        // J48: a cue typed into the manual entry field runs on the ship.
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
        }

        // J48: a hotkey from FlightDirector.json and a trigger button run their cue cards.
        [Fact]
        public void HotkeyAndTriggerButtonRunTheirCueCards()
        {
            HostWithFlightDirector(pack =>
            {
                WriteCueCard(pack, "Hotkey_Status", "[ { \"type\": \"Alerts.SetStatusText\", \"Data\": { \"value\": \"Hotkey\" } } ]");
                WriteCueCard(pack, "Button_Status", "[ { \"type\": \"Alerts.SetStatusText\", \"Data\": { \"value\": \"Button\" } } ]");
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

            FdTriggerCueCardButton trigger = Ui<FdTriggerCueCardButton>();
            Table.Set(trigger, "cueCardId", "Button_Status");
            Field<Button>(trigger, "button").onClick.Invoke();
            Frames(3);
            Assert.Equal("Button", status());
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
            Assert.Empty(rows.OfType<CuePropertyErrorUi>());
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

        // J32: the alert toggles run the alert cue cards, which set the ship's alert level.
        [Fact]
        public void AlertToggleRunsAlertCueCard()
        {
            HostWithFlightDirector(pack =>
                WriteCueCard(pack, "RedAlert", "[ { \"type\": \"Alerts.SetAlertLevel\", \"Data\": { \"value\": \"Red\" } } ]"));
            var level = Last<AlertLevelChangedSignal, string>();

            Field<Toggle>(Ui<FdAlertsUi>(), "redAlertToggle").isOn = true;
            Frames(5);

            Assert.Equal("Red", level(), ignoreCase: true);
        }

        // J33: an event typed on the console is registered in the ship's event log; the sensor-map toggle hides the HUD there.
        [Fact]
        public void EventSubmittedToTheLog()
        {
            AssignedShip ship = HostWithFlightDirector();
            string logged = null;
            Signals.Get<OnEventRegisteredSignal>().AddListener((id, type, value) => logged = value);
            var onSensors = Last<ShowEventHudOnFdSensorsChangedSignal, bool>();
            FdEventHudUi hud = Ui<FdEventHudUi>();

            Field<TMP_InputField>(hud, "eventInputField").text = "Contact bearing 040";
            Field<Button>(hud, "submitButton").onClick.Invoke();
            Toggle onFdSensors = Field<Toggle>(hud, "displayOnFdSensorsToggle");
            onFdSensors.isOn = true;
            Frames(3);
            onFdSensors.isOn = false;
            Frames(3);

            Assert.Equal("Contact bearing 040", logged);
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

        // J37: the console logs all connected stations in and out, lowers their health and puts an overlay on them.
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
            Field<Button>(crew, "decreaseHealthButton").onClick.Invoke();
            Field<Button>(crew, "moreOptionsButton").onClick.Invoke();
            Field<TMP_InputField>(crew, "inputField").onEndEdit.Invoke("Static");
            login.isOn = false;
            Frames(5);

            Assert.Equal(95f, health["Helm"]);
            Assert.Equal("Static", overlays["Helm"]);
            Assert.False(logins["Helm"]);
        }

        // J38: the systems panel sets a system's health and power, reinforces and exposes it, the repair speed (shown as the
        // ship has it) and damage absorption.
        [Fact]
        public void SystemsPanelDamagePowerReinforceExposeRepairSpeedAbsorption()
        {
            HostWithFlightDirector();
            var health = new Dictionary<string, float>();
            var power = new Dictionary<string, float>();
            Signals.Get<SystemHealthPercentChangedSignal>().AddListener((id, system, value) => health[system] = value);
            Signals.Get<SystemPowerPercentChangedSignal>().AddListener((id, system, value) => power[system] = value);
            var reinforced = Last<ReinforcedSystemListChangedSignal, string>();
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
            Toggle damageAbsorption = Field<Toggle>(systems, "damageAbsorptionToggle");
            damageAbsorption.isOn = !damageAbsorption.isOn;
            Frames(40);

            Assert.InRange(health["Sensors"], 0.4f, 0.45f);
            Assert.Equal(0.8f, power["Weapons"], 2);
            Assert.Contains("Shields", reinforced());
            Assert.Contains("Engines", exposed());
            var repairs = UnityEngine.Object.FindObjectsByType<VALVATOR.Ship.CrewStations.Repairs.RepairControllerBase>().Single();
            Assert.Equal(0.5f, Field<RepairsConfig>(repairs, "settings").repairAmountPerSecond, 2);
            Assert.Equal(damageAbsorption.isOn, absorption());
        }

        // J51: a snapshot saved from the console is written to the content pack and loading it restores the ship.
        [Fact]
        public void SaveSnapshotAndLoadItBack()
        {
            AssignedShip ship = HostWithFlightDirector();
            var status = Last<StatusTextChangedSignal, string>();
            FdSaveLoadUi saveLoad = Ui<FdSaveLoadUi>();
            Cue.CreateAndExecute("Alerts.SetStatusText", new MultipurposeStringValueCue { value = "Before" }, ship.Id);
            Frames(2);

            Field<Button>(saveLoad, "saveSnapshotButton").onClick.Invoke();
            Field<TMP_InputField>(saveLoad, "saveInputField").text = "fd_snapshot";
            Field<Button>(saveLoad, "confirmSaveButton").onClick.Invoke();
            string file = Path.Combine(ConfigManager.ContentPackPath, "Snapshots", "fd_snapshot.json");
            Assert.True(EngineLoop.RunUntil(() => File.Exists(file), 300), "no snapshot file");

            Cue.CreateAndExecute("Alerts.SetStatusText", new MultipurposeStringValueCue { value = "After" }, ship.Id);
            Frames(2);
            Field<Button>(saveLoad, "loadSnapshotButton").onClick.Invoke();
            Field<TMP_InputField>(saveLoad, "loadInputField").text = "fd_snapshot";
            foreach (string option in new[] { "playerShipToggle", "miscToggle" })
            {
                Field<Toggle>(saveLoad, option).isOn = true;
            }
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
        // jumps, and exiting hyperspace arrives at the destination.
        [Fact]
        public void StarMapHyperdriveJumpAndExit()
        {
            HostWithFlightDirector();
            var location = Last<StarMapCurrentLocationChangedSignal, string>();
            FdStarMapHyperdriveUi hyperdrive = SetUpJump(1f, true, "Outpost", false);

            Assert.True(Field<Button>(hyperdrive, "jumpButton").gameObject.activeSelf);
            Field<Button>(hyperdrive, "jumpButton").onClick.Invoke();
            Frames(3);
            Assert.Equal("Jumping to Outpost", Field<TextMeshProUGUI>(hyperdrive, "jumpingToLabel").text);
            Field<Button>(hyperdrive, "exitHyperspaceButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => location() == "Outpost", 300), "not arrived: " + location());
            Assert.Equal("Outpost", Field<TextMeshProUGUI>(hyperdrive, "currentLocationLabel").text);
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
        }

        // Clicks a blip on the sensor map, as the director selects a character.
        private static void Select(VALVATOR.NPCs.Spawning.SpawnedObject spawned)
        {
            Field<Button>(Blips()[spawned], "button").onClick.Invoke();
            Frames(2);
        }

        // J41: the motion panel orders a selected NPC to meander, hold position, follow the ship and sets its speed.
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
        }

        // J42: the combat panel sets a selected NPC's stance, sends it at the ship and makes it hostile or benign.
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
