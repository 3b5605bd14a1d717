/*
 * These tests drive the game through its start paths and check the outcome from several sides at
 * once: captured console output, which scenes are loaded, which components exist, signals raised,
 * an HTTP form post and a CSV file. Environment variables pick the headless path or the form URL
 * before the start runs. Signal listeners are attached before the action so that anything raised
 * during the start is recorded. Waits go through EngineLoop.RunUntil, whose result is asserted so
 * that a timeout fails the test instead of hanging it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using deVoid.Utils;
using Mirror;
using Template.Scripts.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Valvator.Player;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using VALVATOR.Setup;
using VALVATOR.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Valvator.Tests
{
    // The start (Init to the main menu or the server), the Reset scene, the demo licence, analytics files and the time switch.
    public class StartTests : GameTest
    {
        /// <summary>
        /// For a name with no loaded scene, GetSceneByName gives an invalid scene whose isLoaded is
        /// false, so this never throws.
        /// </summary>
        private static bool Loaded(string scene) => SceneManager.GetSceneByName(scene).isLoaded;

        /// <summary>
        /// Swaps Console.Out for a StringWriter while run executes and returns whatever was written
        /// to it.
        /// </summary>
        private static string Logged(Action run)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                run();
            }
            finally
            {
                // Restored in finally so that an assertion thrown inside run does not leave later
                // output going into a discarded writer.
                Console.SetOut(console);
            }
            return log.ToString();
        }

        [Fact]
        public void J1_TheStartGoesFromInitToTheMainMenuAndLogsIt()
        {
            string log = Logged(StartToMainMenu);
            Assert.Contains("Loaded scene Init", log);
            Assert.Contains("Loaded scene MainMenu", log);
            // Init must be gone, not merely joined by MainMenu, so the start replaces the scene
            // rather than loading it additively.
            Assert.False(Loaded("Init"));
            Assert.NotNull(Object.FindObjectOfType<VALVATOR.UI.MainMenu.MainMenuController>());
        }

        [Fact]
        public void J1_AHeadlessStartGoesToTheServerScene()
        {
            // Set before Program.Start, which this test expects to take the server path.
            Environment.SetEnvironmentVariable("VALVATOR_HEADLESS", "1");
            // The ship's first cues (its arrival position, then the default script) run from the scripts loaded at start.
            bool arrivalCueLoaded = false;
            // The cue lookup runs at the moment the ship signal fires, so the flag records whether
            // the scripts were already loaded then; the three signal arguments are ignored.
            Signals.Get<VALVATOR.NPCs.Spawning.SpawnManager.InitializeShipSignal>().AddListener((_, _, _) =>
                arrivalCueLoaded = ScriptUtility.Instance.GetCueById("PlayerShipPosition_Origin") != null);
            var events = new List<string>();
            Signals.Get<OnEventRegisteredSignal>().AddListener((_, _, value) => events.Add(value));
            string log = Logged(() =>
            {
                Program.Start();
                // Waiting inside the lambda keeps the console capture open for every frame until
                // the server is active.
                Assert.True(EngineLoop.RunUntil(() => NetworkServer.active, 60));
            });
            Assert.Contains("Loaded scene Server", log);
            Assert.False(Loaded("MainMenu"));
            // An inactive client shows a dedicated server rather than a host.
            Assert.False(NetworkClient.active);
            // The server sets up its stage by itself: the player ship of the selected ship config.
            Assert.True(EngineLoop.RunUntil(() => Loaded("Stage") && Object.FindObjectOfType<VALVATOR.Ship.ShipController>() is { ShipConfigId: { Length: > 0 } }, 600),
                "no stage set up");
            Assert.True(arrivalCueLoaded, "the ship was set up before its scripts loaded");
            Assert.True(EngineLoop.RunUntil(() => events.Contains("Welcome aboard."), 600), "the default script did not run");
        }

        [Fact]
        public void J1_TheResetSceneReturnsToInitAndTheMainMenu()
        {
            StartToMainMenu();
            // DontDestroyOnLoad keeps the object through ordinary scene loads, so its absence
            // afterwards shows Reset cleared persisted objects.
            Object.DontDestroyOnLoad(new GameObject("Leftover"));
            SceneManager.LoadScene("Reset");
            Assert.True(EngineLoop.RunUntil(() => Loaded("MainMenu"), 30));
            Assert.Null(GameObject.Find("Leftover"));
            // Exactly one network manager means the return to Init did not add a second one beside
            // a survivor.
            Assert.Single(Object.FindObjectsByType<VALVATOR.Networking.ValvatorNetworkManager>());
        }

        // A limited-time demo as the scene sets it: the warning shows only within showWarningWithinDays of the expiry date,
        // and an expired demo stays expired whatever key is entered.
        [Theory]
        [InlineData(10, true)]
        [InlineData(-3, false)]
        public void J2_TheDemoWarningShowsWhenTheDemoExpiresSoon(int daysLeft, bool warned)
        {
            // The expiry is an integer in yyyyMMdd form; 10 days ahead is inside the warning
            // window, and -3 is already past.
            int expiry = int.Parse(DateTime.Now.AddDays(daysLeft).ToString("yyyyMMdd"));
            LicenseManager license = Table.Add<LicenseManager>("License Manager", ("limitedTimeDemo", true), ("demoExpirationDate", expiry));
            LicenseManagerUi ui = Table.Add<LicenseManagerUi>("License Manager Ui", ("licenseManager", license));
            // One frame lets the UI evaluate the licence before warningContainer is read.
            Frames(1);
            Assert.Equal(warned, Table.Get<GameObject>(ui, "warningContainer").activeSelf);
            // No key passes the expiry.
            Table.Get<TMP_InputField>(ui, "usernameEntry").text = "admin";
            Table.Get<TMP_InputField>(ui, "licenseKeyEntry").text = "FULL-VERSION-KEY";
            Table.Get<Button>(ui, "submitButton").onClick.Invoke();
            Frames(1);
            // Expired for -3 and not for 10, whatever key was submitted.
            Assert.Equal(daysLeft < 0, license.IsLicenseExpired());
        }

        [Fact]
        public void J60_AnalyticsGoToACsvUnderTheDataRootAndToTheForm()
        {
            int port = FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/form/");
            listener.Start();
            string posted = null;
            // Serves exactly one request; posted is assigned after the response is closed, so a
            // non-null value means the exchange finished.
            Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                context.Response.StatusCode = 200;
                context.Response.Close();
                posted = body;
            });
            Environment.SetEnvironmentVariable("VALVATOR_FORM_URL", $"http://127.0.0.1:{port}/form/");
            try
            {
                StartToMainMenu();
            }
            finally
            {
                // Cleared even if the start throws, so the address does not leak into later tests.
                Environment.SetEnvironmentVariable("VALVATOR_FORM_URL", null);
            }

            DataCaptureUtility.Log("Starting client as Helm");
            Assert.True(EngineLoop.RunUntil(() => posted != null, 300), "no form post");
            // The body arrives URL-encoded; decoding it makes the entry.10 field and its message
            // text readable.
            Assert.Contains("entry.10=Starting client as Helm", WebUtility.UrlDecode(posted));
            string csv = Path.Combine(DataRoot, "DataCapture.csv");
            Assert.True(EngineLoop.RunUntil(() => File.Exists(csv) && File.ReadAllText(csv).Contains("Starting client as Helm"), 300));
            // The header row must come first, ahead of any logged line.
            Assert.StartsWith("Timestamp,Session ID", File.ReadAllText(csv));
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system choose any free loopback port, which is read and
            // released so HttpListener can bind it.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void J50_TheFlightDirectorsTimeCuePausesAndResumesTime()
        {
            Host();
            var changes = new System.Collections.Generic.List<bool>();
            // The listener receives one bool per change of time state.
            Signals.Get<TimeRunningChangedSignal>().AddListener(changes.Add);

            Cue.CreateAndExecute("Stage.SetTimeRunning", new { value = false });
            Frames(1);
            Assert.False(TimeState.TimeRunning);
            Cue.CreateAndExecute("Stage.SetTimeRunning", new { value = true });
            Frames(1);
            Assert.True(TimeState.TimeRunning);
            // Exactly two notifications, in order, so each cue raises the signal once.
            Assert.Equal(new[] { false, true }, changes);
        }
    }
}
