/*
 * Each test hosts a game: the main menu comes up, an optional callback edits the content pack, the
 * configs are reloaded, and the Server scene is loaded on top. It then waits for the viewscreen to
 * be assigned to ship 0 and for its sound effects to load. The test then acts either through a
 * flight director console panel, where HostWithConsole also turns on that module, or by sending
 * cues with Send. It checks the Unity state that results: audio sources, mixer, video players,
 * materials, lights and HUD entries. Conditions are polled with EngineLoop.RunUntil, and a fixed
 * Frames count is used where the expected result would already hold before anything happened.
 */
using System;
using System.IO;
using System.Linq;
using deVoid.Utils;
using Mirror;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using Valvator.Player;
using VALVATOR.Audio;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using VALVATOR.UI;
using VALVATOR.UI.Viewscreen;
using VALVATOR.Visuals;
using VALVATOR.Visuals.Effects;
using VALVATOR.Visuals.Video;
using Xunit;

namespace Valvator.Tests
{
    // Audio, video, the viewscreen and its visual effects, on a hosted game whose viewscreen the server loads.
    public class AudioVisualTests : GameTest
    {
        // The host with its viewscreen assigned to the player ship (content pack files may be changed before the server starts).
        private static void HostViewscreen(Action<string> changeContentPack = null)
        {
            // The main menu is up before the callback runs, so a callback may change main-menu
            // settings as well as files; the camera test depends on this.
            StartToMainMenu();
            // The callback gets the ContentPack folder under persistentDataPath, and a null
            // callback is skipped.
            changeContentPack?.Invoke(Path.Combine(Application.persistentDataPath, "ContentPack"));
            // refresh: true re-reads the configs after the callback's edits. The wait below only
            // needs the task to leave Pending, so a failed load also ends it.
            var configs = VALVATOR.Config.ConfigManager.Instance.GetConfigsStatusAsync(refresh: true);
            Assert.True(EngineLoop.RunUntil(() => configs.Status != Cysharp.Threading.Tasks.UniTaskStatus.Pending, 600), "configs not loaded");
            // Additive keeps the main menu scene loaded next to the server.
            SceneManager.LoadScene("Server", LoadSceneMode.Additive);
            var sounds = Find<SoundEffectController>();
            var ship = Table.Get<AssignedShip>(sounds, "assignedShip");
            // Both conditions must hold together: the server is running and the viewscreen's sound
            // controller reports ship Id 0.
            Assert.True(EngineLoop.RunUntil(() => NetworkServer.active && ship.Id == 0, 600), "viewscreen not assigned to the ship");
            var loader = Table.Get<SoundEffectLoader>(sounds, "soundEffectLoader");
            // A loaded "ShieldsUp" effect and playing ambience mark the audio as ready; the sound
            // effect tests that follow rely on both.
            Assert.True(EngineLoop.RunUntil(() => loader.GetSoundEffectForIdIfLoaded("ShieldsUp") != null && Ambience().isPlaying, 300),
                "sound effects not loaded");
        }

        // The host with the flight director console too (its server module on, as the main menu sets it), once the console is
        // assigned to the ship; returns the console's panel T.
        private static T HostWithConsole<T>(Action<string> changeContentPack = null) where T : Component
        {
            // The flag is set before HostViewscreen loads the Server scene, so the console module
            // is on when the server starts.
            PlayerPrefs.SetInt("Server Module Flight Director", 1);
            HostViewscreen(changeContentPack);
            T panel = Find<T>();
            var ship = Table.Get<AssignedShip>(panel, "assignedShip");
            // The console has its own assignment, separate from the viewscreen's, so it is waited
            // for separately.
            Assert.True(EngineLoop.RunUntil(() => ship.Id == 0, 300), "console not assigned to the ship");
            Frames(5);
            return panel;
        }

        /// <summary>
        /// Invoking onEndEdit directly hands the text to the widget as a finished entry. Fields
        /// that are only assigned through .text are not pushed this way.
        /// </summary>
        private static void Enter(Component widget, string text) => Table.Get<TMP_InputField>(widget, "inputField").onEndEdit.Invoke(text);

        private static T Find<T>() where T : Component
        {
            // Passing true makes the search include inactive objects.
            T found = UnityEngine.Object.FindObjectOfType<T>(true);
            if (found == null)
            {
                // If the object still does not exist when RunUntil gives up, found stays null, and
                // the caller fails at its first use of it.
                EngineLoop.RunUntil(() => (found = UnityEngine.Object.FindObjectOfType<T>(true)) != null, 600);
            }
            return found;
        }

        /// <summary>
        /// data can be an anonymous object or a JObject; both forms are used below.
        /// </summary>
        private static void Send(string type, object data) => Cue.CreateAndExecute(type, data, 0);

        private static AudioSource Ambience() => Find<AmbienceSubcontroller>().GetComponent<AudioSource>();

        private static AudioSource[] SoundEffectSources() => Table.Get<AudioSource[]>(Find<SoundEffectController>(), "audioSources");

        /// <summary>
        /// The cue tests expect this count to be exactly 0 or 1.
        /// </summary>
        private static int PlayingSoundEffects() => SoundEffectSources().Count(s => s.isPlaying);

        // J52: a sound effect picked on the console's soundboard, or on its quick-access buttons (FlightDirector.json), plays
        // on the viewscreen's speakers, and "stop all" stops it; the ambience loops.
        [Fact]
        public void SoundEffectPickedOnTheConsolePlaysAndStopAllStopsIt()
        {
            // The callback overwrites FlightDirector.json with a single quick-access entry, Alarm,
            // so that button is index 0 further down.
            var soundboard = HostWithConsole<VALVATOR.FlightDirector.UI.Dashboard.FdSoundEffectUi>(pack => File.WriteAllText(
                Path.Combine(pack, "FlightDirector", "FlightDirector.json"), "{ \"quickAccessSoundEffects\": [ { \"id\": \"Alarm\", \"color\": \"#FF0000\" } ] }"));
            // The ambience clip is expected to be mono and to loop.
            Assert.Equal(1, Ambience().clip.channels);
            Assert.True(Ambience().loop);

            TextToggleUi system = null;
            // Only active toggles count, and the label must read exactly "System". The lookup is
            // polled because the collection list is filled after the console appears.
            Assert.True(EngineLoop.RunUntil(() => (system = Table.Get<System.Collections.Generic.List<TextToggleUi>>(soundboard, "collectionToggles")
                .FirstOrDefault(c => c.gameObject.activeSelf && Table.Get<TextMeshProUGUI>(c, "text").text == "System")) != null, 120), "no System collection");
            // Turning the System collection on brings its buttons up. Single then throws unless
            // exactly one active button is labelled "Shields Up".
            system.Toggle.isOn = true;
            Table.Get<System.Collections.Generic.List<TextMultiClickableButtonUi>>(soundboard, "soundEffectButtons")
                .Single(b => b.gameObject.activeSelf && b.Text.text == "Shields Up").Button.onLeftClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => PlayingSoundEffects() == 1, 30));
            AudioSource playing = SoundEffectSources().Single(s => s.isPlaying);
            // 8000 samples identifies the clip expected for Shields Up.
            Assert.Equal(8000, playing.clip.samples);

            Table.Get<Button>(soundboard, "stopAllButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => PlayingSoundEffects() == 0, 30));
            // Stop all clears the source's clip, not just its playback, so the captured source now
            // has a null clip.
            Assert.Null(playing.clip);

            var quickAccess = Find<VALVATOR.FlightDirector.UI.Dashboard.FdQuickAccessSoundEffectUi>();
            // Index 0 is the Alarm entry written into FlightDirector.json at setup.
            Table.Get<System.Collections.Generic.List<VALVATOR.FlightDirector.UI.Dashboard.FdQuickAccessSoundEffectUi.SoundEffectButton>>(quickAccess, "soundEffectButtons")[0]
                .button.onLeftClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => PlayingSoundEffects() == 1, 30));
        }

        // J52 rules: an unknown id plays nothing; the same effect twice within its cooldown plays once; a random pick plays one.
        [Theory]
        [InlineData("Audio.PlaySoundEffect", "{\"Id\":\"NoSuchSound\"}", 1, 0)]
        [InlineData("Audio.PlaySoundEffect", "{\"Id\":\"Alarm\"}", 2, 1)]
        [InlineData("Audio.PlayRandomSoundEffect", "{\"ids\":[\"StealthOn\",\"StealthOff\"]}", 1, 1)]
        public void SoundEffectCuesPlayOnlyKnownEffectsOnceWithinCooldown(string type, string payload, int times, int expected)
        {
            HostViewscreen();
            // Rows: an unknown id is sent once and 0 play; Alarm is sent twice in a row and the
            // cooldown leaves 1 playing; a random pick from two ids gives 1.
            for (int i = 0; i < times; i++)
            {
                Send(type, JObject.Parse(payload));
            }
            // This is a fixed wait rather than RunUntil, because an expected count of 0 would hold
            // at once and prove nothing.
            Frames(20);
            Assert.Equal(expected, PlayingSoundEffects());
        }

        // J52 loader: an effect whose file lies outside the folder, has an unsupported type or is missing is not played.
        [Theory]
        [InlineData("../../Ships/Example_Ship.json")]
        [InlineData("System/Alarm.txt")]
        [InlineData("System/Missing.wav")]
        public void SoundEffectWithABadPathDoesNotPlay(string path)
        {
            // Custom.json is written as a one-entry array. The rows give a path climbing out of
            // the folder, a .txt file, and a .wav that does not exist.
            HostViewscreen(pack => File.WriteAllText(Path.Combine(pack, "Audio", "SoundEffects", "Custom.json"),
                new JArray(new JObject { ["id"] = "Custom", ["path"] = path }).ToString()));
            Send("Audio.PlaySoundEffect", new { id = "Custom" });
            Frames(20);
            // Zero playing after the fixed wait means the cue was rejected.
            Assert.Equal(0, PlayingSoundEffects());
        }

        // J53: an album picked on the console plays from Audio/Music; the console's music volume reaches the mixer and is kept
        // in a saved snapshot.
        [Fact]
        public void MusicAlbumPlaysAndVolumeMixChangesAndIsSaved()
        {
            // The console panel is used only to reach its album combo box.
            var albums = Table.Get<UnityEngine.UI.Extensions.AutoCompleteComboBoxModified>(HostWithConsole<VALVATOR.FlightDirector.UI.Dashboard.FdMusicUi>(), "comboBox");
            var music = Find<MusicController>();
            Assert.True(EngineLoop.RunUntil(() => albums.AvailableOptions.Contains("Ambient"), 120), "no albums listed");
            // The album is picked by its position in the listed options.
            albums.SelectItemIndex(albums.AvailableOptions.IndexOf("Ambient"));
            Assert.True(EngineLoop.RunUntil(() => Table.Get<AudioSource>(music, "audioSourceA").isPlaying, 120));
            // The clip length is compared to 3 decimal places; 2 seconds is the expected length of
            // the Ambient song.
            Assert.Equal(2f, Table.Get<AudioSource>(music, "audioSourceA").clip.length, 3);

            // 50 is entered on the volume console's music widget, the same scale as the 100
            // defaults checked further down.
            Enter(Table.Get<SliderEntryWidget>(Find<VALVATOR.FlightDirector.FdVolumeController>(), "music"), "50");
            Frames(20);
            var mixer = Table.Get<AudioMixer>(Find<MixerController>(), "audioMixer");
            Assert.True(mixer.GetFloat("Music", out float decibels));
            // 50 is treated as 0.5 of full volume. 20 × log10(0.5) ≈ -6.021 dB, and the mixer's
            // "Music" value must match that to 3 decimal places.
            Assert.Equal(20f * Mathf.Log10(0.5f), decibels, 3);

            // The snapshot named Mix.json is expected under ContentPack/Snapshots.
            Signals.Get<SaveSnapshotRequestedSignal>().Dispatch("Mix.json");
            string snapshot = Path.Combine(Application.persistentDataPath, "ContentPack", "Snapshots", "Mix.json");
            // Saved returns empty while the file is missing or still locked by the writer, so the
            // poll below keeps trying instead of throwing.
            string Saved()
            {
                try
                {
                    return File.Exists(snapshot) ? File.ReadAllText(snapshot) : string.Empty;
                }
                catch (IOException)
                {
                    return string.Empty;
                }
            }
            // The poll waits for a "volume" key before checking the exact music entry.
            Assert.True(EngineLoop.RunUntil(() => Saved().Contains("\"volume\""), 120), "snapshot not written");
            // The match depends on the JSON layout: a space after the colon and the value written
            // as 50.0.
            Assert.Contains("\"music\": 50.0", Saved());
        }

        // J53 rules: a playlist plays only its songs inside Audio/Music; an unknown volume channel changes nothing.
        [Fact]
        public void PlaylistSkipsSongsOutsideTheMusicFolderAndUnknownVolumeTypeIsIgnored()
        {
            HostViewscreen();
            var music = Find<MusicController>();
            // The first entry climbs out of Audio/Music and should be skipped. The clip checked
            // below is expected to be Ambient_2.
            Send("Audio.SetMusicPlaylist", new { Playlist = new[] { "../SoundEffects/System/Alarm.wav", "Ambient/Ambient_2.wav" } });
            Assert.True(EngineLoop.RunUntil(() => Table.Get<AudioSource>(music, "audioSourceA").isPlaying, 120));
            Assert.Equal(2f, Table.Get<AudioSource>(music, "audioSourceA").clip.length, 3);

            // "Radio" is not one of the channels, so the cue should change nothing.
            Send("Audio.SetVolume", new { type = "Radio", value = 10f });
            Frames(2);
            var volume = Find<VolumeState>();
            // Each of the six channels keeps its default of 100.
            Assert.All(new[] { "master", "music", "soundEffects", "engineHum", "ambience", "video" },
                channel => Assert.Equal(100f, Table.Get<float>(volume, channel)));
        }

        // J54: a full-screen video from Videos.json picked on the console plays on the viewscreen (and the ship records it),
        // then the console's stop button stops it.
        [Fact]
        public void VideoPlaysFullscreenAndStops()
        {
            var console = HostWithConsole<VALVATOR.FlightDirector.UI.Dashboard.FdVideoUi>();
            var videos = Table.Get<UnityEngine.UI.Extensions.AutoCompleteComboBoxModified>(console, "videoComboBox");
            var fullscreen = Find<VideoSubcontrollerFullscreen>();
            var player = Table.Get<VideoPlayer>(fullscreen, "videoPlayer");
            var panel = Table.Get<GameObject>(fullscreen, "fullscreenContainer");
            string playing = null;
            // The listener stores the signal's second argument, which becomes "Hyperspace" while
            // the video plays and empty after stop.
            Signals.Get<PlayingVideoIdChangedSignal>().AddListener((id, video) => playing = video);

            Assert.True(EngineLoop.RunUntil(() => videos.AvailableOptions.Contains("Hyperspace"), 120), "no videos listed");
            videos.SelectItemIndex(videos.AvailableOptions.IndexOf("Hyperspace"));
            Table.Get<Button>(console, "playButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => player.isPlaying, 30));
            Assert.True(panel.activeSelf);
            Assert.EndsWith("Videos/Hyperspace.mp4", player.url);
            // 64 is the texture width the fullscreen image is expected to have while this video
            // plays.
            Assert.Equal(64, Table.Get<RawImage>(fullscreen, "image").texture.width);
            Assert.Equal("Hyperspace", playing);

            Table.Get<Button>(console, "stopButton").onClick.Invoke();
            Frames(2);
            Assert.False(player.isPlaying);
            Assert.False(panel.activeSelf);
            // Stopping reports the playing video as an empty string, not null.
            Assert.Equal(string.Empty, playing);
        }

        // J54 rules: a once-then-close world-space video closes at its end; an unknown id or a missing file shows nothing.
        [Theory]
        [InlineData("Transmission", true)]
        [InlineData("NoSuchVideo", false)]
        [InlineData("Broken", false)]
        public void WorldSpaceVideoClosesAtItsEndAndBadVideosShowNothing(string id, bool shows)
        {
            // The callback adds a world-space entry "Broken" to Videos.json; nothing here writes a
            // Broken.mp4.
            HostViewscreen(pack =>
            {
                string config = Path.Combine(pack, "Videos", "Videos.json");
                var videos = JArray.Parse(File.ReadAllText(config));
                videos.Add(new JObject { ["id"] = "Broken", ["path"] = "Broken.mp4", ["display"] = "WorldSpace" });
                File.WriteAllText(config, videos.ToString());
            });
            var worldSpace = Find<VideoSubcontrollerWorldSpace>();
            var container = Table.Get<GameObject>(worldSpace, "container");

            Send("Visuals.PlayVideo", new { Id = id });
            Frames(5);
            // After 5 frames only "Transmission" has its container shown.
            Assert.Equal(shows, container.activeSelf);
            Frames(70);
            // After 70 more frames every row has a closed container: Transmission because its
            // video ended, and the other two because they never opened.
            Assert.False(container.activeSelf);
        }

        // J55: the overlay set on the console shows its text in its colour and place over a colour, an image
        // (Images/Viewscreen) or a video background (the one picked last), and the console's stop button hides it.
        [Theory]
        [InlineData("Color")]
        [InlineData("Image")]
        [InlineData("Video")]
        public void OverlayShowsTextOverItsBackground(string background)
        {
            var console = HostWithConsole<VALVATOR.FlightDirector.UI.Dashboard.FdViewscreenOverlayUi>();
            var overlay = Find<ViewscreenOverlayController>();
            var text = Table.Get<TextMeshProUGUI>(overlay, "text");
            var image = Table.Get<Image>(overlay, "backgroundImage");
            var player = Table.Get<VideoPlayer>(Find<VideoSubcontrollerFullscreen>(), "videoPlayer");

            foreach ((string field, string value) in new[] { ("textInputField", "INCOMING TRANSMISSION"), ("textColorInputField", "#00FF00"),
                         ("backgroundColorInputField", "#FF0000"), ("imageInputField", "Logo.png"), ("videoInputField", "Hyperspace") })
            {
                // These fields are set without firing onEndEdit. They are expected to take effect
                // when Play is pressed.
                Table.Get<TMP_InputField>(console, field).text = value;
            }
            // Opacity 0.5 goes through Enter, so it becomes the alpha checked in the Color case.
            Enter(Table.Get<SliderEntryWidget>(console, "opacityEntryWidget"), "0.5");
            // The order matters because within a group the last toggle turned on wins. For "Color"
            // the order is text, video, color; for "Video" it is text, image, video. So the chosen
            // background is always picked last. Left then right and top then bottom leave
            // Right/Bottom, which is the alignment asserted below.
            foreach (string toggle in new[] { "textToggle", background == "Video" ? "imageToggle" : "videoToggle", background.ToLowerInvariant() + "Toggle",
                         "leftToggle", "rightToggle", "topToggle", "bottomToggle" })
            {
                Table.Get<Toggle>(console, toggle).isOn = true;
            }
            Table.Get<Button>(console, "playButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => text.text == "INCOMING TRANSMISSION", 120));
            // #00FF00 is expected to give Color.green, which is (0, 1, 0, 1).
            Assert.Equal(Color.green, text.color);
            Assert.Equal((HorizontalAlignmentOptions.Right, VerticalAlignmentOptions.Bottom), (text.horizontalAlignment, text.verticalAlignment));
            Assert.True(Table.Get<Template.Scripts.UI.ShowAndHideEffect>(overlay, "showAndHideEffect").gameObject.activeInHierarchy);
            switch (background)
            {
                case "Color":
                    // #FF0000 combined with the 0.5 opacity gives (1, 0, 0, 0.5).
                    Assert.Equal(new Color(1f, 0f, 0f, 0.5f), image.color);
                    break;
                case "Image":
                    // 8 is the expected width of Logo.png from Images/Viewscreen.
                    Assert.Equal(8, image.sprite.texture.width);
                    break;
                case "Video":
                    Assert.True(player.isPlaying);
                    // With a video background, the background image is hidden.
                    Assert.False(image.gameObject.activeSelf);
                    break;
            }

            Table.Get<Button>(console, "stopButton").onClick.Invoke();
            Frames(2);
            Assert.Equal(string.Empty, text.text);
            // Stop clears the text and also stops the overlay's video.
            Assert.False(player.isPlaying);
        }

        // J56: the camera moves between first and third person; camera shake on the viewscreen follows the main menu's setting.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CameraMovesBetweenFirstAndThirdPersonAndShakeFollowsTheSetting(bool allowShake)
        {
            // The callback ignores the path and flips the main menu's viewscreen shake toggle
            // while the menu is still up, before the server loads.
            var console = HostWithConsole<VALVATOR.FlightDirector.UI.Dashboard.FdViewscreenCameraUi>(_ => Table.Get<Toggle>(
                UnityEngine.Object.FindObjectOfType<VALVATOR.UI.MainMenu.GraphicsSettingsUi>(), "cameraShakeViewscreenToggle").isOn = allowShake);
            var shaker = Find<ViewscreenCameraShaker>();
            var camera = Table.Get<Camera>(shaker, "cam");

            Table.Get<Toggle>(console, "thirdPersonToggle").isOn = true;
            Frames(1);
            // Third person puts the camera at (0, 3, -15) locally; first person returns it to the
            // origin.
            Assert.Equal(new Vector3(0f, 3f, -15f), camera.transform.localPosition);
            Table.Get<Toggle>(console, "firstPersonToggle").isOn = true;
            Frames(1);
            Assert.Equal(Vector3.zero, camera.transform.localPosition);

            // The setting must reach both the effects state and the shaker.
            Assert.Equal(allowShake, Table.Get<bool>(Find<VisualEffectsState>(), "allowCameraShakeOnViewscreen"));
            Assert.Equal(allowShake, Table.Get<bool>(shaker, "allowCameraShake"));
        }

        // J57: a skybox picked on the console changes to the six faces of a folder of Environments/Skyboxes; the console's
        // exposure and rotation sliders set the skybox's.
        [Fact]
        public void SkyboxChangesToOneFromTheContentPack()
        {
            var console = HostWithConsole<VALVATOR.FlightDirector.UI.Dashboard.FdSkyboxUi>();
            var skyboxes = Table.Get<UnityEngine.UI.Extensions.AutoCompleteComboBoxModified>(console, "comboBox");
            var material = Table.Get<Material>(Find<SkyboxController>(), "skyboxMaterial");

            Assert.True(EngineLoop.RunUntil(() => skyboxes.AvailableOptions.Contains("Nebula"), 120), "no skyboxes listed");
            skyboxes.SelectItemIndex(skyboxes.AvailableOptions.IndexOf("Nebula"));
            // The combo pick loads the faces asynchronously, so the front face is polled until it
            // is set.
            Assert.True(EngineLoop.RunUntil(() => material.GetTexture("_FrontTex") != null, 120));
            var front = (Texture2D)material.GetTexture("_FrontTex");
            Assert.Equal(4, front.width);
            // The front face is expected to be 4 pixels wide with this colour at its corner pixel.
            Assert.Equal(new Color32(40, 20, 80, 255), (Color32)front.GetPixel(0, 0));
            // The down face is checked under the _DownTexB property as well.
            Assert.NotNull(material.GetTexture("_DownTexB"));

            Enter(Table.Get<SliderEntryWidget>(console, "exposureWidget"), "2");
            Enter(Table.Get<SliderEntryWidget>(console, "rotationWidget"), "90");
            Frames(20);
            // Exposure 2 and rotation 90 are compared together as a tuple.
            Assert.Equal((2f, 90f), (material.GetFloat("_Exposure"), material.GetFloat("_Rotation")));
        }

        // J57: on a machine whose locale writes decimals with a comma, an exposure typed with a point is that number.
        [Fact]
        public void SkyboxExposureTypedInACommaLocale()
        {
            var console = HostWithConsole<VALVATOR.FlightDirector.UI.Dashboard.FdSkyboxUi>();
            var material = Table.Get<Material>(Find<SkyboxController>(), "skyboxMaterial");
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so a parse that follows the current culture
            // would not read "1.5" as 1.5.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Enter(Table.Get<SliderEntryWidget>(console, "exposureWidget"), "1.5");
                // The frames run inside the try so the value is handled while de-DE is current.
                // The finally restores the culture even if a step throws.
                Frames(20);
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
            // The comparison is exact, so 1.5 must come through unchanged.
            Assert.Equal(1.5f, material.GetFloat("_Exposure"));
        }

        // J57 rules: a skybox folder missing a face, or no folder, leaves the skybox as it was.
        [Theory]
        [InlineData("Nebula", "Nebula_up.png")]
        [InlineData("Nowhere", null)]
        public void SkyboxWithoutAllSixFacesIsNotApplied(string folder, string removedFace)
        {
            HostViewscreen(pack =>
            {
                if (removedFace != null)
                {
                    // The Nebula row deletes one face; the Nowhere row deletes nothing, since that
                    // folder is simply absent.
                    File.Delete(Path.Combine(pack, "Environments", "Skyboxes", folder, removedFace));
                }
            });
            var material = Table.Get<Material>(Find<SkyboxController>(), "skyboxMaterial");
            Send("Visuals.SetSkybox", new { skybox = folder });
            Frames(30);
            // The front face still being null shows nothing was applied. This also relies on no
            // skybox being set at startup.
            Assert.Null(material.GetTexture("_FrontTex"));
        }

        // J58: post-processing, space effects and stage lighting take the values set.
        [Theory]
        [InlineData("Visuals.SetBloom")]
        [InlineData("Visuals.SetVignette")]
        [InlineData("Visuals.SetLensFlares")]
        [InlineData("Visuals.SetChromaticAberration")]
        [InlineData("Visuals.SetSpaceMotionEffects")]
        [InlineData("Visuals.SetInfiniteGasCloud")]
        [InlineData("Visuals.SetHeadlight")]
        public void VisualEffectTogglesTakeTheValueSet(string type)
        {
            HostViewscreen();
            var effects = Find<EffectsController>();
            var profile = Table.Get<VolumeProfile>(effects, "globalVolumeProfile");
            // Each cue type maps to a check. The four post-processing checks throw if the profile
            // holds none or several of that component. The default arm covers SetHeadlight.
            Func<bool> state = type switch
            {
                "Visuals.SetBloom" => () => profile.components.OfType<Bloom>().Single().active,
                "Visuals.SetVignette" => () => profile.components.OfType<Vignette>().Single().active,
                "Visuals.SetLensFlares" => () => profile.components.OfType<ScreenSpaceLensFlare>().Single().active,
                "Visuals.SetChromaticAberration" => () => profile.components.OfType<ChromaticAberration>().Single().active,
                "Visuals.SetSpaceMotionEffects" => () => Table.Get<GameObject>(effects, "spaceMotionEffects").activeSelf,
                "Visuals.SetInfiniteGasCloud" => () => Table.Get<GameObject>(effects, "infiniteGasCloud").activeSelf,
                _ => () => Table.Get<GameObject>(effects, "headlight").activeSelf,
            };
            bool before = state();
            // Sending the opposite value and then the original works whatever the starting state
            // is, and shows both true and false are applied.
            Send(type, new { value = !before });
            Frames(1);
            Assert.Equal(!before, state());
            Send(type, new { value = before });
            Frames(1);
            Assert.Equal(before, state());
        }

        // J58: stage lighting intensity scales both lights, its rotation turns the rig; the asteroid field spawns its asteroids.
        [Fact]
        public void StageLightingAndAsteroidFieldTakeTheValuesSet()
        {
            HostViewscreen();
            var effects = Find<EffectsController>();
            Send("Visuals.SetStageLightIntensity", new { value = 0.25f });
            Send("Visuals.SetStageLightRotation", new { value = new { x = 10f, y = 90f, z = 0f } });
            Frames(1);
            // Intensity 0.25 must reach both the main light wrapper and the fill light.
            Assert.Equal(0.25f, Table.Get<CW.Common.CwLightIntensity>(effects, "mainLight").IntensityInURP, 3);
            Assert.Equal(0.25f, Table.Get<Light>(effects, "fillLight").intensity, 3);
            // Only the y rotation is checked, to 2 decimal places; the x of 10 is not.
            Assert.Equal(90f, Table.Get<Transform>(effects, "lightRig").eulerAngles.y, 2);

            Send("Visuals.SetInfiniteAsteroidField", new { value = true });
            Frames(1);
            // 500 is the count expected across the whole scene after one frame.
            Assert.Equal(500, UnityEngine.Object.FindObjectsByType<InfiniteAsteroid>(FindObjectsSortMode.None).Length);
        }

        // J33: a registered event shows on the viewscreen's HUD in its type's colour; once the HUD is hidden, events do not show.
        [Fact]
        public void RegisteredEventShowsOnTheViewscreenHud()
        {
            HostViewscreen();
            var hud = Find<ViewscreenEventHudManager>();
            var active = Table.Get<System.Collections.Generic.List<ViewscreenEventHudUi>>(hud, "activeEventUis");
            // Shown searches only the HUD's active entries and matches the displayed text exactly.
            TextMeshProUGUI Shown(string text) => active.Select(ui => Table.Get<TextMeshProUGUI>(ui, "text")).FirstOrDefault(t => t.text == text);

            Send("Alerts.RegisterEvent", new { type = "Warning", value = "Hull breach on deck 3" });
            // The event text is shown in upper case.
            Assert.True(EngineLoop.RunUntil(() => Shown("HULL BREACH ON DECK 3") != null, 10));
            // A Warning is expected to show in yellow.
            Assert.Equal(Color.yellow, Shown("HULL BREACH ON DECK 3").color);
            Assert.True(Shown("HULL BREACH ON DECK 3").gameObject.activeInHierarchy);

            Send("Alerts.ShowEventHudOnViewscreen", new { value = false });
            Send("Alerts.RegisterEvent", new { type = "Info", value = "Hidden" });
            Frames(2);
            // With the HUD hidden, a new Info event gets no entry.
            Assert.Null(Shown("HIDDEN"));
        }

        // NPC models: the model a character asks for (CharacterModelLoader's request) loads from the content pack's Addressables
        // catalog; a model the catalog does not name is never handed out.
        [Theory]
        [InlineData("Drone", true)]
        [InlineData("NoSuchModel", false)]
        public void NpcModelLoadsThroughTheAddressablesCatalog(string model, bool found)
        {
            HostViewscreen();
            GameObject loaded = null;
            Signals.Get<RequestModelSignal>().Dispatch(model, go => loaded = go);
            // For a name the catalog lacks, RunUntil is expected to return false, with loaded
            // still null when it gives up.
            Assert.Equal(found, EngineLoop.RunUntil(() => loaded != null, 30));
            // A loaded model's GameObject keeps the name that was requested.
            Assert.Equal(found ? model : null, loaded?.name);
        }
    }
}
