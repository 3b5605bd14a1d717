/*
 * Tests that drive the running game through three areas: loading the configuration from disk,
 * saving and loading snapshots, and updating the content pack from a remote host. Each test checks
 * the result on disk, in the load statuses or in the main menu's settings panel. Async calls are
 * pumped through the engine loop by Await, and snapshot files are polled because the game writes
 * them asynchronously. The update tests build a remote pack with RemotePack, serve it from a
 * loopback ContentServer, and point ContentPackManager at it through SettingsPanel before pressing
 * the panel's buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valvator.Player;
using VALVATOR.Config;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using VALVATOR.UI.MainMenu;
using Xunit;

namespace Valvator.Tests
{
    // J13 (config and content pack from disk), J12 (content-pack update check and download), J51 (snapshots and autosave).
    public class ConfigTests : GameTest
    {
        /// <summary>
        /// Read from ConfigManager at each access, so it follows whatever content-pack root the
        /// current test's setup gives the game.
        /// </summary>
        private string ContentPack => ConfigManager.ContentPackPath;

        /// <summary>
        /// Steps the engine loop until the task leaves Pending, with 600 as RunUntil's limit, so a
        /// task that never finishes fails the assert instead of blocking. GetResult then returns
        /// the value or rethrows the task's exception.
        /// </summary>
        private static T Await<T>(UniTask<T> task)
        {
            Assert.True(EngineLoop.RunUntil(() => task.Status != UniTaskStatus.Pending, 600), "task did not finish");
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Asks for a fresh load with refresh: true, unlike the start-up test, which reads the
        /// statuses with the default.
        /// </summary>
        private static (ConfigLoadStatus contentPack, ConfigLoadStatus shipConfig, ConfigLoadStatus defaultScript) LoadConfigs() =>
            Await(ConfigManager.Instance.GetConfigsStatusAsync(refresh: true));

        // ---- J13 ----

        [Fact]
        public void ContentPackShipConfigAndDefaultScriptLoadFromDiskAtStart()
        {
            // A headless server: no menu asks for the configuration, the start loads it.
            Environment.SetEnvironmentVariable("VALVATOR_HEADLESS", "1");
            // Unlike StartToMainMenu in the other tests, Program.Start runs with the headless
            // variable set, so nothing but the start itself triggers the load.
            Program.Start();

            // Both the selected ship config and the Demo script must be present, so the wait
            // covers ship and script loading together.
            Assert.True(EngineLoop.RunUntil(() => ShipConfigManager.Instance.GetSelectedShipConfig() != null &&
                                                  ScriptUtility.Instance.GetScriptById("Demo") != null, 120), "nothing loaded at start");
            Assert.Equal("Frigate", ShipConfigManager.Instance.GetSelectedShipConfig().classification);
            // Read without refresh, so these statuses describe the load the start performed.
            var (contentPack, shipConfig, defaultScript) = Await(ConfigManager.Instance.GetConfigsStatusAsync());
            Assert.True(contentPack.ready);
            Assert.Equal("1.0.0", contentPack.version);
            Assert.True(shipConfig.ready, string.Join("; ", shipConfig.errors));
            Assert.Equal("Example Ship", shipConfig.uiString);
            Assert.True(defaultScript.ready, string.Join("; ", defaultScript.errors));
            Assert.Equal("Demo", defaultScript.uiString);
        }

        /// <summary>
        /// part picks the status that should fail: 0 content pack, 1 ship config, 2 default script.
        /// A null content deletes the file; the truncated JSON text leaves the ship config
        /// unparsable.
        /// </summary>
        [Theory]
        [InlineData("manifest.json", null, 0, "Local manifest not found")]
        [InlineData("Ships/Example_Ship.json", "{ \"name\": ", 1, "Ship config 'Example_Ship' is not valid JSON.")]
        [InlineData("Ships/Example_Ship.json", null, 1, "Ship config (Example_Ship) not found.")]
        [InlineData("Scripting/Scripts/Demo.json", null, 2, "Script (Demo) not found.")]
        public void BrokenOrMissingFileIsReportedInItsStatus(string file, string content, int part, string error)
        {
            // The file is broken after the pack is provided and before StartToMainMenu, so the
            // game's first load already sees it.
            Table.ProvideContentPack();
            string path = Path.Combine(ContentPack, file);
            if (content == null)
            {
                File.Delete(path);
            }
            else
            {
                File.WriteAllText(path, content);
            }
            StartToMainMenu();

            var statuses = LoadConfigs();

            // The array keeps the tuple's order, so part 1, for example, selects
            // statuses.shipConfig.
            ConfigLoadStatus status = new[] { statuses.contentPack, statuses.shipConfig, statuses.defaultScript }[part];
            Assert.False(status.ready);
            // The expected text need only be a substring of one error, so extra messages or a
            // longer wording still pass.
            Assert.Contains(status.errors, e => e.Contains(error));
        }

        [Fact]
        public void ValidateClampsOutOfRangeShipValuesWhenTheShipLoads()
        {
            Table.ProvideContentPack();
            string path = Path.Combine(ContentPack, "Ships", "Example_Ship.json");
            var ship = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path));
            // Puts out-of-range values in the systems object: power 250, health -5, a second
            // system with an empty id, a minimum damage above the maximum, and intervals of 0 and
            // -1.
            ship["systems"] = Newtonsoft.Json.Linq.JObject.FromObject(new
            {
                systems = new object[] { new { id = "Engines", initialPower = 250, initialHealth = -5 }, new { id = "", initialPower = 10 } },
                automaticWearAndTear = new { minDamage = 150, maxDamage = 10, minIntervalSeconds = 0, maxIntervalSeconds = -1 }
            });
            File.WriteAllText(path, ship.ToString());
            StartToMainMenu();

            // Validation clamps instead of rejecting, so the ship still reports ready.
            Assert.True(LoadConfigs().shipConfig.ready);

            SystemsConfig systems = ShipConfigManager.Instance.GetSelectedShipConfig().systems;
            IndividualSystemConfig engines = Assert.Single(systems.systems);
            // Assert.Single shows that the entry with the empty id was dropped. The Engines power
            // of 250 comes back as 100 and the health of -5 as 0.
            Assert.Equal((100f, 0f), (engines.initialPower, engines.initialHealth));
            WearAndTearConfig wear = systems.automaticWearAndTear;
            // The expected tuple shows minDamage 150 clamped to 100, maxDamage 10 raised to that
            // minimum, and both intervals raised to 1.
            Assert.Equal((100f, 100f, 1f, 1f), (wear.minDamage, wear.maxDamage, wear.minIntervalSeconds, wear.maxIntervalSeconds));
        }

        // ---- J51 ----

        private static int Counter(string id)
        {
            // int.MinValue is what comes back when the counter is not found, or when the callback
            // has not run by the time Dispatch returns. No test counter value equals it.
            int result = int.MinValue;
            Signals.Get<RequestCounterValueSignal>().Dispatch(id, (found, value) => result = found ? value : int.MinValue);
            return result;
        }

        // The file's text once written in full (the game writes it asynchronously).
        private static string Written(string path) => File.Exists(path) ? File.ReadAllText(path).TrimEnd() : "";

        // J51's own test (the whole ship saved and loaded) is ShipSystemsTests.J51_ASnapshotRestoresTheWholeShip; here its rules.
        [Theory]
        [InlineData("../../Escape", "Escape.json", "Escape")]
        [InlineData("Missions/../Act 1", "Missions/Act 1.json", "Act 1")]
        public void ASnapshotNameStaysInsideTheSnapshotsFolderAndLoadsByItsFileName(string saveName, string file, string loadName)
        {
            // Frames(2) after the cue lets the counter change apply before the snapshot is taken.
            Host();
            Cue.CreateAndExecute("Scripts.SetCounter", new { id = "Kills", value = 4 });
            Frames(2);

            // By the theory rows, "../../Escape" is saved as Snapshots/Escape.json and loads as
            // "Escape". "Missions/../Act 1" is saved as Snapshots/Missions/Act 1.json and loads as
            // "Act 1".
            Cue.CreateAndExecute("Stage.SaveSnapshot", new { name = saveName });

            string path = Path.Combine(ContentPack, "Snapshots", file);
            // Waiting for a closing brace means the JSON was written in full, not caught halfway.
            Assert.True(EngineLoop.RunUntil(() => Written(path).EndsWith("}"), 60), "no snapshot at " + file);
            // The counter is reset to 0, so only the load can bring back the saved 4.
            Cue.CreateAndExecute("Scripts.SetCounter", new { id = "Kills", value = 0 });
            Frames(2);
            // The load is asked to leave characters out; only the counter is checked.
            Cue.CreateAndExecute("Stage.LoadSnapshot", new { name = loadName, options = new { characters = false } });
            Assert.True(EngineLoop.RunUntil(() => Counter("Kills") == 4, 60), "not loaded back");
        }

        [Fact]
        public void ASecondSaveKeepsThePreviousAndABrokenSnapshotDoesNotBlockTheNextLoad()
        {
            Host();
            string snapshots = Path.Combine(ContentPack, "Snapshots");
            // Each pass waits until Slot.json holds that pass's value, so the second save has
            // surely replaced the first.
            foreach (int value in new[] { 1, 2 })
            {
                Cue.CreateAndExecute("Scripts.SetCounter", new { id = "Kills", value });
                Frames(2);
                Cue.CreateAndExecute("Stage.SaveSnapshot", new { name = "Slot" });
                Assert.True(EngineLoop.RunUntil(() => Written(Path.Combine(snapshots, "Slot.json")).Contains($"\"Kills\": {value}"), 60));
            }
            // The second save to the same name keeps the first one's content as Slot_prev.json.
            Assert.Contains("\"Kills\": 1", Written(Path.Combine(snapshots, "Slot_prev.json")));
            // A snapshot cut off inside its ships array, so it cannot parse.
            File.WriteAllText(Path.Combine(snapshots, "Broken.json"), "{ \"ships\": [");

            Cue.CreateAndExecute("Stage.LoadSnapshot", new { name = "Broken", options = new { characters = false } });
            // Ten frames give the broken load time to act. The counter still at 2 shows nothing
            // from it was applied.
            Frames(10);
            Assert.Equal(2, Counter("Kills"));
            // This load has to run after the failed one, which shows the failure did not leave
            // loading stuck.
            Cue.CreateAndExecute("Stage.LoadSnapshot", new { name = "Slot_prev", options = new { characters = false } });
            Assert.True(EngineLoop.RunUntil(() => Counter("Kills") == 1, 60), "the load after a broken one did not run");
        }

        [Fact]
        public void AutosaveRunsOnItsIntervalAndTheLastAutosaveLoadsBack()
        {
            Host();
            string autosave = Path.Combine(ContentPack, "Snapshots", "Autosave.json");
            Cue.CreateAndExecute("Scripts.SetCounter", new { id = "Wave", value = 5 });
            Frames(2);

            Time.timeScale = 20f; // the game's clock runs 20 times faster: 3 minutes in 540 frames
            // 170 * 60 / 20 = 510 frames, about 170 game seconds at the frame rate the comment
            // above counts. No autosave may exist yet.
            Frames(170 * 60 / 20);
            Assert.False(File.Exists(autosave));
            // Allows up to 20 * 60 / 20 = 60 more frames, reaching past the 180-second mark where
            // the autosave is expected.
            Assert.True(EngineLoop.RunUntil(() => Written(autosave).EndsWith("}"), 20 * 60 / 20), "no autosave after 3 minutes");
            // Restored so the rest of the test runs on the normal clock.
            Time.timeScale = 1f;

            // Wave moves to 9 after the autosave, so only LoadLastAutosave can bring back 5.
            Cue.CreateAndExecute("Scripts.SetCounter", new { id = "Wave", value = 9 });
            Frames(2);
            Cue.CreateAndExecute("Stage.LoadLastAutosave", new { });
            Assert.True(EngineLoop.RunUntil(() => Counter("Wave") == 5, 300), "autosave not loaded");
        }

        // ---- J12 ----

        // A content host on 127.0.0.1 serving a folder; SlowFile is sent half, then held until Release (or 5 s).
        private sealed class ContentServer : IDisposable
        {
            /// <summary>
            /// Only requests under the /contentpack/ prefix reach this listener.
            /// </summary>
            private readonly HttpListener _listener = new HttpListener();
            private readonly string _root;
            /// <summary>
            /// Holds the second half of SlowFile's response until the test or Dispose sets it.
            /// </summary>
            public readonly ManualResetEventSlim Release = new ManualResetEventSlim(false);
            /// <summary>
            /// Compared with the unescaped request path, so it uses forward slashes, e.g.
            /// "Images/Banner_v2.png".
            /// </summary>
            public string SlowFile;
            public readonly string Url;

            public ContentServer(string root)
            {
                _root = root;
                // Binding port 0 lets the OS pick a free loopback port. The probe is stopped so
                // HttpListener can take that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                // HttpListener prefixes must end with a slash; the trailing "/contentpack/" is
                // also what Answer strips from each request.
                Url = $"http://127.0.0.1:{port}/contentpack/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                // A background thread, so it does not keep the test process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            private void Serve()
            {
                // GetContext throws once Dispose closes the listener, and the return then ends the
                // thread.
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); } catch { return; }
                    // Each request is answered on the thread pool, so a held SlowFile does not
                    // stop other files from being served.
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }

            private void Answer(HttpListenerContext context)
            {
                try
                {
                    // "/contentpack/Images/Banner_v2.png" becomes "Images/Banner_v2.png";
                    // unescaping turns "%20" back into a space.
                    string relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring("/contentpack/".Length));
                    string path = Path.Combine(_root, relative);
                    // With no manifest written, the manifest request takes this branch; that is
                    // the "HTTP 404" case of ABadRemoteManifestFailsTheCheckWithItsReason.
                    if (!File.Exists(path))
                    {
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                        return;
                    }
                    byte[] bytes = File.ReadAllBytes(path);
                    // The full length is announced up front, so a client given only the first half
                    // is still waiting for the rest.
                    context.Response.ContentLength64 = bytes.Length;
                    // For the 200000-byte banner marked as SlowFile, first is 100000; every other
                    // file is sent whole.
                    int first = relative == SlowFile ? bytes.Length / 2 : bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, first);
                    context.Response.OutputStream.Flush();
                    if (first < bytes.Length)
                    {
                        // Waits at most 5000 ms, then sends the rest anyway. If the client has
                        // gone, the write throws into the catch below.
                        Release.Wait(5000);
                        context.Response.OutputStream.Write(bytes, first, bytes.Length - first);
                    }
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // the client went away (a cancelled download)
                }
            }

            public void Dispose()
            {
                // Setting Release first lets a held response finish at once instead of after 5 s.
                // Closing the listener then ends Serve's loop.
                Release.Set();
                _listener.Close();
            }
        }

        /// <summary>
        /// Lowercase hex of the file's SHA-256, the form RemotePack writes into manifest entries.
        /// </summary>
        private static string Sha256(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();

        // The remote pack: the files of the shipped one's manifest, changed by the test, with its manifest (version 1.1.0) and the platform's
        // Addressables manifest regenerated.
        private string RemotePack(Action<string> change)
        {
            // Only files named in the local manifest are copied, so the remote starts as the
            // shipped pack's listed content.
            string remote = Path.Combine(DataRoot, "remote");
            var local = JsonConvert.DeserializeObject<ContentManifest>(File.ReadAllText(Path.Combine(ContentPack, "manifest.json")));
            foreach (ContentManifestEntry entry in local.entries)
            {
                string copy = Path.Combine(remote, entry.relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(Path.Combine(ContentPack, entry.relativePath), copy);
            }
            // The change runs before the listing and hashing, so the remote manifest describes the
            // changed files.
            change(remote);
            var manifest = new ContentManifest { contentPackVersion = "1.1.0" };
            // Ordinal order keeps the entry order stable. Both manifests are written after this
            // listing, so neither appears among the entries.
            foreach (string file in Directory.GetFiles(remote, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                manifest.entries.Add(new ContentManifestEntry
                {
                    relativePath = Path.GetRelativePath(remote, file).Replace('\\', '/'),
                    sha256 = Sha256(file),
                    sizeBytes = new FileInfo(file).Length
                });
            }
            WriteManifest(remote, "manifest.json", manifest);
            // An empty manifest at the platform's Addressables path.
            WriteManifest(remote, ContentPackManager.GetCurrentPlatformAddressablesManifestRelativePath(), new ContentManifest());
            return remote;
        }

        private static void WriteManifest(string root, string relativePath, ContentManifest manifest)
        {
            string path = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(manifest, Formatting.Indented));
        }

        private static void ChangeMissileAndAddBanner(string remote)
        {
            // Replacing Missile.json gives one updated file and adding Banner_v2.png one new file,
            // which are the counts the panel is expected to show.
            File.WriteAllText(Path.Combine(remote, "Inventory", "Missile.json"), "{ \"id\": \"Missile\", \"name\": \"Missile Mk II\" }");
            // 200000 bytes, so as SlowFile the banner's first half is a non-empty 100000 bytes.
            File.WriteAllBytes(Path.Combine(remote, "Images", "Banner_v2.png"), Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray());
        }

        // The content-pack settings panel of the main menu, pointed at the local content host.
        private static ContentPackSettingsUi SettingsPanel(ContentServer server)
        {
            // Writes the private remoteContentPackRootUrl field so the manager fetches from the
            // loopback server.
            Table.Set(ContentPackManager.Instance, "remoteContentPackRootUrl", server.Url);
            return UnityEngine.Object.FindFirstObjectByType<ContentPackSettingsUi>();
        }

        /// <summary>
        /// These helpers reach the panel's private fields by name and act as a click or a read of
        /// the UI would.
        /// </summary>
        private static void Click(ContentPackSettingsUi ui, string button) => Table.Get<Button>(ui, button).onClick.Invoke();
        private static string Text(ContentPackSettingsUi ui, string field) => Table.Get<TextMeshProUGUI>(ui, field).text;
        private static bool Shown(ContentPackSettingsUi ui, string field) => Table.Get<GameObject>(ui, field).activeSelf;

        [Fact]
        public void UpdateCheckListsTheChangedFilesAndTheDownloadFetchesThemWithProgress()
        {
            StartToMainMenu();
            using var server = new ContentServer(RemotePack(ChangeMissileAndAddBanner));
            ContentPackSettingsUi ui = SettingsPanel(server);
            var phases = new List<ContentPackSyncPhase>();
            // Subscribed before any click, so every phase the sync reports is recorded.
            ContentPackManager.Instance.OnSyncProgressChanged += progress => phases.Add(progress.phase);

            Click(ui, "checkForUpdatesButton");
            Assert.True(EngineLoop.RunUntil(() => Shown(ui, "updatesAvailableContainer"), 300), "no updates shown");
            // 1 new + 1 updated gives "2 content updates"; the detail line lists the two counts
            // separately.
            Assert.Equal("2 content updates are available:", Text(ui, "updatesAvailableStatusText"));
            Assert.Equal("New files: 1        Updated files: 1", Text(ui, "updatesAvailableDetailText"));

            Click(ui, "downloadUpdatesButton");
            Assert.True(EngineLoop.RunUntil(() => ContentPackManager.Instance.LastSyncResult.success, 300), "download did not finish");
            Assert.Contains(ContentPackSyncPhase.DownloadingFiles, phases);
            // Overall progress reaches exactly 1 once the sync succeeds.
            Assert.Equal(1f, ContentPackManager.Instance.CurrentSyncProgress.overallProgress);
            // Matching hashes show the downloaded banner is byte-for-byte the served one.
            Assert.Equal(Sha256(Path.Combine(DataRoot, "remote", "Images", "Banner_v2.png")), Sha256(Path.Combine(ContentPack, "Images", "Banner_v2.png")));
            Assert.Contains("Mk II", File.ReadAllText(Path.Combine(ContentPack, "Inventory", "Missile.json")));
            // The version label is polled because the panel may refresh a few frames after the
            // sync result.
            Assert.True(EngineLoop.RunUntil(() => Text(ui, "versionText") == "Version: 1.1.0", 60), Text(ui, "versionText"));
            Assert.True(Shown(ui, "upToDateText"));
        }

        [Fact]
        public void CancelledDownloadLeavesNoPartialFile()
        {
            StartToMainMenu();
            // SlowFile is set after the constructor starts serving; Answer reads it per request,
            // so the banner request is held.
            using var server = new ContentServer(RemotePack(ChangeMissileAndAddBanner)) { SlowFile = "Images/Banner_v2.png" };
            ContentPackSettingsUi ui = SettingsPanel(server);
            // The download writes to this ".download" file before the final name.
            string partial = Path.Combine(ContentPack, "Images", "Banner_v2.png.download");
            Click(ui, "checkForUpdatesButton");
            Assert.True(EngineLoop.RunUntil(() => Shown(ui, "updatesAvailableContainer"), 300), "no updates shown");

            Click(ui, "downloadUpdatesButton");
            // A non-empty partial file means the first half has arrived and the server is holding
            // the rest.
            Assert.True(EngineLoop.RunUntil(() => File.Exists(partial) && new FileInfo(partial).Length > 0, 300), "download did not start");
            Click(ui, "cancelDownloadButton");
            Assert.True(EngineLoop.RunUntil(() => ContentPackManager.Instance.LastSyncResult.canceled, 300), "not cancelled");

            Assert.Equal("Operation canceled", Text(ui, "errorStatusText"));
            // After cancelling, neither the partial nor the final file may remain.
            Assert.False(File.Exists(partial));
            Assert.False(File.Exists(Path.Combine(ContentPack, "Images", "Banner_v2.png")));
            // The local manifest must not list the file, so a later check still reports it as new.
            Assert.DoesNotContain("Banner_v2", File.ReadAllText(Path.Combine(ContentPack, "manifest.json")));
        }

        [Fact]
        public void AFileMissingOnDiskIsListedAgainWhileUnchangedFilesAreNot()
        {
            StartToMainMenu();
            // The remote matches the local files and differs only in its version, 1.1.0.
            using var server = new ContentServer(RemotePack(remote => { }));
            ContentPackSettingsUi ui = SettingsPanel(server);
            // Deleting a shipped file locally makes it differ from the remote entry; it is counted
            // as updated, not new.
            File.Delete(Path.Combine(ContentPack, "Ships", "Example_Ship.json"));

            Click(ui, "checkForUpdatesButton");

            Assert.True(EngineLoop.RunUntil(() => Shown(ui, "updatesAvailableContainer"), 300), "no updates shown");
            // Only the deleted ship file is listed, so the count is 1 and the singular wording is
            // used.
            Assert.Equal("1 content update is available:", Text(ui, "updatesAvailableStatusText"));
            Assert.Equal("New files: 0        Updated files: 1", Text(ui, "updatesAvailableDetailText"));
        }

        [Theory]
        [InlineData(null, null, "HTTP 404")]
        [InlineData("../outside.json", "ab12", "invalid segment")]
        [InlineData("Ships/New_Ship.json", "", "missing SHA-256")]
        public void ABadRemoteManifestFailsTheCheckWithItsReason(string entryPath, string sha256, string reason)
        {
            StartToMainMenu();
            string remote = Path.Combine(DataRoot, "remote");
            Directory.CreateDirectory(remote);
            // A null entryPath writes no manifest, so the server answers 404.
            if (entryPath != null)
            {
                var manifest = new ContentManifest();
                // The rows give a path that climbs out with "..", and an entry whose SHA-256 is
                // empty.
                manifest.entries.Add(new ContentManifestEntry { relativePath = entryPath, sha256 = sha256, sizeBytes = 4 });
                WriteManifest(remote, "manifest.json", manifest);
            }
            using var server = new ContentServer(remote);
            ContentPackSettingsUi ui = SettingsPanel(server);

            Click(ui, "checkForUpdatesButton");

            Assert.True(EngineLoop.RunUntil(() => Shown(ui, "errorContainer"), 300), "no error shown");
            Assert.Equal("Operation failed", Text(ui, "errorStatusText"));
            Assert.Contains(reason, Text(ui, "errorDetailText"));
            // The entry with ".." must not have produced a file in the persistent folder.
            Assert.False(File.Exists(Path.Combine(DataRoot, "persistent", "outside.json")));
        }
    }
}
