/*
 * Exercises the content pack's scripting end to end. Each test writes JSON into the pack's
 * Scripting folder, then loads or opens it. It then runs a script or cue card through a cue and
 * checks what happened through two signal logs the constructor fills. Counter changes land in
 * _counters as "id=value" and registered events in _events as "type: value", so assertions compare
 * ordered strings. Await pumps the engine loop until a UniTask settles, so tests can wait on async
 * results synchronously. Files have to be written before LoadScripts or before the start panel
 * opens, which is when they are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Valvator.Player;
using VALVATOR.Config;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.FlightDirector.UI;
using VALVATOR.Scripting;
using VALVATOR.Scripting.Conditions;
using VALVATOR.UI.MainMenu;
using Xunit;

namespace Valvator.Tests
{
    // Scripts, cue cards, cues and conditions from the content pack (J45-J47).
    public class ScriptingTests : GameTest
    {
        /// <summary>
        /// Ordered log of counter changes; tests compare it whole, so one extra or missing
        /// SetCounter/UpdateCounter run fails them.
        /// </summary>
        private readonly List<string> _counters = new List<string>();
        /// <summary>
        /// Holds e.g. "Info: Patrol started." and the "FailedCondition: ..." messages a skipped cue
        /// or card registers.
        /// </summary>
        private readonly List<string> _events = new List<string>();

        /// <summary>
        /// xUnit builds a new instance for each test, so both logs start empty and the listeners
        /// are added per test.
        /// </summary>
        public ScriptingTests()
        {
            Signals.Get<CounterChangedSignal>().AddListener((id, value) => _counters.Add($"{id}={value}"));
            Signals.Get<OnEventRegisteredSignal>().AddListener((_, type, value) => _events.Add($"{type}: {value}"));
        }

        // A file of the content pack's Scripting folder, as a script writer saves it.
        private static void WriteScripting(string relativePath, string json)
        {
            // For "Scripts/Custom/Broken.json" this gives <content
            // pack>/Scripting/Scripts/Custom/Broken.json.
            string path = Path.Combine(ConfigManager.ContentPackPath, "Scripting", relativePath);
            // Creates folders such as Custom on demand; File.WriteAllText throws
            // DirectoryNotFoundException when the folder is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, json);
        }

        /// <summary>
        /// Blocks the test on an async result by stepping the engine rather than the thread, since
        /// the task only advances as the loop runs.
        /// </summary>
        private static T Await<T>(UniTask<T> task)
        {
            // Once the task has left Pending, GetResult does not wait; a faulted task rethrows its
            // exception into the test.
            Assert.True(EngineLoop.RunUntil(() => task.Status != UniTaskStatus.Pending, 600), "task did not finish");
            return task.GetAwaiter().GetResult();
        }

        // The main menu, once the configuration that loads at start has loaded.
        private static void StartToLoadedMainMenu()
        {
            StartToMainMenu();
            // Waits until the startup configs have loaded, so later reads and writes of
            // ConfigManager state hit loaded data.
            Await(ConfigManager.Instance.GetConfigsStatusAsync());
        }

        private static StartServerUi OpenStartServerPanel()
        {
            var menu = UnityEngine.Object.FindFirstObjectByType<MainMenuController>();
            // The panel and the buttons are private fields of the menu, read through Table.Get.
            var startServer = Table.Get<StartServerUi>(menu, "startServerUi");
            Table.Get<Button>(menu, "startServerButton").onClick.Invoke();
            // Opening the panel shows a loading panel while it fetches scripts; the combo box and
            // status are only filled after it hides.
            Assert.True(EngineLoop.RunUntil(() => !Table.Get<GameObject>(startServer, "loadingPanel").activeSelf, 600), "the panel kept loading");
            return startServer;
        }

        /// <summary>
        /// Broken.json is cut-off JSON in a Custom folder: the combo box lists only Demo and
        /// Patrol, so an unparseable script is left out without stopping the others. The last
        /// assert shows Demo's welcome event does not fire, so only the selected script runs.
        /// </summary>
        [Fact]
        public void J45_ScriptsLoadFromTheContentPackAndTheChosenOneRunsWhenTheServerStarts()
        {
            StartToLoadedMainMenu();
            WriteScripting("Scripts/Patrol.json", """
                { "id": "Patrol", "label": "Patrol", "cueCards": [
                  { "id": "Patrol_Start", "cues": [ { "type": "Alerts.RegisterEvent", "Data": { "type": "Info", "value": "Patrol started." } } ] } ] }
                """);
            // Deliberately truncated after "label": so parsing fails.
            WriteScripting("Scripts/Custom/Broken.json", """{ "id": "Broken", "label": """);

            StartServerUi startServer = OpenStartServerPanel();
            var scripts = Table.Get<AutoCompleteComboBoxModified>(startServer, "scriptComboBox");
            Assert.Equal(new[] { "Demo", "Patrol" }, scripts.AvailableOptions);

            // Picking by index sets ConfigManager.SelectedDefaultScriptId, which the server start
            // then uses.
            scripts.SelectItemIndex(scripts.AvailableOptions.IndexOf("Patrol"));
            Assert.Equal("Patrol", ConfigManager.SelectedDefaultScriptId);
            Table.Get<ButtonPseudoDisabler>(startServer, "startServerButton").button.onClick.Invoke();

            Assert.True(EngineLoop.RunUntil(() => _events.Contains("Info: Patrol started."), 1200), "the chosen script did not run");
            Assert.DoesNotContain("Info: Welcome aboard.", _events);
        }

        [Fact]
        public void J45_ADefaultScriptWithAnErrorIsReportedOnTheStartPanel()
        {
            StartToLoadedMainMenu();
            // The bad file shares the id it is selected by, yet the panel reports it as not found,
            // hides the picker and keeps Demo loaded.
            WriteScripting("Scripts/Broken.json", """{ "id": "Broken", "label": "Broken", "cueCards": [ { "id": """);
            // Set before the panel opens, so the panel validates this id while loading.
            ConfigManager.SetSelectedDefaultScriptId("Broken");

            StartServerUi startServer = OpenStartServerPanel();

            var status = Table.Get<StartServerStepUi>(startServer, "scriptStatusUi");
            Assert.Equal("Script (Broken) not found.", status.errorText.text);
            Assert.True(status.notReadyIndicator.activeSelf);
            Assert.False(Table.Get<AutoCompleteComboBoxModified>(startServer, "scriptComboBox").gameObject.activeSelf);
            Assert.NotNull(ScriptUtility.Instance.GetScriptById("Demo"));
        }

        /// <summary>
        /// Trace: card A sets c=5, then adds 1 (c=6); A auto-advances to B, which adds 10 (c=16). B
        /// has autoAdvance false, so C's +100 never runs.
        /// </summary>
        [Fact]
        public void J46_AScriptRunsEachCueCardsCuesInOrderAndAutoAdvancesOnlyPastCardsThatAskForIt()
        {
            Host();
            WriteScripting("Scripts/Count.json", """
                { "id": "Count", "label": "Count", "cueCards": [
                  { "id": "A", "autoAdvance": true, "cues": [
                    { "type": "Scripts.SetCounter", "Data": { "id": "c", "value": 5 } },
                    { "type": "Scripts.UpdateCounter", "Data": { "id": "c", "delta": 1 } } ] },
                  { "id": "B", "autoAdvance": false, "cues": [ { "type": "Scripts.UpdateCounter", "Data": { "id": "c", "delta": 10 } } ] },
                  { "id": "C", "cues": [ { "type": "Scripts.UpdateCounter", "Data": { "id": "c", "delta": 100 } } ] } ] }
                """);
            // Reloads after writing so Count.json is known before it is triggered by id.
            Await(ScriptUtility.Instance.LoadScripts());

            Cue.CreateAndExecute("Scripts.TriggerScriptFromFile", new { id = "Count" });
            // Sixty frames leave room for cues and card advances spread over frames.
            Frames(60);

            Assert.Equal(new[] { "c=5", "c=6", "c=16" }, _counters);
        }

        [Fact]
        public void J46_ACueOfAnUnknownTypeIsReportedInTheFlightDirectorsCueEditor()
        {
            // Turned on before Host so the hosted session includes the Flight Director's cue UI
            // found next.
            PlayerPrefs.SetInt("Server Module Flight Director", 1);
            Host();
            var cueUi = UnityEngine.Object.FindFirstObjectByType<FdCueUi>();
            // A type no handler knows; OpenPanel labels the panel "Unknown Cue Type" and puts a
            // CuePropertyErrorUi in the data container.
            var cue = new Cue { type = "Helm.DoABarrelRoll", Data = new JObject { ["Value"] = 1 } };

            cueUi.OpenPanel(cue);

            Assert.Equal("Unknown Cue Type", Table.Get<TMPro.TextMeshProUGUI>(cueUi, "panelLabel").text);
            var dataHandler = Table.Get<FdCueDataElementUiHandler>(cueUi, "dataHandler");
            var error = Table.Get<Transform>(dataHandler, "container").GetComponentInChildren<CuePropertyErrorUi>();
            Assert.Equal("Unrecognized cue type: Helm.DoABarrelRoll", Table.Get<TMPro.TextMeshProUGUI>(error, "errorMessage").text);
        }

        [Fact]
        public void J47_ACueOrCueCardWhoseConditionIsFalseOnTheServerDoesNotRun()
        {
            // Trace: Gate sets g=1. The +10 cue needs g>5, which is false, so it is skipped with a
            // FailedCondition event. The +100 cue needs g==1, true, so g=101. Closed needs
            // Not(g>0), which is false, so its reset to 0 is skipped. The run still moves on to
            // After, which adds 1000 (g=1101).
            Host();
            WriteScripting("Scripts/Gated.json", """
                { "id": "Gated", "label": "Gated", "cueCards": [
                  { "id": "Gate", "label": "Gate", "autoAdvance": true, "cues": [
                    { "type": "Scripts.SetCounter", "Data": { "id": "g", "value": 1 } },
                    { "type": "Scripts.UpdateCounter", "Data": { "id": "g", "delta": 10 },
                      "Condition": { "ConditionType": "Counter", "CounterId": "g", "Comparison": ">", "Threshold": 5 } },
                    { "type": "Scripts.UpdateCounter", "Data": { "id": "g", "delta": 100 },
                      "Condition": { "ConditionType": "Counter", "CounterId": "g", "Comparison": "==", "Threshold": 1 } } ] },
                  { "id": "Closed", "label": "Closed", "autoAdvance": true,
                    "Condition": { "ConditionType": "Not", "Condition": { "ConditionType": "Counter", "CounterId": "g", "Comparison": ">", "Threshold": 0 } },
                    "cues": [ { "type": "Scripts.SetCounter", "Data": { "id": "g", "value": 0 } } ] },
                  { "id": "After", "cues": [ { "type": "Scripts.UpdateCounter", "Data": { "id": "g", "delta": 1000 } } ] } ] }
                """);
            Await(ScriptUtility.Instance.LoadScripts());

            Cue.CreateAndExecute("Scripts.TriggerScriptFromFile", new { id = "Gated" });
            Frames(120);

            Assert.Equal(new[] { "g=1", "g=101", "g=1101" }, _counters);
            Assert.Contains("FailedCondition: Skipping Scripts.UpdateCounter Cue because its conditions are not met.", _events);
            // The expected text has two spaces after "Card"; it must match the registered message
            // exactly.
            Assert.Contains("FailedCondition: Skipping 'Closed' Cue Card  because its conditions are not met.", _events);
        }

        [Fact]
        public void J47_EachConditionTypeAndLogicNodeIsAnsweredByTheHostsState()
        {
            Host();
            // State for the cases below: counter c=5, a one-minute timer t with no cue card, and
            // one drone.
            Cue.CreateAndExecute("Scripts.SetCounter", new { id = "c", value = 5 });
            Cue.CreateAndExecute("Scripts.SetTimer", new { id = "t", minutes = 1, seconds = 0, cueCardId = "" });
            // (300,0,400) lies 500 units from the origin, the distance the
            // LabeledCharacterDistance case expects.
            Cue.CreateAndExecute("Stage.SpawnCharacter", new { ids = new[] { "Example_Drone" }, position = new { x = 300, y = 0, z = 400 } });
            // Frames let the spawn and the timer take effect before evaluation.
            Frames(10);

            // Notable cases: a missing counter is false even for "< 5"; the timer at 60 s is > 30.
            // CurrentStarMapLocation matches "home" and "Home" alike. An Or with no children, an
            // unknown ConditionType and an unknown comparison ("about") all evaluate to false.
            var cases = new (bool expected, string condition)[]
            {
                (true, """{ "ConditionType": "Counter", "CounterId": "c", "Comparison": "==", "Threshold": 5 }"""),
                (false, """{ "ConditionType": "Counter", "CounterId": "missing", "Comparison": "<", "Threshold": 5 }"""),
                (true, """{ "ConditionType": "Timer", "TimerId": "t", "Comparison": ">", "Threshold": 30 }"""),
                (false, """{ "ConditionType": "Timer", "TimerId": "t", "Comparison": "<=", "Threshold": 30 }"""),
                (true, """{ "ConditionType": "Inventory", "ItemId": "Missile", "Comparison": ">", "Threshold": 0 }"""),
                (true, """{ "ConditionType": "LabeledCharacterCount", "Label": "Drone", "Comparison": "==", "Threshold": 1 }"""),
                (true, """{ "ConditionType": "LabeledCharacterHealth", "Label": "Drone", "Comparison": "==", "Threshold": 100 }"""),
                (true, """{ "ConditionType": "LabeledCharacterDistance", "CharacterALabel": "Drone", "CharacterBLabel": "PlayerShip", "Comparison": "==", "Threshold": 500 }"""),
                (true, """{ "ConditionType": "SystemHealth", "SystemId": "Engines", "Comparison": ">", "Threshold": 0 }"""),
                (false, """{ "ConditionType": "SystemPower", "SystemId": "NoSuchSystem", "Comparison": ">=", "Threshold": 0 }"""),
                (true, """{ "ConditionType": "ReactorTemperature", "Comparison": ">=", "Threshold": 0 }"""),
                (false, """{ "ConditionType": "CrewStationLoggedIn", "CrewStationId": "Helm" }"""),
                (true, """{ "ConditionType": "CrewStationLoggedInCount", "Comparison": "==", "Threshold": 0 }"""),
                (true, """{ "ConditionType": "CrewStationConnectedCount", "Comparison": "==", "Threshold": 0 }"""),
                (false, """{ "ConditionType": "CrewStationModuleAvailable", "ModuleId": "NoSuchModule" }"""),
                (false, """{ "ConditionType": "ShieldsUp" }"""),
                (false, """{ "ConditionType": "Stealthed" }"""),
                (true, """{ "ConditionType": "CurrentStarMapLocation", "LocationId": "home" }"""),
                (false, """{ "ConditionType": "PreviousStarMapLocation", "LocationId": "Home" }"""),
                (false, """{ "ConditionType": "InHyperspace" }"""),
                (false, """{ "ConditionType": "HyperjumpingToLocation", "LocationId": "Home" }"""),
                (false, """{ "ConditionType": "Skybox", "Skybox": "Nebula" }"""),
                (true, """{ "ConditionType": "PlayerShipSpeed", "Comparison": "==", "Threshold": 0 }"""),
                (true, """{ "ConditionType": "And", "Conditions": [ { "ConditionType": "Not", "Condition": { "ConditionType": "ShieldsUp" } }, { "ConditionType": "Counter", "CounterId": "c", "Comparison": ">=", "Threshold": 5 } ] }"""),
                (false, """{ "ConditionType": "And", "Conditions": [ { "ConditionType": "InHyperspace" }, { "ConditionType": "Not", "Condition": { "ConditionType": "Stealthed" } } ] }"""),
                (true, """{ "ConditionType": "Or", "Conditions": [ { "ConditionType": "Stealthed" }, { "ConditionType": "CurrentStarMapLocation", "LocationId": "Home" } ] }"""),
                (false, """{ "ConditionType": "Or", "Conditions": [] }"""),
                (false, """{ "ConditionType": "NoSuchCondition" }"""),
                (false, """{ "ConditionType": "Counter", "CounterId": "c", "Comparison": "about", "Threshold": 5 }"""),
            };

            foreach (var (expected, condition) in cases)
            {
                // The condition JSON is the assert message, so a failure names the case that
                // broke.
                Assert.True(expected == Await(ConditionUtilities.EvaluateAsync(JObject.Parse(condition), 0)), condition);
            }
        }

        /// <summary>
        /// Started exists twice; the Custom copy (s==1) must win over the plain one (s&gt;0).
        /// Trace: s=1, first gated +10 passes (s=11). The second sees s=11 under the Custom rule
        /// and is skipped; under the plain rule it would give 111. Loop refers to itself and
        /// Missing to nothing, so both are false.
        /// </summary>
        [Fact]
        public void J47_ConditionIdsResolveFromTheConditionsFolderWithCustomFirstAndACycleOrAMissingIdIsFalse()
        {
            Host();
            WriteScripting("Conditions/Started.json", """{ "Id": "Started", "ConditionType": "Counter", "CounterId": "s", "Comparison": ">", "Threshold": 0 }""");
            WriteScripting("Conditions/Custom/Started.json", """{ "Id": "Started", "ConditionType": "Counter", "CounterId": "s", "Comparison": "==", "Threshold": 1 }""");
            WriteScripting("Conditions/Loop.json", """{ "Id": "Loop", "ConditionType": "And", "Conditions": [ { "ConditionId": "Loop" } ] }""");
            WriteScripting("CueCards/Resolve.json", """
                { "id": "Resolve", "cues": [
                  { "type": "Scripts.SetCounter", "Data": { "id": "s", "value": 1 } },
                  { "type": "Scripts.UpdateCounter", "conditionId": "Started", "Data": { "id": "s", "delta": 10 } },
                  { "type": "Scripts.UpdateCounter", "conditionId": "Started", "Data": { "id": "s", "delta": 100 } },
                  { "type": "Scripts.UpdateCounter", "conditionId": "Loop", "Data": { "id": "s", "delta": 1000 } },
                  { "type": "Scripts.UpdateCounter", "conditionId": "Missing", "Data": { "id": "s", "delta": 1000 } } ] }
                """);
            Await(ScriptUtility.Instance.LoadScripts());

            // Triggers a lone cue card by id, without a script around it.
            Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile", new { id = "Resolve" });
            Frames(120);

            Assert.Equal(new[] { "s=1", "s=11" }, _counters);
        }
    }
}
