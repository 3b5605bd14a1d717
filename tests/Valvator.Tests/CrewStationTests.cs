/*
 * Drives crew stations end to end on a hosting game instance, from the station's own UI controls
 * down to the ship's state components and back to what the screens show. OpenStation hosts a game,
 * picks the first ship found, adds the CrewStationBase scene, marks the station connected through
 * a cue and fires the init signal, then can press the login button. WithStation must run before
 * OpenStation, because it writes an extra station into the content pack's example ship file that
 * the game then loads. Clicks are simulated by invoking the Unity events on private button fields
 * reached through Table.Get, with a few frames run after each so that the effects can settle. The
 * _ship field is set by OpenStation and read by most tests and helpers after it.
 */
using System.Collections.Generic;
using System.Linq;
using deVoid.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using Valvator.Player;
using VALVATOR.Config;
using VALVATOR.NPCs.Spawning;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using VALVATOR.Ship;
using VALVATOR.UI;
using VALVATOR.UI.CrewStations;
using VALVATOR.UI.Shared;
using Xunit;

namespace Valvator.Tests
{
    // Crew stations: the host's own client plays a station, from its own UI to the ship's state and back.
    public class CrewStationTests : GameTest
    {
        /// <summary>
        /// The ship whose station is opened. It is assigned only inside OpenStation, so it stays
        /// null in tests that host without it; such tests look the ship up themselves.
        /// </summary>
        private ShipController _ship;

        // As StationSelectionUi does: the ship and station chosen, the CrewStationBase scene added, the station marked connected,
        // then CrewStationInitSignal; runs until the station's module canvases are up.
        private CrewStationUi OpenStation(string station, bool login = true)
        {
            // Hosting must come first, since the ship is looked up from the scene right after it.
            // With several ships, FindFirstObjectByType returns whichever one Unity finds first.
            Host();
            _ship = Object.FindFirstObjectByType<ShipController>();
            // The ship id and station name are stored before the additive load, matching the
            // selection flow named above.
            SessionPrefs.SetInt("Assigned Ship ID", _ship.Id);
            SessionPrefs.SetString("Assigned Crew Station", station);
            SceneManager.LoadScene("CrewStationBase", LoadSceneMode.Additive);
            // In Unity, a scene loaded with SceneManager.LoadScene finishes loading on the next
            // frame. Two frames let CrewStationBase exist before the cue and the signal below run.
            Frames(2);
            // The anonymous object is the cue's argument set, and the ship id is the cue's target.
            // Marking the station connected here comes before the init signal, in the same order
            // as the real flow.
            Cue.CreateAndExecute("CrewStations.SetConnected", new { station, value = true }, _ship.Id);
            Signals.Get<CrewStationInitSignal>().Dispatch(station);
            var ui = Object.FindFirstObjectByType<CrewStationUi>();
            // Modules() counts only canvases with a module index of zero or more. The wait is
            // capped at 120 steps of EngineLoop, and the assertion fails with the given message if
            // no canvas shows up by then.
            Assert.True(EngineLoop.RunUntil(() => Modules().Any(), 120), "module canvases not loaded");
            // Tests that check the logged-out state pass login: false and press the button
            // themselves.
            if (login)
            {
                // This reads the LoginUi from CrewStationUi's private field, then that UI's
                // private loginButton, and fires onClick as a click would.
                Table.Get<UnityEngine.UI.Button>(Table.Get<LoginUi>(ui, "loginUi"), "loginButton").onClick.Invoke();
                Frames(2);
            }
            return ui;
        }

        // Adds a crew station to the shipped example ship (in the content pack under the data root, before the start).
        private static void WithStation(string name, string modulesJson)
        {
            // This puts the pack under persistentDataPath, which is where the path below points.
            Table.ProvideContentPack();
            string path = System.IO.Path.Combine(Application.persistentDataPath, "ContentPack", "Ships", "Example_Ship.json");
            // The whole ship file is parsed, one station object is appended to its crewStations
            // array, and the file is written back.
            var ship = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(path));
            ((Newtonsoft.Json.Linq.JArray)ship["crewStations"]).Add(Newtonsoft.Json.Linq.JObject.Parse(
                "{ \"name\": \"" + name + "\", \"noStationControls\": false, \"defaultHealth\": 100, \"defaultOverlay\": \"\", \"modules\": " + modulesJson + " }"));
            // The file is overwritten in place. Each call adds one more station to the same file,
            // so calling twice with one name gives two entries.
            System.IO.File.WriteAllText(path, ship.ToString());
        }

        /// <summary>
        /// The list is ordered by ModuleIndex, but its positions are not module indices. If a
        /// module has no canvas, the entries after it move down. For example, with modules 0, 1 and
        /// 2 and no canvas for 1, the list holds index 0 then index 2, and Modules()[1] is module
        /// 2.
        /// </summary>
        private static List<StationModuleCanvasUi> Modules() =>
            Object.FindObjectsByType<StationModuleCanvasUi>(FindObjectsSortMode.None).Where(m => m.ModuleIndex >= 0).OrderBy(m => m.ModuleIndex).ToList();

        // The panel a UI shows and hides (its ShowAndHideEffect's target).
        private static GameObject Panel(Component ui) =>
            Table.Get<GameObject>(Table.Get<Template.Scripts.UI.ShowAndHideEffect>(ui, "showAndHideEffect"), "targetGameObject");

        /// <summary>
        /// The index is a list position in Modules(), not a ModuleIndex. The search also looks in
        /// inactive children, and it yields null if no such component exists.
        /// </summary>
        private static T InModule<T>(int index = 0) where T : Component => Modules()[index].GetComponentInChildren<T>(true);

        // J8
        [Fact]
        public void StationStartsWithItsModulesAndLoginShowsThem()
        {
            // Without login, the station should stand at its login panel, with its modules built
            // but not shown.
            CrewStationUi ui = OpenStation("Helm", login: false);
            HeaderUi header = Table.Get<HeaderUi>(ui, "headerUi");
            ModuleUi modules = Table.Get<ModuleUi>(ui, "moduleUi");

            // The header shows the station name in upper case, so "Helm" reads "HELM".
            Assert.Equal("HELM", Table.Get<TMPro.TextMeshProUGUI>(header, "stationNameText").text);
            Assert.Single(Modules());
            Assert.True(Panel(Table.Get<LoginUi>(ui, "loginUi")).activeSelf);
            Assert.False(Panel(modules).activeSelf);
            // The logged-in flag is read from the ship's crew station state, not from the UI, so
            // the test checks both sides of the login.
            Assert.False(_ship.CrewStationState.GetStationDetailsByName("Helm").loggedIn);

            // Pressing the same button that OpenStation presses, after the first checks, shows the
            // switch from login panel to modules.
            Table.Get<UnityEngine.UI.Button>(Table.Get<LoginUi>(ui, "loginUi"), "loginButton").onClick.Invoke();
            Frames(2);

            Assert.True(_ship.CrewStationState.GetStationDetailsByName("Helm").loggedIn);
            Assert.False(Panel(Table.Get<LoginUi>(ui, "loginUi")).activeSelf);
            Assert.True(Panel(modules).activeSelf);
        }
    
        // A character spawned by the stage cue (cue axes: x, y across, z up), as the flight director spawns one.
        private static SpawnedObject Spawn(string id, Vector3 position)
        {
            // The count taken before the cue is how the wait below can tell that a new object has
            // appeared.
            int before = SpawnedObject.AllSpawnedObjects.Count;
            // The Vector3's x, y and z are passed as named fields in the cue's own axes. For
            // example, (0, 500, 0) places the character 500 units across and at the ship's height.
            Cue.CreateAndExecute("Stage.SpawnCharacter", new { ids = new[] { id }, position = new { position.x, position.y, position.z } }, -1);
            // The cue targets -1 rather than a ship id. The wait is capped at 60 steps of
            // EngineLoop.
            Assert.True(EngineLoop.RunUntil(() => SpawnedObject.AllSpawnedObjects.Count > before, 60), "no NPC spawned");
            Frames(3);
            // This takes the newest entry, assuming the spawned character is appended last to
            // AllSpawnedObjects.
            return SpawnedObject.AllSpawnedObjects.Last();
        }

        // Clicks the contact's blip on a module's sensor screen.
        private static void ClickBlip(int module, SpawnedObject target)
        {
            // The search takes in inactive blips but keeps only active ones whose private
            // TargetSpawnedObject is the given contact. Single throws if there is no such blip or
            // more than one, so the contact must already be on that module's screen.
            SensorBlipUiBase blip = Modules()[module].GetComponentsInChildren<SensorBlipUiBase>(true)
                .Single(b => b.gameObject.activeSelf && Table.Get<SpawnedObject>(b, "TargetSpawnedObject") == target);
            // The click goes through the blip's private button, as a tap on the blip does.
            Table.Get<UnityEngine.UI.Button>(blip, "button").onClick.Invoke();
            Frames(2);
        }

        // J8
        [Fact]
        public void ModuleTabsSwitchTheShownModule()
        {
            // The Tactical station is expected to have exactly two module canvases, with the first
            // one shown after login.
            CrewStationUi ui = OpenStation("Tactical");
            HeaderUi header = Table.Get<HeaderUi>(ui, "headerUi");
            Assert.Equal(2, Modules().Count);
            Assert.True(Table.Get<Canvas>(Modules()[0], "canvas").enabled);

            // Tab buttons are indexed in module order, so index 1 is the second module.
            header.ModuleButtons[1].Button.onClick.Invoke();
            Frames(2);

            // Switching tabs disables the old module's Canvas rather than deactivating its
            // GameObject, so the test reads canvas.enabled.
            Assert.False(Table.Get<Canvas>(Modules()[0], "canvas").enabled);
            Assert.True(Table.Get<Canvas>(Modules()[1], "canvas").enabled);
            Assert.Equal("SENSORS", Table.Get<TMPro.TextMeshProUGUI>(header, "selectedModuleText").text);
        }
    
        // J8: a module that the console has no canvas for leaves its own tab empty; the modules after it keep their tabs.
        [Fact]
        public void AModuleTheConsoleLacksLeavesTheOtherTabsTheirModules()
        {
            // This sets up three modules in the order Navigation, Radar, Weapons, which gives them
            // module indices 0, 1 and 2.
            WithStation("Gunnery", "[ { \"id\": \"Navigation\", \"label\": \"Navigation\" }, { \"id\": \"Radar\", \"label\": \"Radar\" }, " +
                "{ \"id\": \"Weapons\", \"label\": \"Weapons\" } ]");
            CrewStationUi ui = OpenStation("Gunnery");
            HeaderUi header = Table.Get<HeaderUi>(ui, "headerUi");

            // The third tab is pressed. One module before it has no canvas, so this tab's position
            // and the canvas list no longer line up.
            header.ModuleButtons[2].Button.onClick.Invoke();
            Frames(2);

            Assert.False(Table.Get<Canvas>(Modules()[0], "canvas").enabled);
            // The canvas is found by ModuleIndex == 2, because Modules()[2] may not exist when an
            // earlier module is missing.
            Assert.True(Table.Get<Canvas>(Modules().Single(m => m.ModuleIndex == 2), "canvas").enabled);
            Assert.Equal("WEAPONS", Table.Get<TMPro.TextMeshProUGUI>(header, "selectedModuleText").text);
        }
    
        // J32: the alert level and status text that a cue sets show on the station's header: its strips and buttons take the
        // alert colour, the ticker runs the status.
        [Fact]
        public void HeaderShowsTheAlertLevelAndStatusText()
        {
            CrewStationUi ui = OpenStation("Helm");
            HeaderUi header = Table.Get<HeaderUi>(ui, "headerUi");

            // Both cues target the ship. The alert level is passed by name.
            Cue.CreateAndExecute("Alerts.SetAlertLevel", new { value = "Red" }, _ship.Id);
            Cue.CreateAndExecute("Alerts.SetStatusText", new { value = "Under Attack" }, _ship.Id);
            Frames(3);

            // These are the header's private strip images. NotEmpty guards the All check below,
            // which would pass with no strips at all.
            var strips = Table.Get<UnityEngine.UI.Image[]>(header, "alertImages");
            Assert.NotEmpty(strips);
            // Color.red is compared exactly, so any tint or fade still running after three frames
            // would fail the test.
            Assert.All(strips, strip => Assert.Equal(Color.red, strip.color));
            Assert.Equal(Color.red, Table.Get<PolygonButton>(header, "helpButton").GetComponent<UnityEngine.UI.Image>().color);
            // The ticker's leading text is the status upper-cased, so "Under Attack" reads "UNDER
            // ATTACK".
            Assert.Equal("UNDER ATTACK", Table.Get<TMPro.TextMeshProUGUI>(Table.Get<TickerTape>(header, "statusTicker"), "leadingText").text);
        }

        // J18
        [Fact]
        public void SensorScreenShowsContactsAndRangeRingAndSelectsABlip()
        {
            // Tactical's second module (list position 1) holds the sensors.
            CrewStationUi ui = OpenStation("Tactical");
            SpawnedObject drone = Spawn("Example_Drone", new Vector3(0f, 500f, 0f));
            // OperationsSensors is the component that holds the selected contact. It is read after
            // the click to confirm the selection.
            var sensors = InModule<VALVATOR.Ship.CrewStations.Navigation.OperationsSensors>(1);
            var ring = Table.Get<UnityEngine.UI.Image>(InModule<VALVATOR.UI.CrewStations.Navigation.OutOfRangeIndicatorUi>(1), "sensorRangeIndicator");
            // Thirty frames let the range ring and the blips update before anything is read.
            Frames(30);

            // Sensors run on 50 % power: half the range is reached.
            Assert.Equal(0.5f, ring.material.GetFloat("_InnerRadius"), 2);
            // Selecting the blip makes the drone the sensors' selected object.
            ClickBlip(1, drone);

            Assert.Same(drone, sensors.SelectedObject);
            var details = InModule<VALVATOR.UI.CrewStations.Sensors.SensorsTargetDetailsUi>(1);
            // A contact not yet identified shows the unidentified part of the details panel.
            Assert.True(Table.Get<GameObject>(details, "unidentifiedContainer").activeSelf);
        }

        // J19
        [Fact]
        public void OperationsIdentifiesAndDeepScansTheSelectedContact()
        {
            OpenStation("Tactical");
            SpawnedObject drone = Spawn("Example_Drone", new Vector3(0f, 500f, 0f));
            // These frames give the blip time to appear before ClickBlip looks for it.
            Frames(5);
            ClickBlip(1, drone);
            var details = InModule<VALVATOR.UI.CrewStations.Sensors.SensorsTargetDetailsUi>(1);

            // Identify must come before deep scan here. The test checks each step's flag on the
            // drone and its panel in turn.
            Table.Get<HexButton>(details, "identifyButton").onClick.Invoke();
            Frames(5);
            // IdentifiedBy and DeepScannedBy hold ship ids, and this ship's id must be in each
            // after the matching press.
            Assert.Contains(_ship.Id, drone.CharacterState.IdentifiedBy);
            Assert.True(Table.Get<GameObject>(details, "identifiedContainer").activeSelf);

            Table.Get<HexButton>(details, "deepScanButton").onClick.Invoke();
            Frames(5);
            Assert.Contains(_ship.Id, drone.CharacterState.DeepScannedBy);
            Assert.True(Table.Get<GameObject>(details, "deepScannedContainer").activeSelf);

            // The highlight switch shows the contact's name on the viewscreen.
            Flip(InModule<VALVATOR.UI.CrewStations.Sensors.SensorsViewscreenHudUi>(1), "targetOnViewscreenSwitch");
            // The viewscreen HUD is found in the scene, not in the module. It shows the character
            // name in upper case.
            Assert.Equal(drone.CharacterState.CharacterName.ToUpper(), Table.Get<TMPro.TextMeshProUGUI>(Object.FindFirstObjectByType<ViewscreenSensorHud>(), "targetName").text);
        }

        // J20: the missile tails the contact flying away and hits it.
        [Fact]
        public void WeaponsFireAtTheSelectedContactUsesAmmoAndDamagesIt()
        {
            OpenStation("Tactical");
            // The fighter is spawned 300 units across at the ship's height.
            SpawnedObject fighter = Spawn("Example_Fighter", new Vector3(0f, 300f, 0f));
            // This sends the fighter toward a point 5000 units up in the cue's axes, so it flies
            // away while the missile is in flight.
            Cue.CreateAndExecute("Character.SetMotionState", new { state = "PointGoalNavigation", Point = new { x = 0f, y = 0f, z = 5000f } }, fighter.Id);
            Frames(5);
            // The weapons module is at list position 0 on the Tactical station.
            ClickBlip(0, fighter);
            var fire = InModule<VALVATOR.UI.CrewStations.Weapons.FireButtonUi>(0);
            var button = Table.Get<HexHoldButton>(fire, "fireButton");
            // The fighter's health is taken before firing, so any hit shows up as a drop below
            // this value.
            float health = ((VALVATOR.NPCs.NpcHealthState)fighter.CharacterHealthState).Health;

            var ammo = InModule<VALVATOR.UI.CrewStations.Weapons.WeaponsAmmoUi>(0);
            // The launcher has to show a full load of 10 before firing. The wait is capped at 600
            // steps.
            Assert.True(EngineLoop.RunUntil(() => Table.Get<int>(ammo, "currentAmmo") == 10, 600), "the launcher was not loaded");
            // The fire control is a hold button: it is pressed down, held for 90 frames, then
            // released.
            button.Button.onPointerDown.Invoke();
            Frames(90);
            button.Button.onPointerUp.Invoke();

            // One hold fires one missile, so the count goes from 10 to 9.
            Assert.Equal(9, Table.Get<int>(ammo, "currentAmmo"));
            // Unity's overloaded == treats a destroyed object as null, so a fighter destroyed by
            // the hit also counts. The || stops the health from being read on a destroyed fighter.
            Assert.True(EngineLoop.RunUntil(() => fighter == null || ((VALVATOR.NPCs.NpcHealthState)fighter.CharacterHealthState).Health < health, 600), "the fighter was not hit");
        }
    
        /// <summary>
        /// This is looked up on each use and needs _ship to be set, so OpenStation must run first.
        /// </summary>
        private VALVATOR.Motion.HelmState Helm => _ship.GetComponent<VALVATOR.Motion.HelmState>();

        // Presses a hex button as a click on its polygon does.
        private static void Press(Component ui, string button)
        {
            // The click goes to the HexButton's inner polygonButton, not to the HexButton's own
            // event. Three frames follow so the press reaches the ship state.
            Table.Get<PolygonButton>(Table.Get<HexButton>(ui, button), "polygonButton").onClick.Invoke();
            Frames(3);
        }

        // J15
        [Fact]
        public void HelmThrottleIsClampedToEnginePowerAndMovesTheShip()
        {
            OpenStation("Helm");
            var throttle = InModule<VALVATOR.UI.CrewStations.Navigation.NavigationThrottleUi>();
            // The plain Unity Slider inside the CycleProtectedSlider is written directly. Its
            // value setter raises onValueChanged, as a drag would.
            var slider = Table.Get<CycleProtectedSlider>(throttle, "throttleSlider").Slider;
            Vector3 start = _ship.transform.position;
            // These frames let the helm screen settle before the throttle is moved, so the move is
            // measured from a steady start.
            Frames(30);

            // 0.8 is asked for. The check below expects both the helm state and the slider to read
            // 0.5, so the cap is written back onto the UI as well.
            slider.value = 0.8f;
            Frames(60);

            // Engines run on 50 % power: the throttle stops at half.
            Assert.Equal(0.5f, Table.Get<float>(Helm, "helmThrottle"), 2);
            Assert.Equal(0.5f, slider.value, 2);
            // The ship's position is taken at the start, and a shift of more than one unit counts
            // as moving.
            Assert.True(Vector3.Distance(start, _ship.transform.position) > 1f, "the ship did not move");
        }

        // J15
        [Fact]
        public void OnscreenJoystickSteersTheShip()
        {
            OpenStation("Helm");
            var joystick = InModule<Template.UI.OnscreenJoystick>();
            var background = Table.Get<RectTransform>(joystick, "background");

            // The pointer event carries no EventSystem. It is placed 50 units right of the
            // joystick background's position, with no vertical offset.
            joystick.OnPointerDown(new UnityEngine.EventSystems.PointerEventData(null) { position = (Vector2)background.position + new Vector2(50f, 0f) });
            Frames(30);

            // After thirty frames the horizontal helm input is expected above 0.9, close to full
            // right.
            Assert.True(Table.Get<float>(Helm, "helmHorizontal") > 0.9f);
        }

        // J16
        [Fact]
        public void HelmButtonsBoostReorientAndShowGuidance()
        {
            OpenStation("Helm");
            var buttons = InModule<VALVATOR.UI.CrewStations.Navigation.NavigationButtonsUi>();
            var throttle = InModule<VALVATOR.UI.CrewStations.Navigation.NavigationThrottleUi>();

            Press(buttons, "boostButton");
            // Boost is checked on both sides: the helm's private flag, and the throttle's boost
            // background image.
            Assert.True(Table.Get<bool>(Helm, "boosting"));
            Assert.True(Table.Get<UnityEngine.UI.Image>(throttle, "boostingThrottleBackground").enabled);

            Press(buttons, "reorientButton");
            // Reorienting is a public property, unlike the private fields read above.
            Assert.True(Helm.Reorienting);

            // Guidance to the selected contact: the viewscreen shows a marker flying from the ship to it.
            SpawnedObject drone = Spawn("Example_Drone", new Vector3(0f, 500f, 0f));
            // On the Helm station the sensor blips are on module 0, the only module it has.
            ClickBlip(0, drone);
            Press(buttons, "guidanceButton");
            // The marker is the first LocalProjectileController in the scene. Its name ties it to
            // the selected contact.
            var marker = Object.FindFirstObjectByType<VALVATOR.NPCs.Combat.LocalProjectileController>();
            Assert.NotNull(marker);
            Assert.Equal("Guidance to " + drone.CharacterState.CharacterName, marker.name);
        }
    
        // J15
        [Fact]
        public void HardwareHelmOnTheHostSteersWithKeysAndAxes()
        {
            // This preference is set before hosting, and the test then expects a scene named
            // "Helm" to be loaded on the host. OpenStation is not used, so _ship stays unset and
            // the helm state is looked up locally.
            PlayerPrefs.SetInt("Server Module Hardware Helm", 1);
            Host();
            Assert.True(SceneManager.GetSceneByName("Helm").isLoaded);
            var helm = Object.FindFirstObjectByType<ShipController>().GetComponent<VALVATOR.Motion.HelmState>();

            // The horizontal axis is held at full right and the Equals key is held down. Twenty
            // frames later, the horizontal input must be exactly 1 and the throttle above 0.2.
            Input.SimulateAxis("Horizontal", 1f);
            Input.SimulateKey(KeyCode.Equals, true);
            Frames(20);

            Assert.Equal(1f, Table.Get<float>(helm, "helmHorizontal"));
            Assert.True(Table.Get<float>(helm, "helmThrottle") > 0.2f);
        }
    
        // J34: the briefing and a new objective show as pending; the objective the FD marks complete shows as completed.
        [Fact]
        public void MissionModuleShowsBriefingAndObjectives()
        {
            // The Flight Director module is switched on before hosting so that its dashboard,
            // which the objective's completion toggle comes from, exists in the scene.
            PlayerPrefs.SetInt("Server Module Flight Director", 1);
            WithStation("Captain", "[ { \"id\": \"Mission\", \"label\": \"Mission\" } ]");
            OpenStation("Captain");
            var mission = InModule<VALVATOR.UI.CrewStations.Missions.MissionUi>();

            Cue.CreateAndExecute("Mission.SetMissionBriefing", new { value = "Escort the convoy" }, _ship.Id);
            // The objective is named by its id. The station shows it in upper case, while the
            // director's row below keeps its original case.
            Cue.CreateAndExecute("Mission.AddObjective", new { id = "Meet the convoy" }, _ship.Id);
            Frames(5);

            Assert.Equal("ESCORT THE CONVOY", Table.Get<TMPro.TextMeshProUGUI>(mission, "missionBriefing").text);
            var rows = Table.Get<List<VALVATOR.UI.CrewStations.Mission.MissionObjectiveListItemUi>>(mission, "objectiveListItemUis");
            // Rows are kept in a private list. Only the active row whose pending text is the
            // objective counts, and Single throws if none or several match.
            var row = rows.Single(r => r.gameObject.activeSelf && Table.Get<TMPro.TextMeshProUGUI>(r, "pendingText").text == "MEET THE CONVOY");
            Assert.True(Table.Get<TMPro.TextMeshProUGUI>(row, "pendingText").gameObject.activeSelf);

            var fdRow = Object.FindObjectsByType<VALVATOR.FlightDirector.UI.Dashboard.FdMissionObjectiveListItemUi>(FindObjectsSortMode.None)
                .Single(r => r.gameObject.activeSelf && Table.Get<TMPro.TextMeshProUGUI>(r, "label").text == "Meet the convoy");
            // Unity's Toggle.isOn setter raises onValueChanged, so this acts like the director
            // ticking the box.
            Table.Get<UnityEngine.UI.Toggle>(fdRow, "completedToggle").isOn = true;
            Frames(5);
            // The same row switches from its pending text to its completed text.
            Assert.True(Table.Get<TMPro.TextMeshProUGUI>(row, "completedText").gameObject.activeSelf);
        }

        // J8: a station that joins shows what the ship held before it: the mission briefing and where the ship is on the star map.
        [Fact]
        public void AJoiningStationShowsTheBriefingAndTheShipsLocation()
        {
            // No briefing cue is run, so the Mission module shows its stand-by text.
            WithStation("Captain", "[ { \"id\": \"Mission\", \"label\": \"Mission\" }, { \"id\": \"Hyperdrive\", \"label\": \"Hyperdrive\" } ]");
            OpenStation("Captain");

            Assert.Equal("STAND BY FOR MISSION BRIEFING", Table.Get<TMPro.TextMeshProUGUI>(InModule<VALVATOR.UI.CrewStations.Missions.MissionUi>(0), "missionBriefing").text);
            // The location UIs are looked for among active children only. The ?. skips any without
            // a location, and Single requires exactly one with the id "Home".
            var home = InModule<VALVATOR.UI.CrewStations.Hyperdrive.StarMapUi>(1).GetComponentsInChildren<VALVATOR.UI.CrewStations.Hyperdrive.StarMapLocationUi>()
                .Single(l => Table.Get<VALVATOR.CoreTypes.Universe.Location>(l, "_location")?.id == "Home");
            // The indicator's own active flag marks the ship's current location.
            Assert.True(Table.Get<GameObject>(home, "youAreHereIndicator").activeSelf);
        }

        // J59
        [Fact]
        public void WebViewModuleLoadsItsConfiguredPage()
        {
            // AbsoluteUri turns the local path into a file URI. The module's url setting is
            // compared to this exact string.
            string page = System.IO.Path.Combine(DataRoot, "status.html"), url = new System.Uri(page).AbsoluteUri;
            WithStation("Science", "[ { \"id\": \"WebView\", \"label\": \"Web\", \"settings\": { \"url\": \"" + url + "\", \"helpText\": \"Ship status\" } } ]");
            // The page is written after the ship file is edited but before the station opens, so
            // it exists when the module loads it.
            System.IO.File.WriteAllText(page, "<html><body>Ship status</body></html>");
            OpenStation("Science");
            var web = InModule<VALVATOR.UI.CrewStations.WebView.WebViewUi>();
            // Ten frames give the embedded web view time to load before its URL and panels are
            // read.
            Frames(10);

            var view = Table.Get<Vuplex.WebView.CanvasWebViewPrefab>(web, "canvasWebViewPrefab");
            Assert.Equal(url, view.WebView.Url);
            Assert.True(Panel(web).activeSelf, "the page is not shown");
            // Once the page is shown, the loading indicator is expected to be hidden.
            Assert.False(Table.Get<GameObject>(web, "loadingIndicator").activeSelf);
            // The module's help text comes from its settings and is shown upper-cased.
            Assert.Equal("SHIP STATUS", Table.Get<TMPro.TextMeshProUGUI>(web, "helpText").text);
        }
    
        // Flips a switch as a click on its button does.
        private static void Flip(Component ui, string flipSwitch)
        {
            // The click goes to the FlipSwitch's inner button, and three frames follow so the new
            // position can reach the ship.
            Table.Get<UnityEngine.UI.Button>(Table.Get<FlipSwitch>(ui, flipSwitch), "button").onClick.Invoke();
            Frames(3);
        }

        // J22
        [Fact]
        public void DefenseRaisesShieldsAndEngagesStealth()
        {
            WithStation("Defense", "[ { \"id\": \"Defense\", \"label\": \"Defense\" } ]");
            OpenStation("Defense");
            var defense = _ship.GetComponent<VALVATOR.Ship.Defense.DefenseState>();
            var shields = InModule<VALVATOR.UI.CrewStations.Defense.ShieldsUi>();
            var stealth = InModule<VALVATOR.UI.CrewStations.Defense.StealthUi>();

            Flip(shields, "shieldSwitch");
            // The shield state is read from the ship's DefenseState, and the equalize button
            // appears only with shields up.
            Assert.True(Table.Get<bool>(defense, "shieldsUp"));
            Assert.True(Table.Get<HexButton>(shields, "equalizeButton").gameObject.activeSelf);

            // A tap on the lower part of the shield picture reinforces the rear quadrant.
            Assert.True(EngineLoop.RunUntil(() => Table.Get<int>(defense, "backShields") > 0, 120), "the shields were not shared out");
            int rear = Table.Get<int>(defense, "backShields");
            var shieldButton = Table.Get<VALVATOR.UI.CrewStations.Defense.ShieldButtonPointerRelay>(shields, "shieldButton");
            // A point 25 local units below the button's pivot is turned into world space. Its x
            // and y are then used as the pointer's position.
            Vector3 tap = shieldButton.transform.TransformPoint(new Vector3(0f, -25f, 0f));
            shieldButton.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null) { position = new Vector2(tap.x, tap.y) });
            Frames(30);
            Assert.True(Table.Get<int>(defense, "backShields") > rear);

            // Stealth needs charges in the ship's inventory: a slot with 2 charges out of a
            // capacity of 5 is added first.
            Cue.CreateAndExecute("Inventory.AddSlot", new { id = "StealthCharge", quantity = 2, capacity = 5 }, _ship.Id);
            Frames(3);
            Flip(stealth, "stealthSwitch");
            Assert.True(Table.Get<bool>(defense, "stealthOn"));
        }

        // J22: the last stealth charge cloaks the ship for the charge's whole time (120 s), then stealth goes off.
        [Fact]
        public void StealthRunsOnItsLastChargeUntilItsTimeIsUp()
        {
            WithStation("Defense", "[ { \"id\": \"Defense\", \"label\": \"Defense\" } ]");
            OpenStation("Defense");
            var defense = _ship.GetComponent<VALVATOR.Ship.Defense.DefenseState>();
            // Only one charge is given, so engaging stealth empties the slot.
            Cue.CreateAndExecute("Inventory.AddSlot", new { id = "StealthCharge", quantity = 1, capacity = 5 }, _ship.Id);
            Frames(3);

            Flip(InModule<VALVATOR.UI.CrewStations.Defense.StealthUi>(), "stealthSwitch");
            Frames(60);
            // The charge is used up when stealth engages, yet stealth must stay on afterwards.
            Assert.Equal(0, _ship.GetComponent<VALVATOR.Ship.Inventory.InventoryState>().GetQuantityForItemId("StealthCharge"));
            Assert.True(Table.Get<bool>(defense, "stealthOn"), "the last charge did not cloak the ship");

            // Time.timeScale is Unity's global scale for game time. At 60, each frame moves game
            // time 60 times further, so the charge's run can end within the frames that follow.
            Time.timeScale = 60f;
            Frames(125);
            Assert.False(Table.Get<bool>(defense, "stealthOn"));
        }

        // J23: a hit while the Defense screen is open flashes on the ship image and damages the ship's systems.
        [Fact]
        public void AHitFlashesOnTheDefenseScreenAndDamagesSystems()
        {
            WithStation("Defense", "[ { \"id\": \"Defense\", \"label\": \"Defense\" } ]");
            OpenStation("Defense");
            var health = _ship.GetComponent<VALVATOR.Ship.Systems.SystemHealthController>();
            // This adds up the health percent of each system in the controller's private
            // supportedSystems list, and it is worked out afresh on each call. A drop in the sum
            // means at least one system took damage.
            float Total() => Table.Get<List<string>>(health, "supportedSystems").Sum(health.GetHealthPercentForSystem);
            float before = Total();
            SpawnedObject fighter = Spawn("Example_Fighter", new Vector3(0f, 300f, 0f));

            // The fighter is the cue's target, and the anonymous object's Id names the ship as its
            // victim.
            Cue.CreateAndExecute("Character.SetCombatState", new { state = "Attack", Id = _ship.Id }, fighter.Id);

            // The wait allows up to 900 steps for the fighter to close in and hit.
            Assert.True(EngineLoop.RunUntil(() => Total() < before, 900), "the ship's systems took no damage");
            // Only the first hit effect in the private list is read.
            var flash = Table.Get<List<ParticleSystem>>(InModule<VALVATOR.UI.CrewStations.Defense.ShieldsUi>(), "hitEffects")[0];
            Assert.InRange(flash.main.startSize.constantMin, 20f, 40f); // the flash was sized for the hit and played
        }

        // J21
        [Fact]
        public void TractorBeamLocksOnTheSelectedContact()
        {
            WithStation("Tractor", "[ { \"id\": \"TractorBeam\", \"label\": \"Tractor Beam\" } ]");
            OpenStation("Tractor");
            // The beam needs charges aboard, so two are added before firing.
            Cue.CreateAndExecute("Inventory.AddSlot", new { id = "TractorBeamCharge", quantity = 2, capacity = 5 }, _ship.Id);
            // The drone is spawned 200 units across. The beam's length is checked against the live
            // distance, not against this figure.
            SpawnedObject drone = Spawn("Example_Drone", new Vector3(0f, 200f, 0f));
            Frames(5);
            ClickBlip(0, drone);
            var fire = Table.Get<HexHoldButton>(InModule<VALVATOR.UI.CrewStations.TractorBeam.TractorBeamFireButtonUi>(), "fireButton");
            var tractor = _ship.GetComponent<VALVATOR.Ship.TractorBeam.TractorBeamState>();

            // The hold button is pressed and kept down with no release. The 150 frames let the
            // beam lock on and start towing.
            fire.Button.onPointerDown.Invoke();
            Frames(150);

            Assert.Equal(drone.Id, Table.Get<int>(tractor, "currentTargetId"));
            // The viewscreen shows the beam, reaching from the ship to the contact.
            var beam = Table.Get<Transform>(_ship.GetComponentInChildren<VALVATOR.Ship.TractorBeam.TractorBeamVisualController>(), "visuals");
            Assert.True(beam.gameObject.activeSelf);
            float distance = Vector3.Distance(beam.position, drone.transform.position);
            // The beam's z scale must be within 10 units of the current distance. For example, at
            // a distance of 190, anything from 180 to 200 passes.
            Assert.InRange(beam.localScale.z, distance - 10f, distance + 10f); // the beam's front follows the towed contact closely
        }
    
        // J24
        [Fact]
        public void ReactorSliderAllocatesPowerToASystem()
        {
            WithStation("Power", "[ { \"id\": \"Reactor\", \"label\": \"Reactor\" } ]");
            OpenStation("Power");
            var reactor = InModule<VALVATOR.UI.CrewStations.Reactor.ReactorUi>();
            var power = Object.FindFirstObjectByType<VALVATOR.Ship.Systems.PowerController>();
            // The reactor keeps its system rows in a private dictionary keyed by system name. Each
            // row holds a labelled slider and an offline indicator.
            var systems = Table.Get<System.Collections.IDictionary>(reactor, "poweredSystems");
            var sensorsSlider = Table.Get<LabeledPercentSlider>(systems["Sensors"], "labeledSlider").Slider;

            // Setting the value raises the slider's onValueChanged. After 40 frames, the power
            // controller must report the same 0.8 for Sensors.
            sensorsSlider.value = 0.8f;
            Frames(40);

            Assert.Equal(0.8f, power.GetPowerPercentForSystem("Sensors"), 2);
            // A system given power is expected to hide its offline indicator.
            Assert.False(Table.Get<GameObject>(systems["Sensors"], "offlineIndicator").activeSelf);
        }
    
        // J27
        [Fact]
        public void CallsTuneToAContactAndHailIt()
        {
            // The Flight Director module is switched on before hosting, because the director's
            // calls panel is used to answer the call.
            PlayerPrefs.SetInt("Server Module Flight Director", 1);
            WithStation("Comms", "[ { \"id\": \"Communications\", \"label\": \"Communications\" } ]");
            OpenStation("Comms");
            SpawnedObject fighter = Spawn("Example_Fighter", new Vector3(0f, 400f, 0f));
            var calls = InModule<VALVATOR.UI.CrewStations.Communications.CallsUi>();
            // The spectrum keeps a private dictionary keyed by character id. The fighter's entry
            // shows up once its signal is picked up, with the wait capped at 120 steps.
            Assert.True(EngineLoop.RunUntil(() => Table.Get<System.Collections.IDictionary>(calls, "spectrumPositions").Contains(fighter.Id), 120), "no comm signal");
            // The fighter is marked as identified by this ship through a cue on the fighter,
            // before its spike position is read.
            Cue.CreateAndExecute("Character.SetIdentifiedBy", new { id = _ship.Id, value = true }, fighter.Id);
            // Each dictionary value holds a private position on the spectrum. That value is the
            // drag target.
            float target = Table.Get<float>(Table.Get<System.Collections.IDictionary>(calls, "spectrumPositions")[fighter.Id], "position");

            // Drag the spectrum until the contact's spike is centred (a fifth of the spectrum spans the 100-pixel strip).
            var spectrum = Table.Get<VALVATOR.UI.CrewStations.Communications.SignalSpectrumController>(calls, "signalSpectrumController");
            // The horizontal delta is the gap between the spike and the centre, times 500. For
            // example, a spike at 0.6 with the centre at 0.5 gives a drag of 50.
            var drag = new UnityEngine.EventSystems.PointerEventData(null) { delta = new Vector2((target - spectrum.GetCenterPosition()) * 500f, 0f) };
            // One event serves as begin, drag and end, so the whole delta is applied in a single
            // drag step.
            spectrum.OnBeginDrag(drag);
            spectrum.OnDrag(drag);
            spectrum.OnEndDrag(drag);
            Press(calls, "callButton");
            Frames(30);

            var comms = _ship.GetComponent<VALVATOR.Ship.Communications.CommunicationsState>();
            // The call status is stored as an int, so the enum is cast for the comparison.
            Assert.Equal((int)VALVATOR.CoreTypes.CallStatus.Outgoing, Table.Get<int>(comms, "callStatus"));
            Assert.True(Table.Get<GameObject>(calls, "outgoingCallContainer").activeSelf);

            // The flight director, playing the contact, sees the call and answers it.
            var fdCalls = Object.FindFirstObjectByType<VALVATOR.FlightDirector.UI.Dashboard.FdCallsUi>();
            Assert.True(Table.Get<GameObject>(fdCalls, "outgoingCallContainer").activeSelf);
            // The director's panel shows the same call as outgoing, and its accept button answers
            // it.
            Table.Get<UnityEngine.UI.Button>(fdCalls, "outgoingAcceptButton").onClick.Invoke();
            Frames(30);
            Assert.True(Table.Get<GameObject>(calls, "callInProgressContainer").activeSelf);

            // With the sensor blips hidden, the spectrum shows no signal.
            Cue.CreateAndExecute("Sensors.SetBlipVisibility", new { value = false }, _ship.Id);
            // This cue targets the ship. The spike list must empty within 120 steps.
            Assert.True(EngineLoop.RunUntil(() => Table.Get<List<float>>(spectrum, "spikePositions").Count == 0, 120), "signals still shown");
        }
    
        // Opens the comms station, the flight director sends an encrypted mail, the crew tunes the decryption waves
        // (the target waveform the screen shows, shifted by the given offset) and presses done.
        private VALVATOR.UI.CrewStations.CryptologyUi DecryptMail(int offset)
        {
            WithStation("Comms", "[ { \"id\": \"Communications\", \"label\": \"Communications\" } ]");
            OpenStation("Comms");
            // The mail is sent to the ship marked as encrypted, so the cryptology screen starts in
            // its encrypted state.
            Cue.CreateAndExecute("Communications.SendMailToShip", new { sender = "Starbase", subject = "Orders", body = "Proceed to the outpost", encrypted = true }, _ship.Id);
            Frames(5);
            var cryptology = InModule<VALVATOR.UI.CrewStations.CryptologyUi>();
            Assert.True(Table.Get<GameObject>(cryptology, "encryptedContainer").activeSelf);

            // The decrypt button opens the wave tuning, which the two sliders below belong to.
            Press(cryptology, "decryptButton");
            // The wavelength is shifted by the offset and wrapped with the modulo. For example, a
            // target of 9 with an offset of 3 gives (9 + 3) % 11 = 1.
            Table.Get<UnityEngine.UI.Slider>(cryptology, "wavelengthSlider").value = (Table.Get<int>(cryptology, "targetWavelength") + offset) % 11;
            // The amplitude is always set to its target, so only the wavelength can be off.
            Table.Get<UnityEngine.UI.Slider>(cryptology, "amplitudeSlider").value = Table.Get<int>(cryptology, "targetAmplitude");
            Press(cryptology, "doneButton");
            Frames(5);
            return cryptology;
        }

        // J28
        [Fact]
        public void CryptologyDecryptsAnEncryptedMail()
        {
            var cryptology = DecryptMail(0);

            // With matching waves, the decrypted container shows the body upper-cased.
            Assert.True(Table.Get<GameObject>(cryptology, "decryptedContainer").activeSelf);
            Assert.Equal("PROCEED TO THE OUTPOST", Table.Get<TMPro.TextMeshProUGUI>(cryptology, "decryptedText").text);
            // The message held by the UI must also lose its Encrypted flag, not just show
            // different text.
            Assert.False(Table.Get<MailMessage>(cryptology, "_selectedMessage").Encrypted);
        }

        // J28
        [Fact]
        public void CryptologyWithAMismatchedWaveKeepsTheMailEncrypted()
        {
            // An offset of 3 can never land on the target: for any whole target from 0 to 10, (t +
            // 3) % 11 differs from t.
            var cryptology = DecryptMail(3);

            Assert.True(Table.Get<GameObject>(cryptology, "encryptedContainer").activeSelf);
            // The mail stays encrypted both on screen and in the held message.
            Assert.True(Table.Get<MailMessage>(cryptology, "_selectedMessage").Encrypted);
        }
    
        // Does a special-procedure task on the control center's gizmos, as the crew member reads it off the task list.
        private static void DoTask(VALVATOR.UI.CrewStations.ControlCenter.ControlCenterUi ui, ControlCenterProcedureTask task)
        {
            // Each gizmo field is named after the enum name's last letter. "SliderA".Substring(6)
            // and "ButtonA".Substring(6) give "A", and "FlipSwitchB".Substring(10) gives "B". The
            // enum names must keep this shape.
            switch (task.gizmoType)
            {
                case GizmoType.SliderA:
                case GizmoType.SliderB:
                case GizmoType.SliderC:
                    var gizmo = Table.Get<SliderGizmo>(ui, "sliderGizmo" + task.gizmoType.ToString().Substring(6));
                    // The slider is set to the task's value. The snap component's OnPointerUp is
                    // then called with no event, as a release would, to snap and apply the value.
                    gizmo.Slider.value = task.sliderValue;
                    Table.Get<SliderSnapToNearestInt>(gizmo, "snapToNearestInt").OnPointerUp(null);
                    break;
                case GizmoType.FlipSwitchA:
                case GizmoType.FlipSwitchB:
                    var flip = Table.Get<FlipSwitchGizmo>(ui, "flipSwitchGizmo" + task.gizmoType.ToString().Substring(10));
                    // A flip switch toggles on each click, so it is clicked only when its current
                    // state differs from the one the task wants.
                    if (flip.CurrentState != task.switchValue)
                    {
                        Table.Get<UnityEngine.UI.Button>(Table.Get<FlipSwitch>(flip, "flipSwitch"), "button").onClick.Invoke();
                    }
                    break;
                case GizmoType.ButtonA:
                case GizmoType.ButtonB:
                    // Button tasks just fire the gizmo's button once.
                    Table.Get<HexButtonGizmo>(ui, "hexButtonGizmo" + task.gizmoType.ToString().Substring(6)).Button.onClick.Invoke();
                    break;
                default:
                    // Any other gizmo type is treated as a key task. The mapping whose PressId
                    // matches the task gives the key to press.
                    foreach (object mapping in Table.Get<System.Collections.IList>(ui, "_keyMappings"))
                    {
                        if (Table.Get<string>(mapping, "PressId") == task.keyPressId)
                        {
                            // The key is held for one frame and then released. The break leaves
                            // the loop after the first match, and if nothing matches, no key is
                            // pressed.
                            Input.SimulateKey(Table.Get<KeyCode>(mapping, "Key"), true);
                            Frames(1);
                            Input.SimulateKey(Table.Get<KeyCode>(mapping, "Key"), false);
                            break;
                        }
                    }
                    break;
            }
            // Three frames after every task let the task's completion register before the next
            // one.
            Frames(3);
        }

        // J31
        [Fact]
        public void ControlCenterTasksAreDoneWithTheGizmos()
        {
            OpenStation("Engineering");
            var ui = InModule<VALVATOR.UI.CrewStations.ControlCenter.ControlCenterUi>();
            var state = _ship.GetComponent<VALVATOR.Ship.Alerts.ControlCenterState>();
            // The procedure is started on the ship with three tasks per crew and an empty cue card
            // id. With only this station open, the test expects three planned tasks.
            Cue.CreateAndExecute("ControlCenter.StartSpecialProcedure", new { title = "Reroute Power", tasksPerCrew = 3, cueCardId = "" }, _ship.Id);
            Frames(5);
            var tasks = Table.Get<List<ControlCenterProcedureTask>>(state, "_plannedTasks");
            Assert.Equal(3, tasks.Count);
            // The private procedure title is upper-cased here, so the comparison ignores its
            // stored case.
            Assert.Equal("REROUTE POWER", Table.Get<string>(ui, "specialProcedure").ToUpperInvariant());
            // The bar fills as the tasks are done (the finished procedure then clears).
            float shown = 0f;
            // The listener keeps the highest value the bar ever showed, because the bar can drop
            // back once the procedure clears.
            Table.Get<UnityEngine.UI.Slider>(ui, "procedureProgressSlider").onValueChanged.AddListener(value => shown = Mathf.Max(shown, value));

            // The tasks are copied with ToList before the loop. Enumerating a List throws if the
            // list changes, and the planned-task list may change as tasks are done.
            foreach (ControlCenterProcedureTask task in tasks.ToList())
            {
                DoTask(ui, task);
            }

            // Done tasks must have filled the bar to 1, checked to two decimals.
            Assert.Equal(1f, shown, 2);
        }
    
        // J29
        [Fact]
        public void HyperjumpPreparesTheCrewAndJumpsToTheChosenLocation()
        {
            // Hyperdrive is module 0 and Control Center is module 1, so the preparation tasks can
            // be done on the same station.
            WithStation("Jump", "[ { \"id\": \"Hyperdrive\", \"label\": \"Hyperdrive\" }, { \"id\": \"ControlCenter\", \"label\": \"Control Center\" } ]");
            OpenStation("Jump");
            var hyperdrive = _ship.GetComponent<VALVATOR.Ship.Hyperdrive.HyperdriveState>();
            var hyperjump = InModule<VALVATOR.UI.CrewStations.Hyperdrive.HyperjumpUi>(0);
            // A star map is set and the drive is fully charged, so a destination and a charge are
            // both present before preparing.
            Cue.CreateAndExecute("Hyperdrive.SetStarMap", new { id = "Frontier" }, _ship.Id);
            Cue.CreateAndExecute("Hyperdrive.SetHyperdriveCharge", new { value = 1f }, _ship.Id);
            Frames(5);

            var outpost = InModule<VALVATOR.UI.CrewStations.Hyperdrive.StarMapUi>(0).GetComponentsInChildren<VALVATOR.UI.CrewStations.Hyperdrive.StarMapLocationUi>()
                .Single(l => Table.Get<VALVATOR.CoreTypes.Universe.Location>(l, "_location")?.id == "Outpost");
            // Setting isOn raises the toggle's onValueChanged, which picks Outpost as the
            // destination.
            Table.Get<UnityEngine.UI.Toggle>(outpost, "toggle").isOn = true;
            Press(hyperjump, "prepareButton");
            var controlCenter = InModule<VALVATOR.UI.CrewStations.ControlCenter.ControlCenterUi>(1);
            // Preparing starts a control-center procedure. Its planned tasks are copied, then done
            // one by one on module 1.
            foreach (ControlCenterProcedureTask task in Table.Get<List<ControlCenterProcedureTask>>(_ship.GetComponent<VALVATOR.Ship.Alerts.ControlCenterState>(), "_plannedTasks").ToList())
            {
                DoTask(controlCenter, task);
            }
            Frames(10);

            // Prepared, charged and with a destination, the crew sees the jump button.
            Assert.True(Table.Get<GameObject>(hyperjump, "jumpContainer").activeInHierarchy);
            var jump = Table.Get<HexHoldButton>(hyperjump, "jumpButton");
            // Like the other hold buttons, the jump button is pressed down and held for 150 frames
            // without release.
            jump.Button.onPointerDown.Invoke();
            Frames(150);

            Assert.Equal("Outpost", Table.Get<string>(hyperdrive, "jumpingTo"));
        }
    
        // The synthesis lab with 5 dilithium aboard: the stealth-charge blueprint chosen, the given number of dilithium
        // dragged onto the work area, synthesis started.
        private VALVATOR.Ship.Inventory.InventoryState Synthesize(int dilithiumDropped)
        {
            WithStation("Lab", "[ { \"id\": \"SynthesisLab\", \"label\": \"Synthesis Lab\" } ]");
            OpenStation("Lab");
            // The lab starts with 5 dilithium in a slot of capacity 10, and an empty
            // stealth-charge slot of capacity 5 to receive the product.
            Cue.CreateAndExecute("Inventory.AddSlot", new { id = "Dilithium", quantity = 5, capacity = 10 }, _ship.Id);
            Cue.CreateAndExecute("Inventory.AddSlot", new { id = "StealthCharge", quantity = 0, capacity = 5 }, _ship.Id);
            Frames(5);
            var lab = InModule<VALVATOR.UI.CrewStations.SynthesisLab.SynthesisLabUi>();

            // Blueprint rows are kept in a private list. Only the active row whose item is
            // StealthCharge is picked, and Single throws if none or several match.
            var blueprint = Table.Get<List<VALVATOR.UI.CrewStations.SynthesisLab.BuildableItemListUi>>(lab, "buildableItemListItems")
                .Single(b => b.gameObject.activeSelf && Table.Get<VALVATOR.CoreTypes.Inventory.InventorySlotAndItem>(b, "_item")?.id == "StealthCharge");
            Table.Get<UnityEngine.UI.Toggle>(blueprint, "toggle").isOn = true;
            // The create button is pressed after the blueprint is chosen. The drops and the start
            // press follow it.
            Press(lab, "createButton");
            var dilithium = Table.Get<List<VALVATOR.UI.CrewStations.SynthesisLab.InventoryListItemUi>>(lab, "rawMaterialListItems")
                .Single(r => r.gameObject.activeSelf && Table.Get<VALVATOR.CoreTypes.Inventory.InventorySlotAndItem>(r, "_item")?.id == "Dilithium");
            // Every drop uses the work area's position, so each down and up pair on the dilithium
            // row moves one unit onto the work area.
            var drop = new UnityEngine.EventSystems.PointerEventData(null) { position = Table.Get<RectTransform>(lab, "dropRegion").position };
            for (int i = 0; i < dilithiumDropped; i++)
            {
                dilithium.OnPointerDown(drop);
                dilithium.OnPointerUp(drop);
            }
            // Synthesis starts only after all the drops, and ten frames let the inventory change
            // before it is returned.
            Press(lab, "startButton");
            Frames(10);
            return _ship.GetComponent<VALVATOR.Ship.Inventory.InventoryState>();
        }

        // J35
        [Fact]
        public void SynthesisLabBuildsAnItemFromItsBlueprint()
        {
            // Three dilithium dropped out of five should make one stealth charge and leave 5 − 3 =
            // 2.
            var inventory = Synthesize(3);

            Assert.Equal(1, inventory.GetQuantityForItemId("StealthCharge"));
            Assert.Equal(2, inventory.GetQuantityForItemId("Dilithium"));
        }

        // J35
        [Fact]
        public void SynthesisLabWithTheWrongIngredientsLosesThem()
        {
            // With two dropped, nothing is built, and the two are lost: 5 − 2 = 3 remain.
            var inventory = Synthesize(2);

            Assert.Equal(0, inventory.GetQuantityForItemId("StealthCharge"));
            Assert.Equal(3, inventory.GetQuantityForItemId("Dilithium"));
        }
    
        // J8: LoginUi has no code to check: the login button logs in its own station. Another station's login leaves this one
        // at its login panel with its modules hidden.
        [Fact]
        public void AnotherStationsLoginLeavesThisStationLoggedOut()
        {
            // The station is left logged out, so any login seen afterwards can only come from the
            // other station.
            CrewStationUi ui = OpenStation("Helm", login: false);

            // Another console takes the Tactical station and logs in there.
            Cue.CreateAndExecute("CrewStations.SetConnected", new { station = "Tactical", value = true }, _ship.Id);
            // The login cue names Tactical explicitly and targets the ship, just as the connect
            // cue before it does.
            Cue.CreateAndExecute("CrewStations.SetLoggedIn", new { station = "Tactical", value = true }, _ship.Id);
            Frames(3);

            Assert.True(_ship.CrewStationState.GetStationDetailsByName("Tactical").loggedIn);
            // Helm's own flag stays false, and its login panel stays up with its modules hidden.
            Assert.False(_ship.CrewStationState.GetStationDetailsByName("Helm").loggedIn);
            Assert.True(Panel(Table.Get<LoginUi>(ui, "loginUi")).activeSelf);
            Assert.False(Panel(Table.Get<ModuleUi>(ui, "moduleUi")).activeSelf);
        }

        // J26: the repairs screen gets the ship schematic and walkability mask over the network; a crew sent from it to a
        // damaged system walks there on the schematic, repairs it and goes back to awaiting orders.
        [Fact]
        public void RepairCrewSentFromTheRepairsScreenWalksToTheDamagedSystemAndRepairsIt()
        {
            // The settings place repair crew Crew1 and the Sensors system at x 0.2 and x 0.8 on
            // the schematic, both at y 0.5.
            WithStation("Repairs", "[ { \"id\": \"Repairs\", \"label\": \"Repairs\", \"settings\": { " +
                "\"repairCrewPoints\": [ { \"id\": \"Crew1\", \"x\": 0.2, \"y\": 0.5 } ], \"repairSystemPoints\": [ { \"id\": \"Sensors\", \"x\": 0.8, \"y\": 0.5 } ] } } ]");
            OpenStation("Repairs");
            var repairs = InModule<VALVATOR.UI.CrewStations.Repairs.RepairsUi>();
            // The mask arrives over the network, so the test waits up to 120 steps for the private
            // sprite to be set.
            Assert.True(EngineLoop.RunUntil(() => Table.Get<Sprite>(repairs, "walkabilityMask") != null, 120), "no walkability mask received");
            // The schematic image is checked by its texture width of 64.
            Assert.Equal(64, Table.Get<UnityEngine.UI.Image>(repairs, "shipImage").sprite.texture.width);
            // Sensors health is set to 50, which the repairs screen shows as a percent of 0.5. The
            // repair speed is set in the same step.
            Cue.CreateAndExecute("Systems.SetSystemHealth", new { system = "Sensors", value = 50f }, _ship.Id);
            Cue.CreateAndExecute("Repairs.SetRepairSpeed", new { value = 25f }, _ship.Id);
            Frames(3);
            var sensors = Table.Get<System.Collections.IDictionary>(repairs, "systems")["Sensors"];
            // The crews are held in a private array, and the first one is Crew1 from the settings.
            var crew = Table.Get<System.Array>(repairs, "repairCrews").GetValue(0);
            // The crew's verb label is kept in a variable, so the waits below can poll it.
            TMPro.TextMeshProUGUI verb = Table.Get<TMPro.TextMeshProUGUI>(crew, "verb");
            Assert.Equal(0.5f, Table.Get<float>(sensors, "percent"), 2);

            // The system is chosen first, then the crew is assigned to it. The order matters,
            // because assigning sends the crew to the chosen system.
            Table.Get<UnityEngine.UI.Button>(Table.Get<VALVATOR.UI.CrewStations.Repairs.SystemRepairButtonUi>(sensors, "buttonUi"), "button").onClick.Invoke();
            Table.Get<HexButton>(crew, "assignButton").Button.onClick.Invoke();
            Frames(10);
            Assert.Equal("HEADING TO", verb.text);
            Assert.Equal("SENSORS", Table.Get<TMPro.TextMeshProUGUI>(crew, "location").text);
            Vector2 walking = Table.Get<Template.UI.ImageRelativePositioner>(crew, "mapIndicator").normalizedLayout;
            // An x strictly between 0.2 and 0.8 shows the crew's marker in transit, between its
            // start and the Sensors point.
            Assert.InRange(walking.x, 0.21f, 0.79f);

            // The crew reaches the system on the screen well before the server's 20 s arrival fail-safe.
            Assert.True(EngineLoop.RunUntil(() => verb.text == "REPAIRING", 300), "the crew did not arrive");
            // The screen's percent must reach 1 within 400 steps, and the crew must then return to
            // awaiting orders.
            Assert.True(EngineLoop.RunUntil(() => Table.Get<float>(sensors, "percent") >= 1f, 400), "the system was not repaired");
            Assert.True(EngineLoop.RunUntil(() => Table.Get<GameObject>(crew, "awaitingOrders").activeSelf, 120), "the crew did not stand down");
            // Full health is also checked on the ship's own controller, not only on the screen.
            Assert.Equal(1f, _ship.GetComponent<VALVATOR.Ship.Systems.SystemHealthController>().GetHealthPercentForSystem("Sensors"));
        }

        // J31: a flip switch's position reaches the station's status on the server.
        [Fact]
        public void ControlCenterFlipSwitchReachesTheStationsStatus()
        {
            OpenStation("Engineering");
            var ui = InModule<VALVATOR.UI.CrewStations.ControlCenter.ControlCenterUi>();

            // The flip switch is clicked through the gizmo's own FlipSwitch field, and Flip runs
            // three frames afterwards.
            Flip(Table.Get<FlipSwitchGizmo>(ui, "flipSwitchGizmoA"), "flipSwitch");

            // The station's status is read from the ship's ControlCenterState, under the key
            // Engineering. This test expects the switch's A value to be true after one flip.
            var statuses = Table.Get<System.Collections.IDictionary>(_ship.GetComponent<VALVATOR.Ship.Alerts.ControlCenterState>(), "stationStatuses");
            Assert.True(Table.Get<bool>(statuses["Engineering"], "flipSwitchAValue"));
        }
    }
}
