/*
 * Drives the hosted player ship's systems the way station UIs do. Send runs a cue addressed to
 * ship 0 and steps three frames. Results are read back from the change signals the UIs listen to,
 * or from request signals answered in a callback. Listeners are usually added after Host and after
 * setup sends, so they record only the changes under test. Several tests pump extra frames or use
 * EngineLoop.RunUntil because slow updates apply some effects later.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using UnityEngine;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using VALVATOR.Ship;
using VALVATOR.Weapons;
using Valvator.Player;
using Xunit;

namespace Valvator.Tests
{
    // Ship systems, server side: the cue a station's UI sends reaches the player ship's state, and the change comes
    // back as the signal the UIs listen to.
    public class ShipSystemsTests : GameTest
    {
        /// <summary>
        /// The player ship's id, asserted in the J4 test; the last test shows cues sent to id 7
        /// leave this ship alone.
        /// </summary>
        private const int ShipId = 0;

        /// <summary>
        /// Looked up on every access, returning the first ShipController found in the scene.
        /// </summary>
        private static ShipController Ship => Object.FindFirstObjectByType<ShipController>();

        private static void Send(string cueType, object payload)
        {
            // Three frames give the cue's state change and its signal time to arrive before the
            // asserts read them.
            Cue.CreateAndExecute(cueType, payload, ShipId);
            Frames(3);
        }

        private static float Power(string system)
        {
            // -1 stands for "no answer": returned when the system is not found or the callback did
            // not run before Dispatch returned.
            float result = -1f;
            Signals.Get<RequestSystemPowerSignal>().Dispatch(system, (found, value) => result = found ? value : -1f);
            return result;
        }

        // A crew station's console joins (station selection) and its crew logs in (login screen).
        private static void LogIn(string station)
        {
            // Connected comes first, then logged in, as a console joins before its crew logs in.
            Send("CrewStations.SetConnected", new { station, value = true });
            Send("CrewStations.SetLoggedIn", new { station, value = true });
        }

        /// <summary>
        /// Reads the inventory state directly instead of waiting for a signal.
        /// </summary>
        private static int Quantity(string itemId) => Ship.GetComponent<VALVATOR.Ship.Inventory.InventoryState>().GetQuantityForItemId(itemId);

        private static SpawnedObject SpawnNpc(float x, float y)
        {
            // The count before the spawn cue lets the wait detect the new object; the newest list
            // entry is taken as the NPC, so nothing else may spawn meanwhile.
            int before = SpawnedObject.AllSpawnedObjects.Count;
            Cue.CreateAndExecute("Stage.SpawnCharacter", new { ids = new[] { "Example_Drone" }, position = new { x, y, z = 0f } }, -1);
            // Fails the test if no object appears within 60 steps of the loop.
            Assert.True(EngineLoop.RunUntil(() => SpawnedObject.AllSpawnedObjects.Count > before, 60), "no NPC spawned");
            return SpawnedObject.AllSpawnedObjects[^1];
        }

        private static float Health(string system)
        {
            float result = -1f;
            Signals.Get<RequestSystemHealthSignal>().Dispatch(system, (found, value) => result = found ? value : -1f);
            return result;
        }

        [Fact]
        public void J4_HostSpawnsThePlayerShipAndInitialisesEverySystemFromItsConfig()
        {
            // Checks the Example_Ship config's starting values, read through request signals and
            // private fields via Table.Get.
            Host();

            SpawnedObject ship = Ship.GetComponent<SpawnedObject>();
            Assert.Equal(ShipId, ship.Id);
            Assert.True(ship.IsPlayerShip);
            Assert.Equal("Example_Ship", Ship.ShipConfigId);
            Assert.Equal("Example Ship", ship.CharacterState.CharacterName);
            Assert.Equal(50f, Power("Engines"));
            Assert.Equal(100f, Health("Weapons"));
            Assert.Equal(10, Ship.GetComponent<VALVATOR.Ship.Inventory.InventoryState>().GetQuantityForItemId("Missile"));
            Assert.Equal(3000f, Table.Get<float>(Ship.SensorsState, "maxSensorRange"));
            Assert.Equal(1500f, Table.Get<float>(Ship.GetComponent<VALVATOR.Ship.Weapons.WeaponsSystemState>(), "maxWeaponsRange"));
            Assert.Equal("Stand by for mission briefing",
                Table.Get<string>(Object.FindFirstObjectByType<VALVATOR.Ship.Mission.MissionState>(), "missionBriefing"));
            // The ship config's labels first, the player ship's own last, none of them empty.
            Assert.Equal("Federation", ship.NpcAffiliationState.Labels[0]);
            // The player ship's own label is appended after the config's labels.
            Assert.Equal("PlayerShip", ship.NpcAffiliationState.Labels[^1]);
            Assert.DoesNotContain(ship.NpcAffiliationState.Labels, string.IsNullOrEmpty);
        }

        [Fact]
        public void J22_DefenseCuesRaiseShieldsEqualizeReinforceAndCloak()
        {
            // Shields at half power give 8 of 16 levels, split 2 per region. Raising Front moves
            // levels from the others (5,1,1,1, still 8). Equalize restores 2 each. Cloaking drops
            // the shields, which adds false to shieldsUp, and uses one of two stealth charges.
            Host();
            var shieldsUp = new List<bool>();
            List<int> regions = null;
            var stealth = new List<bool>();
            Signals.Get<ShieldsUpChangedSignal>().AddListener((id, value) => shieldsUp.Add(value));
            Signals.Get<ShieldRegionsChangedSignal>().AddListener((id, value) => regions = value);
            Signals.Get<StealthOnChangedSignal>().AddListener((id, value) => stealth.Add(value));

            Send("Defense.SetShieldsUp", new { value = true });
            Frames(60); // the shield controller's slow update shares the shields' power out over the regions
            Assert.Equal(new List<bool> { true }, shieldsUp);
            Assert.Equal(new List<int> { 2, 2, 2, 2 }, regions); // half power: 8 of 16 levels

            // Sent as the command signal a station's UI raises, not as a cue.
            Signals.Get<IncreaseShieldRegionCommandSignal>().Dispatch(ShipId, (int)ShieldRegion.Front);
            Frames(30);
            Assert.Equal(new List<int> { 5, 1, 1, 1 }, regions);

            Send("Defense.EqualizeShields", new { });
            Frames(30);
            Assert.Equal(new List<int> { 2, 2, 2, 2 }, regions);

            // Without a charge cloaking is refused, so two are added first.
            Send("Inventory.AddSlot", new { id = "StealthCharge", quantity = 2, capacity = 3 });
            Send("Defense.SetStealthOn", new { value = true });
            Assert.Equal(new List<bool> { true, false }, shieldsUp);
            Assert.Equal(new List<bool> { true }, stealth);
            Assert.Equal(1, Quantity("StealthCharge")); // cloaking uses a charge
        }

        [Fact]
        public void J24_ReactorPowerSliderSetsTheSystemsPower()
        {
            Host();
            var changes = new List<(string, float)>();
            Signals.Get<SystemPowerPercentChangedSignal>().AddListener((id, system, percent) => changes.Add((system, percent)));

            // The power value is a percentage: 80 here arrives in the signal as 0.8.
            Send("Systems.SetSystemPowerLevel", new { system = "Shields", value = 80f });

            Assert.Equal(80f, Power("Shields"));
            Assert.Contains(("Shields", 0.8f), changes);
        }

        [Fact]
        public void J25_ReactorTemperatureWarnsAndTheBlowoutDamagesTheShip()
        {
            // Temperature 100 raises the blowout warning within 130 frames. The blowout itself
            // signals once and leaves engine power and reactor health at 0.
            Host();
            var warnings = new List<bool>();
            var blowouts = new List<bool>();
            Signals.Get<ReactorShowBlowoutWarningChangedSignal>().AddListener((id, value) => warnings.Add(value));
            Signals.Get<ReactorBlowoutChangedSignal>().AddListener((id, value) => blowouts.Add(value));

            Send("Systems.SetReactorTemperature", new { value = 100f });
            Frames(130);
            Assert.Contains(true, warnings);

            Send("Systems.BlowoutReactor", new { });
            Assert.Equal(new List<bool> { true }, blowouts);
            Assert.Equal(0f, Power("Engines"));
            Assert.Equal(0f, Health("Reactor"));
        }

        [Fact]
        public void J27_CallStatusGoesFromIncomingToInProgressToNone()
        {
            Host();
            // "In Progress" maps to CallStatus.InProgress. The None entry still carries "Station
            // Alpha", not the empty party that was sent.
            var statuses = new List<(CallStatus, string)>();
            Signals.Get<CallStatusChangedSignal>().AddListener((id, status, party) => statuses.Add((status, party)));

            Send("Communications.SetCallStatus", new { status = "Incoming", otherParty = "Station Alpha" });
            Frames(30);
            Send("Communications.SetCallStatus", new { status = "In Progress", otherParty = "Station Alpha" });
            Frames(30);
            Send("Communications.SetCallStatus", new { status = "None", otherParty = "" });
            Frames(30);

            Assert.Equal(new List<(CallStatus, string)>
            {
                (CallStatus.Incoming, "Station Alpha"), (CallStatus.InProgress, "Station Alpha"), (CallStatus.None, "Station Alpha")
            }, statuses);
        }

        [Fact]
        public void J28_MailSentEncryptedIsDecryptedAndDeleted()
        {
            Host();
            List<MailMessage> inbox = null;
            // Each signal replaces the whole inbox list, so inbox always holds the latest one.
            Signals.Get<MailMessagesChangedSignal>().AddListener((id, mail) => inbox = mail);

            Send("Communications.SendMailToShip", new { sender = "Command", subject = "Orders", body = "Proceed", encrypted = true });
            // Assert.Single also fails if mail did not arrive or arrived twice.
            Assert.True(Assert.Single(inbox).Encrypted);

            // Mail is addressed by the MessageId the ship assigned, taken from the received list.
            Send("Communications.SetMailEncrypted", new { id = inbox[0].MessageId, value = false });
            Assert.False(Assert.Single(inbox).Encrypted);
            Assert.Equal("Orders", inbox[0].Subject);

            Send("Communications.DeleteMailToShip", new { id = inbox[0].MessageId });
            Assert.Empty(inbox);
        }

        [Theory]
        [InlineData("Damage", "Hull breach", "Damage")]
        [InlineData("", "Something happened", "Info")]
        public void J33_RegisteredEventsReachTheEventHud(string type, string value, string shownType)
        {
            Host();
            var events = new List<(string, string)>();
            Signals.Get<OnEventRegisteredSignal>().AddListener((id, t, v) => events.Add((t, v)));

            Send("Alerts.RegisterEvent", new { type, value });

            Assert.Contains((shownType, value), events);
        }

        [Fact]
        public void J34_MissionBriefingAndObjectives()
        {
            Host();
            string briefing = null, objectives = null;
            Signals.Get<MissionBriefingChangedSignal>().AddListener((id, value) => briefing = value);
            Signals.Get<MissionObjectivesJsonChangedSignal>().AddListener((id, value) => objectives = value);

            Send("Mission.SetMissionBriefing", new { value = "Escort the convoy" });
            Send("Mission.AddObjective", new { id = "Meet the convoy" });
            Send("Mission.UpdateObjectiveStatus", new { id = "Meet the convoy", status = "Completed" });

            Assert.Equal("Escort the convoy", briefing);
            // Objectives arrive as a JSON string, so they are deserialized to find the entry's
            // status.
            var list = Newtonsoft.Json.JsonConvert.DeserializeObject<List<VALVATOR.CoreTypes.Mission.MissionObjective>>(objectives);
            Assert.Equal(VALVATOR.CoreTypes.Mission.MissionObjectiveStatus.Completed, list.Find(o => o.id == "Meet the convoy").status);
        }
        [Fact]
        public void J21_TractorBeamLocksOnAndTowsAnNpcUsingACharge()
        {
            // Activation takes one of the two charges (2 to 1) and starts towing; deactivation
            // reports target -1 and stops it.
            Host();
            Send("Inventory.AddSlot", new { id = "TractorBeamCharge", quantity = 2, capacity = 5 });
            // Placed 100 units away, within the power-limited range the later refusal test relies
            // on.
            SpawnedObject npc = SpawnNpc(100f, 0f);
            Frames(70); // the beam's slow update measures its range from the tractor beam's power
            var targets = new List<int>();
            Signals.Get<TractorBeamTargetChangedSignal>().AddListener((id, target) => targets.Add(target));

            Send("TractorBeam.Activate", new { targetId = npc.Id });
            Assert.Equal(new List<int> { npc.Id }, targets);
            Assert.Equal(1, Quantity("TractorBeamCharge"));
            Assert.True(npc.NpcMotionState.BeingTowed);

            Send("TractorBeam.Deactivate", new { });
            Assert.Equal(new List<int> { npc.Id, -1 }, targets);
            Assert.False(npc.NpcMotionState.BeingTowed);
        }

        /// <summary>
        /// With the damage multiplier at 2 the hit takes 40 health off the ten systems with shields
        /// down and 33 with them up, so raised shields absorb 7. The hit must also raise exactly
        /// one ShipImpactSignal and play the ShipDamage clip.
        /// </summary>
        [Theory]
        [InlineData(false, 40)]
        [InlineData(true, 33)]
        public void J23_AHitIsPartlyAbsorbedByRaisedShieldsAndDamagesSystems(bool shieldsUp, int expectedDamage)
        {
            Host();
            Send("Defense.SetDamageMultiplier", new { value = 2f });
            Send("Defense.SetShieldsUp", new { value = shieldsUp });
            Frames(60);
            var sounds = Object.FindFirstObjectByType<VALVATOR.Audio.SoundEffectController>(); // the viewscreen's speakers
            VALVATOR.Audio.SoundEffect damageSound = null;
            // Waits for the damage sound to load; its clip is compared against what the speakers
            // play.
            Assert.True(EngineLoop.RunUntil(() => (damageSound = Table.Get<VALVATOR.Audio.SoundEffectLoader>(sounds, "soundEffectLoader")
                .GetSoundEffectForIdIfLoaded("ShipDamage")) != null, 300), "no damage sound loaded");
            Weapon missile = null;
            Signals.Get<RequestWeaponSignal>().Dispatch("Missile", weapon => missile = weapon);
            var impacts = new List<Vector3>();
            Signals.Get<ShipImpactSignal>().AddListener((id, direction) => impacts.Add(direction));
            string[] systems = { "Engines", "Weapons", "Shields", "Sensors", "Communications", "Hyperdrive", "TractorBeam", "SynthesisLab", "Stealth", "Reactor" };
            // Total health before the hit; the damage is the drop in this sum, compared to three
            // decimals.
            float before = systems.Sum(Health);

            Transform model = Table.Get<Transform>(Ship.GetComponent<VALVATOR.Ship.Systems.ShipDamageHandler>(), "model");
            // Hits a point 50 units in front of the ship's model, with no attacker and a random
            // target system.
            Ship.GetComponent<SpawnedObject>().ApplyWeaponHit(null, model.position + model.forward * 50f, missile, WeaponTarget.Random);

            Assert.Equal(expectedDamage, before - systems.Sum(Health), 3);
            Frames(2);
            Assert.Single(impacts);
            Assert.True(EngineLoop.RunUntil(() => Table.Get<AudioSource[]>(sounds, "audioSources").Any(s => s.isPlaying && s.clip == damageSound.clip), 30),
                "the hit played no damage sound");
        }

        [Fact]
        public void J26_ARepairCrewWalksToADamagedSystemAndRepairsIt()
        {
            // Engines at 50 health are repaired: assigning Crew1 reports InTransit. The dispatched
            // Repairing status stands in for the repairs UI noticing arrival. 130 frames of repair
            // must lift health above 50.
            Host();
            var statuses = new List<string>();
            Signals.Get<RepairCrewStatusChangedSignal>().AddListener((id, crew, status) => { if (crew == "Crew1") statuses.Add(status); });
            Send("Systems.SetSystemHealth", new { system = "Engines", value = 50f });

            Send("Repairs.AssignRepairCrew", new { system = "Engines", crewId = "Crew1" });
            // The command carries raw JSON with CrewId and Status keys, as the UI sends it.
            Signals.Get<SetRepairCrewStatusCommandSignal>().Dispatch(ShipId, "{\"CrewId\":\"Crew1\",\"Status\":\"Repairing\"}"); // the repairs UI: the crew arrived
            Frames(130);

            Assert.Equal(new List<string> { "InTransit", "Repairing" }, statuses);
            Assert.True(Health("Engines") > 50f, $"Engines at {Health("Engines")}");
        }

        [Fact]
        public void J29_HyperdrivePreparesTheCrewAndJumpsToANeighbouringLocation()
        {
            // Engineering is logged in so the preparation has a crew to give tasks to. The
            // one-second jump and full charge let a checked jump pass. Completing the special
            // procedure moves preparation to Prepared. The jump then reports Outpost at once and
            // arrival later.
            Host();
            LogIn("Engineering");
            Send("Hyperdrive.SetStarMap", new { id = "Frontier" });
            Send("Hyperdrive.SetStarMapCurrentLocation", new { value = "Home" });
            Send("Hyperdrive.SetHyperjumpDuration", new { value = 1f });
            Send("Hyperdrive.SetHyperdriveCharge", new { value = 1f });
            var preparation = new List<HyperjumpPreparationState>();
            var jumpingTo = new List<string>();
            string location = null;
            Signals.Get<HyperjumpPreparationChangedSignal>().AddListener((id, value) => preparation.Add(value.PreparationState));
            Signals.Get<HyperjumpingToChangedSignal>().AddListener((id, value) => jumpingTo.Add(value));
            Signals.Get<StarMapCurrentLocationChangedSignal>().AddListener((id, value) => location = value);

            Send("Hyperdrive.TriggerPrepareForHyperjump", new { });
            Send("ControlCenter.CompleteSpecialProcedure", new { }); // the crew has done every task
            Assert.True(EngineLoop.RunUntil(() => preparation.Contains(HyperjumpPreparationState.Prepared), 300), string.Join(",", preparation));

            Send("Hyperdrive.TriggerHyperjump", new { locationId = "Outpost", hyperspaceVideoId = "", performValidationChecks = true });
            Assert.Equal("Outpost", jumpingTo[0]);
            Assert.True(EngineLoop.RunUntil(() => location == "Outpost", 600), "the ship did not arrive");
        }

        [Fact]
        public void J31_SpecialProcedureGivesTasksToLoggedInStationsAndCompletes()
        {
            // Two assists finish the procedure: progress reaches 1 and the procedure title is
            // cleared.
            Host();
            LogIn("Engineering");
            string procedure = null, tasks = null;
            var progress = new List<float>();
            Signals.Get<ControlCenterSpecialProcedureChangedSignal>().AddListener((id, value) => procedure = value);
            Signals.Get<ControlCenterTasksChangedSignal>().AddListener((id, value) => tasks = value);
            Signals.Get<ControlCenterProgressChangedSignal>().AddListener((id, value) => progress.Add(value));

            Send("ControlCenter.StartSpecialProcedure", new { title = "Emergency Power Reroute", tasksPerCrew = 2, cueCardId = "" });
            Assert.Equal("Emergency Power Reroute", procedure);
            Assert.Contains("Engineering", tasks);

            // The FD's assist button completes a task for the crew (a task may already match its gizmo and be done).
            Send("ControlCenter.AssistSpecialProcedure", new { });
            Send("ControlCenter.AssistSpecialProcedure", new { });
            Assert.Contains(1f, progress);
            Assert.True(string.IsNullOrEmpty(procedure), procedure); // completed, then cleared
        }

        /// <summary>
        /// The cases show a charge costs 2 Dilithium: 4 gives 1 charge with 2 left, while 1 is too
        /// little and is kept, with no change signal for the charge slot.
        /// </summary>
        [Theory]
        [InlineData(4, 1, 2)]
        [InlineData(1, 0, 1)]
        public void J35_SynthesisBuildsAnItemFromItsBlueprint(int dilithium, int charges, int dilithiumLeft)
        {
            Host();
            Send("Inventory.AddSlot", new { id = "Dilithium", quantity = dilithium, capacity = 10 });
            Send("Inventory.AddSlot", new { id = "TractorBeamCharge", quantity = 0, capacity = 5 });
            var changes = new List<string>();
            Signals.Get<VALVATOR.Ship.Inventory.InventoryState.InventorySlotAndItemChangedSignal>().AddListener((id, slot) => changes.Add(slot.id));

            Send("Inventory.CreateItemFromBlueprint", new { id = "TractorBeamCharge" });

            Assert.Equal(charges, Quantity("TractorBeamCharge"));
            Assert.Equal(dilithiumLeft, Quantity("Dilithium"));
            Assert.Equal(charges > 0, changes.Contains("TractorBeamCharge"));
        }

        /// <summary>
        /// A full output slot (5 of 5) stops the build, and the ingredients stay.
        /// </summary>
        [Fact]
        public void J35_SynthesisIntoAFullSlotKeepsTheIngredients()
        {
            Host();
            Send("Inventory.AddSlot", new { id = "Dilithium", quantity = 4, capacity = 10 });
            Send("Inventory.AddSlot", new { id = "TractorBeamCharge", quantity = 5, capacity = 5 });

            Send("Inventory.CreateItemFromBlueprint", new { id = "TractorBeamCharge" });

            Assert.Equal(5, Quantity("TractorBeamCharge"));
            Assert.Equal(4, Quantity("Dilithium"));
        }

        [Fact]
        public void J49_TimersFireTheirCueCardAndCountersFeedCounterConditions()
        {
            // The timer fires Demo_Welcome after 1 s, and its event shows the cue card ran.
            // Counters go 2 then 3. A cue guarded by "GreaterThan 2" then runs because Kills is 3.
            Host();
            var timers = new List<(string, int, bool)>();
            var counters = new List<(string, int)>();
            var events = new List<string>();
            Signals.Get<TimerChangedSignal>().AddListener((id, timer) => timers.Add(timer));
            Signals.Get<CounterChangedSignal>().AddListener((id, value) => counters.Add((id, value)));
            Signals.Get<OnEventRegisteredSignal>().AddListener((id, type, value) => events.Add(value));

            Send("Scripts.SetTimer", new { id = "Countdown", minutes = 0, seconds = 1, cueCardId = "Demo_Welcome" });
            // Tuple fields are id, the seconds left and, going by the name, whether it runs; only
            // their values are checked.
            Assert.Contains(("Countdown", 1, true), timers);
            Assert.True(EngineLoop.RunUntil(() => events.Contains("Welcome aboard."), 200), "the timer's cue card did not run");

            Cue.CreateAndExecute("Scripts.SetCounter", new { id = "Kills", value = 2 }, -1);
            Cue.CreateAndExecute("Scripts.UpdateCounter", new { id = "Kills", delta = 1 }, -1);
            Frames(3);
            Assert.Equal(new List<(string, int)> { ("Kills", 2), ("Kills", 3) }, counters);

            var guarded = new Cue
            {
                type = "Alerts.RegisterEvent",
                Data = Newtonsoft.Json.Linq.JObject.FromObject(new { type = "Info", value = "Three kills" }),
                Condition = Newtonsoft.Json.Linq.JObject.FromObject(new { ConditionType = "Counter", CounterId = "Kills", Comparison = "GreaterThan", Threshold = 2 }),
            };
            // Executed without awaiting; the frames after it let the condition check and the event
            // finish.
            guarded.Execute(ShipId).Forget();
            Frames(3);
            Assert.Contains("Three kills", events);
        }

        [Fact]
        public void J51_ASnapshotRestoresTheWholeShip()
        {
            // Saves a snapshot after changing many states, then changes them all back. Loading
            // with characters=false must restore each one. Losses, set only after the save, must
            // not exist after the load.
            Host();
            Send("Systems.SetSystemPowerLevel", new { system = "Shields", value = 90f });
            Send("Alerts.SetAlertLevel", new { value = "Red" });
            Send("Mission.SetMissionBriefing", new { value = "Hold the line" });
            Send("Communications.SendMailToShip", new { sender = "Command", subject = "Orders", body = "Hold", encrypted = false });
            Send("Defense.SetShieldsUp", new { value = true });
            Send("Inventory.SetItemQuantity", new { id = "Missile", quantity = 4 });
            Send("Hyperdrive.SetStarMap", new { id = "Frontier" });
            Send("Hyperdrive.SetStarMapCurrentLocation", new { value = "Outpost" });
            Cue.CreateAndExecute("Scripts.SetCounter", new { id = "Kills", value = 7 }, -1);
            Send("Stage.SaveSnapshot", new { name = "Before" });
            // The save writes Snapshots/Before.json in the content pack; its existence marks the
            // save as finished.
            Assert.True(EngineLoop.RunUntil(() => System.IO.File.Exists(System.IO.Path.Combine(
                VALVATOR.Config.ConfigManager.ContentPackPath, "Snapshots", "Before.json")), 300), "no snapshot file");
            Cue.CreateAndExecute("Scripts.SetCounter", new { id = "Losses", value = 3 }, -1); // not in the snapshot: gone after the load

            Send("Systems.SetSystemPowerLevel", new { system = "Shields", value = 10f });
            Send("Alerts.SetAlertLevel", new { value = "Green" });
            Send("Mission.SetMissionBriefing", new { value = "Go home" });
            Send("Communications.ResetMail", new { });
            Send("Defense.SetShieldsUp", new { value = false });
            Send("Inventory.SetItemQuantity", new { id = "Missile", quantity = 9 });
            Send("Hyperdrive.SetStarMapCurrentLocation", new { value = "Home" });
            Cue.CreateAndExecute("Scripts.SetCounter", new { id = "Kills", value = 0 }, -1);
            // Listeners are added after the changes following the save, so they record only what
            // the load restores.
            string alert = null, briefing = null;
            List<MailMessage> inbox = null;
            bool? shields = null;
            int kills = -1;
            string location = null;
            Signals.Get<StarMapCurrentLocationChangedSignal>().AddListener((id, value) => location = value);
            Signals.Get<AlertLevelChangedSignal>().AddListener((id, value) => alert = value);
            Signals.Get<MissionBriefingChangedSignal>().AddListener((id, value) => briefing = value);
            Signals.Get<MailMessagesChangedSignal>().AddListener((id, value) => inbox = value);
            Signals.Get<ShieldsUpChangedSignal>().AddListener((id, value) => shields = value);
            Signals.Get<CounterChangedSignal>().AddListener((id, value) => kills = value);

            Send("Stage.LoadSnapshot", new { name = "Before", options = new VALVATOR.CoreTypes.Saving.LoadSnapshotOptions { characters = false } });
            // Red is the saved alert level, so seeing it marks the load as under way; the ten
            // frames let the remaining states apply.
            Assert.True(EngineLoop.RunUntil(() => alert == "Red", 300), "snapshot not loaded");
            Frames(10);

            Assert.Equal(90f, Power("Shields"));
            Assert.Equal("Hold the line", briefing);
            Assert.Equal("Orders", Assert.Single(inbox).Subject);
            Assert.True(shields);
            Assert.Equal(7, kills);
            bool losses = true;
            // The callback's found flag shows whether the counter exists; false means the load
            // removed it.
            Signals.Get<RequestCounterValueSignal>().Dispatch("Losses", (found, value) => losses = found);
            Assert.False(losses);
            Assert.Equal(4, Quantity("Missile"));
            Assert.Equal("Outpost", location);
        }
        // J21: the tractor beam refuses without a charge, and out of its range (power-limited: half power, 250 of 500).
        [Theory]
        [InlineData(0, 100f)]
        [InlineData(2, 400f)]
        public void TractorBeamRefusesWithoutChargesOrOutOfRange(int charges, float distance)
        {
            // With no charge at 100 units, or two charges at 400 units beyond the 250 reach,
            // activation sends no target signal, uses no charge and starts no tow.
            Host();
            Send("Inventory.AddSlot", new { id = "TractorBeamCharge", quantity = charges, capacity = 5 });
            SpawnedObject npc = SpawnNpc(distance, 0f);
            Frames(70);
            var targets = new List<int>();
            Signals.Get<TractorBeamTargetChangedSignal>().AddListener((id, target) => targets.Add(target));

            Send("TractorBeam.Activate", new { targetId = npc.Id });

            Assert.Empty(targets);
            Assert.Equal(charges, Quantity("TractorBeamCharge"));
            Assert.False(npc.NpcMotionState.BeingTowed);
        }

        // J29: a checked hyperjump needs charge, a prepared crew and a route from the current location.
        [Theory]
        [InlineData(0.1f, true, "Outpost")]
        [InlineData(1f, false, "Outpost")]
        [InlineData(1f, true, "Home")]
        public void HyperjumpChecksStopAJumpThatIsNotReady(float charge, bool prepared, string destination)
        {
            // Each case breaks one check: charge 0.1, not prepared, or Home as the destination
            // while already at Home. No jump starts.
            Host();
            Send("Hyperdrive.SetStarMap", new { id = "Frontier" });
            Send("Hyperdrive.SetStarMapCurrentLocation", new { value = "Home" });
            Send("Hyperdrive.SetHyperdriveCharge", new { value = charge });
            Send("Hyperdrive.SetPreparedForHyperjump", new { value = prepared });
            var jumpingTo = new List<string>();
            Signals.Get<HyperjumpingToChangedSignal>().AddListener((id, value) => jumpingTo.Add(value));

            Send("Hyperdrive.TriggerHyperjump", new { locationId = destination, hyperspaceVideoId = "", performValidationChecks = true });

            Assert.Empty(jumpingTo);
        }

        // J4: every ship state answers only the cues addressed to its own ship.
        [Fact]
        public void CuesForAnotherShipLeaveThePlayerShipAlone()
        {
            // Both cues go to ship 7. The alert listener stays null and Shields keep their
            // starting 50.
            Host();
            string alert = null;
            Signals.Get<AlertLevelChangedSignal>().AddListener((id, value) => alert = value);

            Cue.CreateAndExecute("Alerts.SetAlertLevel", new { value = "Red" }, 7);
            Cue.CreateAndExecute("Systems.SetSystemPowerLevel", new { system = "Shields", value = 90f }, 7);
            Frames(3);

            Assert.Null(alert);
            Assert.Equal(50f, Power("Shields"));
        }
    }
}
