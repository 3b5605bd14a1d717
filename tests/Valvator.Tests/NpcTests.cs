using System.Collections.Generic;
using System.Linq;
using deVoid.Utils;
using UnityEngine;
using Valvator.Player;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Motion;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using Xunit;

namespace Valvator.Tests
{
    // NPCs and helm motion: NPCs spawn from the stage cues, obey motion and combat orders, take hits, run their
    // triggers; the helm moves the player ship. Positions in cues use the FD's axes (x, y across, z up).
    public class NpcTests : GameTest
    {
        /// <summary>
        /// Spawns through the stage cue and waits up to 60 frames for the list to grow. It relies
        /// on the new NPC being appended last.
        /// </summary>
        private static SpawnedObject Spawn(string id, Vector3 position)
        {
            int before = SpawnedObject.AllSpawnedObjects.Count;
            // Position is given in FD axes; the loader turns it into world axes.
            Cue.CreateAndExecute("Stage.SpawnCharacter", new { ids = new[] { id }, position = new { position.x, position.y, position.z } }, -1);
            Assert.True(EngineLoop.RunUntil(() => SpawnedObject.AllSpawnedObjects.Count > before, 60), "no NPC spawned");
            return SpawnedObject.AllSpawnedObjects.Last();
        }

        /// <summary>
        /// Throws if no player ship is on the stage.
        /// </summary>
        private static SpawnedObject Ship => SpawnedObject.AllSpawnedObjects.First(o => o.IsPlayerShip);

        /// <summary>
        /// A destroyed Unity object compares equal to null while the reference stays set. The first
        /// test means destroyed; the second means it was also dropped from the list.
        /// </summary>
        private static bool Gone(SpawnedObject npc) => npc == null && !SpawnedObject.AllSpawnedObjects.Contains(npc);

        // A game hosted with one more character file in the content pack. The characters are read once per run of the
        // program (kept in the loader's statics), so this run reads them afresh, and spawns wait until that read is done.
        private static void HostWithCharacter(string file, string json)
        {
            // The field is looked up by name. If it is renamed, GetField returns null and SetValue
            // throws. It is cleared before hosting so that the host run does the read.
            typeof(CharacterLoader).GetField("_sharedIsLoaded", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            Table.ProvideContentPack();
            // The file is written after the pack is provided and before hosting, so the read at
            // host time sees it.
            System.IO.File.WriteAllText(System.IO.Path.Combine(Application.persistentDataPath, "ContentPack", "Characters", file), json);
            Host();
            Assert.True(EngineLoop.RunUntil(() => UnityEngine.Object.FindFirstObjectByType<CharacterLoader>().IsLoaded, 600), "characters not read");
        }

        // J39: the FD's spawn cue puts the character of the config at the dropped point (FD axes to world axes).
        [Fact]
        public void SpawnCharacter_PutsTheNpcFromItsConfigAtThePoint()
        {
            Host();
            SpawnedObject npc = Spawn("Example_Fighter", new Vector3(100f, 200f, 50f));
            Assert.Equal("Fighter", npc.CharacterState.CharacterName);
            // FD axes become world axes by swapping y and z: FD (100, 200, 50) lands at world
            // (100, 50, 200).
            Assert.Equal(new Vector3(100f, 50f, 200f), npc.transform.position);
            Assert.Equal(50f, npc.NpcHealthState.Health);
            Assert.Equal(20f, npc.NpcHealthState.Shields);
            Assert.Contains("Raider", npc.NpcAffiliationState.Labels);
        }

        // J39: an unknown id spawns nothing; overrides replace the config's name and health.
        [Fact]
        public void SpawnCharacter_UnknownIdSpawnsNothing_OverridesApply()
        {
            Host();
            int before = SpawnedObject.AllSpawnedObjects.Count;
            // Only shows that nothing appeared within 10 frames; "before" stays valid for the next
            // spawn.
            Cue.CreateAndExecute("Stage.SpawnCharacter", new { ids = new[] { "No_Such_Character" } }, -1);
            Frames(10);
            Assert.Equal(before, SpawnedObject.AllSpawnedObjects.Count);

            Cue.CreateAndExecute("Stage.SpawnCharacter", new { ids = new[] { "Example_Drone" }, overrides = new { name = "Scout", Health = 40f } }, -1);
            Assert.True(EngineLoop.RunUntil(() => SpawnedObject.AllSpawnedObjects.Count > before, 60));
            SpawnedObject npc = SpawnedObject.AllSpawnedObjects.Last();
            Assert.Equal("Scout", npc.CharacterState.CharacterName);
            Assert.Equal(40f, npc.NpcHealthState.Health);
        }

        // J40: the FD drags an NPC's blip: the NPC is put at the new point.
        [Fact]
        public void SetPosition_MovesTheNpc()
        {
            Host();
            SpawnedObject npc = Spawn("Example_Drone", Vector3.zero);
            // This command takes world axes directly: the point is asserted unchanged, with no y/z
            // swap as in the spawn cue.
            npc.CharacterState.CmdSetPosition(new Vector3(300f, 10f, -40f));
            Frames(2);
            Assert.Equal(new Vector3(300f, 10f, -40f), npc.transform.position);
        }

        // J40: delete, warp out and clear the stage each take the NPC off the stage (and off every sensor list).
        [Theory]
        [InlineData("Stage.DeleteCharacter")]
        [InlineData("WarpOut")]
        [InlineData("Stage.ClearStage")]
        public void DeleteWarpOutOrClear_TakesTheNpcOffTheStage(string order)
        {
            Host();
            SpawnedObject npc = Spawn("Example_Fighter", new Vector3(0f, 500f, 0f));
            var despawned = new List<int>();
            Signals.Get<CharacterDespawnedSignal>().AddListener(despawned.Add);
            // Warp out has no cue of its own; it is the Departing motion state, which can take
            // several frames, hence the 300-frame wait.
            if (order == "WarpOut")
            {
                Cue.CreateAndExecute("Character.SetMotionState", new { state = "Departing" }, npc.Id);
            }
            else
            {
                Cue.CreateAndExecute(order, new { }, npc.Id);
            }
            Assert.True(EngineLoop.RunUntil(() => Gone(npc), 300), "NPC still on the stage");
            // Clearing the stage is checked only for removal, not for the despawn signal.
            if (order != "Stage.ClearStage")
            {
                Assert.Contains(npc.Id, despawned);
            }
            // The player ship must survive even a stage clear.
            Frames(60);
            Assert.Contains(SpawnedObject.AllSpawnedObjects, o => o.IsPlayerShip);
        }

        // J41: each movement order steers the NPC toward its goal over frames.
        [Theory]
        [InlineData("Following")]
        [InlineData("Ramming")]
        [InlineData("PointGoalNavigation")]
        [InlineData("Patrolling")]
        public void MotionOrder_MovesTheNpcTowardItsGoal(string state)
        {
            Host();
            SpawnedObject other = Spawn("Example_Drone", new Vector3(0f, 1000f, 0f));
            SpawnedObject npc = Spawn("Example_Fighter", Vector3.zero);
            Vector3 goal = other.transform.position;
            var point = new { x = goal.x, y = goal.y, z = goal.z };
            // The goal is a world position, but waypoints are given in FD axes, so y and z swap
            // back. The drone dropped at FD (0, 1000, 0) sits at world (0, 0, 1000), which gives
            // point (0, 0, 1000) and waypoint (0, 1000, 0).
            var waypoint = new { x = goal.x, y = goal.z, z = goal.y };
            // One cue carries every field any state may read: the target id for following and
            // ramming, the point, and the waypoints for patrolling.
            Cue.CreateAndExecute("Character.SetMotionState", new { state, Id = other.Id, Point = point, waypoints = new[] { waypoint } }, npc.Id);
            float start = Vector3.Distance(npc.transform.position, goal);
            Frames(120);
            Assert.True(Vector3.Distance(npc.transform.position, goal) < start - 50f, $"NPC did not close in: {npc.transform.position}");
        }

        // J41: meandering wanders off; holding position keeps the NPC where it is.
        [Theory]
        [InlineData("Meandering", true)]
        [InlineData("HoldPosition", false)]
        public void MeanderAndHold(string state, bool moves)
        {
            Host();
            SpawnedObject npc = Spawn("Example_Fighter", new Vector3(0f, 500f, 0f));
            Vector3 start = npc.transform.position;
            // Speed is set first so that Meandering has a speed to move at. HoldPosition must stay
            // within 1 unit even with that speed set.
            Cue.CreateAndExecute("Character.SetNormalizedSpeed", new { value = 0.5f }, npc.Id);
            Cue.CreateAndExecute("Character.SetMotionState", new { state }, npc.Id);
            Frames(120);
            Assert.Equal(moves, Vector3.Distance(npc.transform.position, start) > 1f);
        }

        // J42: made hostile to drones, the fighter picks the drone up within its aggro range, attacks it and its missiles
        // take the drone's health down; on hold fire it does not shoot.
        [Theory]
        [InlineData("Auto", true)]
        [InlineData("HoldFire", false)]
        public void HostileNpc_FiresAtItsEnemy(string stance, bool fires)
        {
            Host();
            SpawnedObject drone = Spawn("Example_Drone", new Vector3(0f, 400f, 0f));
            SpawnedObject npc = Spawn("Example_Fighter", Vector3.zero);
            Cue.CreateAndExecute("Character.SetCombatState", new { state = stance }, npc.Id);
            Cue.CreateAndExecute("Character.AddEnemy", new { label = "Drone" }, npc.Id);
            // The drone's config health is taken as 100. On HoldFire this waits the full 600
            // frames and returns false.
            bool hit = EngineLoop.RunUntil(() => drone.NpcHealthState.Health < 100f, 600);
            Assert.Equal(fires, hit);
            // On hold fire the drone is not even taken as the target.
            Assert.Equal(fires, npc.NpcCombatState.Target == drone);
        }

        // J20 (server side): a missile fired at an NPC hits it; the shields take most of the hit, the hull the rest.
        [Fact]
        public void WeaponHit_DropsTheNpcsShieldsAndHealth()
        {
            Host();
            SpawnedObject attacker = Spawn("Example_Fighter", Vector3.zero);
            SpawnedObject target = Spawn("Example_Fighter", new Vector3(0f, 300f, 0f));
            var health = new List<float>();
            Signals.Get<CharacterHealthChangedSignal>().AddListener((id, value) => { if (id == target.Id) health.Add(value); });
            Cue.CreateAndExecute("Character.SetCombatState", new { state = "Attack", Id = target.Id }, attacker.Id);
            Assert.True(EngineLoop.RunUntil(() => target.NpcHealthState.Shields < 20f, 600), "no hit");
            // The hit took 17 off the shields (20 to 3) and 3 off the hull (50 to 47), 20 in all;
            // compared to three decimal places.
            Assert.Equal(3f, target.NpcHealthState.Shields, 3);
            Assert.Equal(47f, target.NpcHealthState.Health, 3);
            Assert.Contains(47f, health);
        }

        // J43: the FD edits the NPC's details, health, shields and sensor colour; each change is announced.
        [Fact]
        public void FdEdits_ChangeDetailsHealthShieldsAndAppearance()
        {
            Host();
            SpawnedObject npc = Spawn("Example_Fighter", Vector3.zero);
            string name = null;
            var health = new List<float>();
            // These listeners ignore the id; with one NPC, every change is this one's.
            Signals.Get<CharacterNameChangedSignal>().AddListener((id, value) => name = value);
            Signals.Get<CharacterHealthChangedSignal>().AddListener((id, value) => health.Add(value));
            Cue.CreateAndExecute("Character.SetName", new { name = "Marauder" }, npc.Id);
            Cue.CreateAndExecute("Character.SetClassification", new { classification = "Pirate" }, npc.Id);
            // The new maximum comes before the health edit. Health is clamped to the maximum, so
            // 70 set first would be cut to the config's 50.
            Cue.CreateAndExecute("Character.SetMaxHealth", new { value = 80f }, npc.Id);
            Cue.CreateAndExecute("Character.SetHealth", new { value = 70f }, npc.Id);
            Cue.CreateAndExecute("Character.SetShields", new { value = 5f }, npc.Id);
            // Given without '#', stored with a leading '#'.
            Cue.CreateAndExecute("Character.SetSensorSpriteColor", new { value = "00FF00" }, npc.Id);
            Frames(2);
            Assert.Equal("Marauder", name);
            Assert.Equal("Pirate", npc.CharacterState.Classification);
            Assert.Equal(80f, npc.NpcHealthState.MaxHealth);
            Assert.Contains(70f, health);
            // Allows up to one point of change in the two frames after the edit; the shields
            // likewise.
            Assert.InRange(npc.NpcHealthState.Health, 70f, 71f);
            Assert.InRange(npc.NpcHealthState.Shields, 5f, 6f);
            Assert.Equal("#00FF00", npc.NpcAppearanceState.SensorSpriteColor);
        }

        // J43: health and shields stay within their maximum; a dead NPC's health is not set again.
        [Fact]
        public void HealthEdits_AreClampedAndDeadStaysDead()
        {
            Host();
            SpawnedObject npc = Spawn("Example_Fighter", Vector3.zero);
            // 500 exceeds both maxima: the config's 50 health and 20 shields.
            Cue.CreateAndExecute("Character.SetHealth", new { value = 500f }, npc.Id);
            Cue.CreateAndExecute("Character.SetShields", new { value = 500f }, npc.Id);
            Frames(2);
            Assert.Equal(50f, npc.NpcHealthState.Health);
            Assert.Equal(20f, npc.NpcHealthState.Shields);
            Cue.CreateAndExecute("Character.SetHealth", new { value = 0f }, npc.Id);
            // Sent after death, so it must be ignored.
            Cue.CreateAndExecute("Character.SetHealth", new { value = 30f }, npc.Id);
            Frames(2);
            Assert.False(npc.NpcHealthState.Alive);
            Assert.Equal(0f, npc.NpcHealthState.Health);
        }

        // J44: the config's triggers run their cue cards on spawn and on death, and the death leaves the config's debris.
        [Fact]
        public void Triggers_RunOnSpawnAndDeath_DeathLeavesDebris()
        {
            Host();
            var counters = new Dictionary<string, int>();
            Signals.Get<CounterChangedSignal>().AddListener((id, value) => counters[id] = value);
            SpawnedObject npc = Spawn("Example_Fighter", new Vector3(0f, 600f, 0f));
            Assert.True(EngineLoop.RunUntil(() => counters.ContainsKey("NpcSpawned"), 120), "spawn trigger did not run");

            Cue.CreateAndExecute("Character.SetHealth", new { value = 0f }, npc.Id);
            Assert.True(EngineLoop.RunUntil(() => counters.ContainsKey("NpcDied"), 120), "death trigger did not run");
            Assert.True(EngineLoop.RunUntil(() => SpawnedObject.AllSpawnedObjects.Any(o => o.CharacterState?.CharacterId == "Example_Debris"), 300), "no debris");
            SpawnedObject debris = SpawnedObject.AllSpawnedObjects.First(o => o.CharacterState.CharacterId == "Example_Debris");
            Assert.Equal(npc.transform.position, debris.transform.position);
            Assert.DoesNotContain(npc, SpawnedObject.AllSpawnedObjects);
        }

        // J44: the config's collision trigger runs its cue card when the NPC runs into the player ship.
        [Fact]
        public void Trigger_RunsOnCollision()
        {
            Host();
            int collisions = 0;
            Signals.Get<CounterChangedSignal>().AddListener((id, value) => { if (id == "NpcCollided") collisions = value; });
            SpawnedObject npc = Spawn("Example_Fighter", new Vector3(0f, 300f, 0f));
            // Sitting 300 units off for 30 frames without orders must not count as a collision.
            Frames(30);
            Assert.Equal(0, collisions);
            Cue.CreateAndExecute("Character.SetMotionState", new { state = "Ramming", Id = Ship.Id }, npc.Id);
            Assert.True(EngineLoop.RunUntil(() => collisions > 0, 600), "collision trigger did not run");
        }

        // J44: a character file that gives no sensor colour spawns a whole NPC (health, labels), shown white on the sensors.
        [Fact]
        public void CharacterWithoutSensorColour_SpawnsWhole()
        {
            HostWithCharacter("Example_Buoy.json",
                "{ \"id\": \"Example_Buoy\", \"name\": \"Buoy\", \"labels\": [ \"Beacon\" ], \"health\": { \"Value\": 30, \"MaxValue\": 30 } }");
            SpawnedObject npc = Spawn("Example_Buoy", Vector3.zero);
            Frames(2);
            Assert.Equal(30f, npc.NpcHealthState.Health);
            Assert.Contains("Beacon", npc.NpcAffiliationState.Labels);
            Assert.Equal("#FFFFFF", npc.NpcAppearanceState.SensorSpriteColor);
        }

        // J43: an NPC with targetable engines whose health the FD takes below a fifth has its engines out: it no longer moves.
        [Fact]
        public void EnginesOut_NpcStopsMoving()
        {
            HostWithCharacter("Example_Tug.json",
                "{ \"id\": \"Example_Tug\", \"name\": \"Tug\", \"health\": { \"Value\": 100, \"MaxValue\": 100 }, \"motion\": { \"CanMove\": true }, \"targetableSystems\": { \"Engines\": true } }");
            SpawnedObject npc = Spawn("Example_Tug", new Vector3(0f, 500f, 0f));
            Cue.CreateAndExecute("Character.SetHealth", new { value = 10f }, npc.Id);
            Cue.CreateAndExecute("Character.SetNormalizedSpeed", new { value = 0.5f }, npc.Id);
            Cue.CreateAndExecute("Character.SetMotionState", new { state = "Meandering" }, npc.Id);
            Vector3 start = npc.transform.position;
            Frames(120);
            Assert.True(Vector3.Distance(npc.transform.position, start) < 1f, $"NPC moved: {npc.transform.position}");
        }

        // J44: a character built on the fighter as its template, giving only its own weapons range, keeps the fighter's
        // weapons: made hostile to drones, it fires at one.
        [Fact]
        public void CharacterOnATemplate_FiresTheTemplatesWeapons()
        {
            HostWithCharacter("Example_Wingman.json",
                "{ \"id\": \"Example_Wingman\", \"template\": \"Example_Fighter\", \"name\": \"Wingman\", \"combat\": { \"WeaponsRange\": 1800 } }");
            SpawnedObject drone = Spawn("Example_Drone", new Vector3(0f, 400f, 0f));
            SpawnedObject npc = Spawn("Example_Wingman", Vector3.zero);
            Cue.CreateAndExecute("Character.AddEnemy", new { label = "Drone" }, npc.Id);
            // The file's own range replaces the fighter's from spawn on. The weapons still come
            // from the template.
            Assert.Equal(1800f, npc.NpcCombatState.WeaponsRange);
            Assert.True(EngineLoop.RunUntil(() => drone.NpcHealthState.Health < 100f, 600), "the wingman did not fire");
        }

        // J15: with the helm station logged in, the throttle cue sets the ship going and steering turns it, frame by frame.
        [Fact]
        public void HelmThrottleAndSteering_MoveTheShip()
        {
            Host();
            SpawnedObject ship = Ship;
            LogInHelm(ship.Id);
            Vector3 start = ship.transform.position;
            Quaternion heading = ship.transform.rotation;
            Cue.CreateAndExecute("Helm.SetThrottle", new { value = 0.5f }, ship.Id);
            Frames(60);
            Assert.True(Vector3.Distance(ship.transform.position, start) > 20f, $"ship did not move: {ship.transform.position}");
            // Throttle alone must leave the heading exactly unchanged.
            Assert.Equal(heading, ship.transform.rotation);
            // Steering goes straight through the helm signal, not a cue. 1 is full turn.
            Signals.Get<SetHelmHorizontalCommandSignal>().Dispatch(ship.Id, 1f);
            Frames(30);
            Assert.True(Quaternion.Angle(heading, ship.transform.rotation) > 5f, "ship did not turn");
        }

        // J16: boost adds speed for a while; reorient levels out the pitch.
        [Fact]
        public void BoostAndReorient()
        {
            Host();
            SpawnedObject ship = Ship;
            LogInHelm(ship.Id);
            HelmState helm = ship.GetComponent<HelmState>();
            Cue.CreateAndExecute("Helm.SetThrottle", new { value = 0.5f }, ship.Id);
            Frames(5);
            // Speed at half throttle, taken as the baseline for the boost.
            float cruise = helm.SpeedModifier;
            Cue.CreateAndExecute("Helm.SetBoost", new { value = true }, ship.Id);
            Frames(5);
            Assert.True(helm.SpeedModifier > cruise);

            // Reads the private pitch transform by its field name.
            Transform pitch = Table.Get<Transform>(ship.GetComponent<SpaceshipMotion>(), "verticalTransform");
            Signals.Get<SetHelmVerticalCommandSignal>().Dispatch(ship.Id, 1f);
            Frames(30);
            // DeltaAngle maps the 0 to 360 Euler angle into -180 to 180, so a slight nose-down of
            // 355 reads as -5 and not as 355.
            Assert.NotEqual(0f, Mathf.DeltaAngle(0f, pitch.localEulerAngles.x), 1);
            // The vertical input is zeroed first, or it would pitch the ship again after the
            // reorient.
            Signals.Get<SetHelmVerticalCommandSignal>().Dispatch(ship.Id, 0f);
            Cue.CreateAndExecute("Helm.Reorient", new { }, ship.Id);
            Frames(5);
            Assert.Equal(0f, Mathf.DeltaAngle(0f, pitch.localEulerAngles.x), 1);
        }

        private static void LogInHelm(int shipId)
        {
            // Connected first, then logged in; the helm tests run with both set.
            Cue.CreateAndExecute("CrewStations.SetConnected", new { station = "Helm", value = true }, shipId);
            Cue.CreateAndExecute("CrewStations.SetLoggedIn", new { station = "Helm", value = true }, shipId);
            Frames(2);
        }
    }
}
