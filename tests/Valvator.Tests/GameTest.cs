using System;
using System.IO;
using deVoid.Utils;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Valvator.Player;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valvator.Tests
{
    // Each test starts from a fresh engine: no objects, no scenes, no signal listeners, an empty data root.
    public abstract class GameTest : IDisposable
    {
        /// <summary>
        /// Unique per test and deleted in Dispose, so saved settings and configs never leak from
        /// one test into the next.
        /// </summary>
        protected readonly string DataRoot;

        protected GameTest()
        {
            // Reset and Clear run before Install, so objects, scenes and listeners left by an
            // earlier test are gone first.
            EngineLoop.Reset();
            Signals.Clear();
            DataRoot = Path.Combine(Path.GetTempPath(), "valvator-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("VALVATOR_DATA_ROOT", DataRoot);
            // Cleared so a headless flag left by an earlier test cannot change how this one
            // starts.
            Environment.SetEnvironmentVariable("VALVATOR_HEADLESS", null);
            Table.Install();
            EngineLoop.Install();
        }

        public virtual void Dispose()
        {
            EngineLoop.Reset();
            Signals.Clear();
            if (Directory.Exists(DataRoot))
            {
                Directory.Delete(DataRoot, true);
            }
        }

        protected static void Frames(int count = 1) => EngineLoop.Step(count);

        // The program's start up to the main menu (Init, then the desktop scene).
        protected static void StartToMainMenu()
        {
            Program.Start();
            Frames(2);
        }

        // A hosted game as the main menu starts it: the server scene added, the host started, the stage loaded, the player
        // ship spawned and initialised from its ship config (J4).
        protected static void Host()
        {
            StartToMainMenu();
            // The start-server screen loads the configs (content pack, ship, script) before it lets the host start.
            var configs = VALVATOR.Config.ConfigManager.Instance.GetConfigsStatusAsync(refresh: true);
            // Each wait is capped in frames (600 here), so a stalled step fails the assert instead
            // of hanging the run.
            Assert.True(EngineLoop.RunUntil(() => configs.Status != Cysharp.Threading.Tasks.UniTaskStatus.Pending, 600), "configs not loaded");
            SceneManager.LoadScene("Server", LoadSceneMode.Additive);
            Assert.True(EngineLoop.RunUntil(() => NetworkServer.active && SceneManager.GetSceneByName("Stage").isLoaded, 600), "host did not start");
            // A non-empty ShipConfigId is the sign that the spawned ship has been initialised from
            // its config.
            Assert.True(EngineLoop.RunUntil(() => UnityEngine.Object.FindFirstObjectByType<VALVATOR.Ship.ShipController>() is { ShipConfigId: { Length: > 0 } }, 600),
                "player ship not initialised");
            Frames(10);
        }
    }
}
