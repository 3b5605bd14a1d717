/*
 * Turns a cue's type identifier and its JSON parameters into a short human-readable label.
 * GetReadableText first tries a per-type arm that builds text from the parameters. Each arm reads
 * its values through the StringValue, BoolValue, FloatValue and IntValue helpers, which throw on a
 * missing key or a value of the wrong kind. The result falls back to the fixed name in
 * TypeMappings, or to UnknownCueTypeText for a type not in that table, in several cases: dynamic
 * text is turned off, the parameters are null, no arm applies, an arm yields null, or any reader
 * throws. The class keeps no state besides that table, which nothing here changes, so calls are
 * independent of each other and of their order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.Scripting
{
	/// <summary>
	/// Static and stateless: GetReadableText is the only public entry point. The four private
	/// readers either turn one JSON property into a typed value or throw, so a single catch in
	/// GetReadableText can handle every malformed cue the same way.
	/// </summary>
	public static class CueTypeTranslator
	{
		/// <summary>
		/// Returned whenever the fallback path meets a cue type with no TypeMappings entry; for
		/// example, a type string "Foo.Bar" gets this text whatever data comes with it.
		/// </summary>
		private const string UnknownCueTypeText = "Unknown Cue Type";
		
		/// <summary>
		/// Reads a scalar as text so that string, numeric and boolean parameters can share one
		/// formatter. Strings come back unchanged, while integer, float and boolean tokens are
		/// rendered through JToken.ToString. Objects, arrays and JSON null hit the default arm and
		/// throw FormatException, which GetReadableText catches.
		/// </summary>
		private static string StringValue(JObject data, string key)
		{
			// The JObject indexer yields a C# null only when the property is absent. A property
			// written as JSON null comes back as a token of type Null, so it passes the null check
			// below and is rejected by the type switch instead; the other readers behave the same
			// way.
			JToken token = data[key];
			if (token == null)
			{
				// Throwing instead of returning a default lets the caller's catch fall back to the
				// plain name rather than showing empty or partial text.
				throw new KeyNotFoundException($"Missing key '{key}'.");
			}

			// Example: {"Id": 42} takes the Integer arm and returns "42", so
			// Scripts.TriggerCueFromFile still shows "Trigger Cue: 42". By contrast, {"Id": [1]}
			// is an array and throws FormatException.
			return token.Type switch
			{
				JTokenType.String => token.Value<string>(),
				JTokenType.Integer or JTokenType.Float or JTokenType.Boolean => token.ToString(),
				_ => throw new FormatException($"Expected '{key}' to be a scalar value but got {token.Type}.")
			};
		}

		/// <summary>
		/// Accepts a real JSON boolean or a string that bool.TryParse understands, so true and
		/// "True" both give true. Numbers such as 1 or 0 are not read as booleans and end in
		/// FormatException.
		/// </summary>
		private static bool BoolValue(JObject data, string key)
		{
			// Same lookup rule as StringValue: an absent key throws KeyNotFoundException, while a
			// JSON null is a present token that is rejected at the end.
			JToken token = data[key];
			if (token == null)
			{
				throw new KeyNotFoundException($"Missing key '{key}'.");
			}

			if (token.Type == JTokenType.Boolean)
			{
				return token.Value<bool>();
			}

			// bool.TryParse ignores case and surrounding white space, so " false " parses to
			// false. Any other string, such as "yes" or "on", falls through to the throw.
			if (token.Type == JTokenType.String && bool.TryParse(token.Value<string>(), out bool parsed))
			{
				return parsed;
			}

			// Reaching this line means the key exists but holds neither a boolean nor a parseable
			// string, e.g. 1, "yes" or null. Using the same exception family as the other readers
			// lets one catch in the caller handle it.
			throw new FormatException($"Expected '{key}' to be a boolean but got '{token}'.");
		}

		/// <summary>
		/// Integer and float tokens are converted directly, so 3 becomes 3f. The float returned
		/// here is later written into labels by string interpolation, which formats it with the
		/// current culture, so the decimal separator shown can differ from the one that was parsed.
		/// </summary>
		private static float FloatValue(JObject data, string key)
		{
			JToken token = data[key];
			if (token == null)
			{
				throw new KeyNotFoundException($"Missing key '{key}'.");
			}

			// JSON integers are accepted alongside floats, so a range or amount written as 3
			// without a decimal point still reads as a number instead of failing.
			if (token.Type is JTokenType.Integer or JTokenType.Float)
			{
				return token.Value<float>();
			}

			// Strings use NumberStyles.Float with the invariant culture: "2.5" and "1e3" parse,
			// while "2,5" does not and goes on to throw, whatever the machine's regional settings.
			if (token.Type == JTokenType.String &&
			    float.TryParse(token.Value<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
			{
				return parsed;
			}

			// Booleans, arrays, objects, JSON null and strings that do not parse all end here.
			throw new FormatException($"Expected '{key}' to be a number but got '{token}'.");
		}

		/// <summary>
		/// Accepts only JSON integers and integer strings. A float token such as 4.0 and a string
		/// such as "2.5" both throw FormatException, even when the value has no fractional part.
		/// Callers use this for ids, quantities, tasks per crew and timer minutes and seconds,
		/// where a whole number is needed.
		/// </summary>
		private static int IntValue(JObject data, string key)
		{
			JToken token = data[key];
			if (token == null)
			{
				throw new KeyNotFoundException($"Missing key '{key}'.");
			}

			// Only Integer tokens take this path; Float tokens are never truncated or rounded
			// here.
			if (token.Type == JTokenType.Integer)
			{
				return token.Value<int>();
			}

			// NumberStyles.Integer allows a leading sign and surrounding white space, so " -3 "
			// parses to -3, while "3.0" or "1e2" fail and reach the throw.
			if (token.Type == JTokenType.String &&
			    int.TryParse(token.Value<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
			{
				return parsed;
			}

			throw new FormatException($"Expected '{key}' to be an integer but got '{token}'.");
		}

		/// <summary>
		/// Maps each known cue type to its fixed display name; GetReadableText uses it as the
		/// fallback on every path that cannot build parameter-based text. Lookups use the default
		/// case-sensitive comparer, so "audio.setvolume" finds no entry and shows
		/// UnknownCueTypeText. Keys must stay unique: a repeated key in this initializer throws
		/// when the class is first initialized, and every later call then fails. A type that has a
		/// switch arm but no entry here still gets its dynamic text, but falls back to
		/// UnknownCueTypeText when that arm cannot apply.
		/// </summary>
		private static readonly Dictionary<string, string> TypeMappings = new Dictionary<string, string>
		{
			// General
			{ "Scripts.TriggerCueFromFile", "Play Cue From File" },
			{ "Scripts.TriggerCueCardFromFile", "Play Cue Card From File" },
			{ "Scripts.TriggerScriptFromFile", "Play Script From File" },
			{ "Scripts.TriggerCueCardOnLabeledCharacters", "Trigger Cue Card on Labeled Characters" },
			{ "Scripts.WaitForSeconds", "Wait" },
			{ "Scripts.FlightDirectorNote", "Flight Director Note" },
			{ "Scripts.ClearFlightDirectorNotes", "Clear Flight Director Notes" },
			
			// Scripts
			{ "Scripts.UpdateCounter", "Update Counter" },
			{ "Scripts.SetCounter", "Set Counter" },
			{ "Scripts.RemoveCounter", "Remove Counter" },
			{ "Scripts.RemoveAllCounters", "Remove All Counters" },
			{ "Scripts.SetTimer", "Set Timer" },
			{ "Scripts.SetTimerRunning", "Set Timer Running" },
			{ "Scripts.RemoveTimer", "Remove Timer" },
			{ "Scripts.RemoveAllTimers", "Remove All Timers" },

			// Debug
			{ "Debug.Log", "Debug Log" },

			// Audio
			{ "Audio.SetVolume", "Set Volume" },
			{ "Audio.SetMusicAlbum", "Play Music Album" },
			{ "Audio.SetMusicPlaylist", "Play Music Playlist" },
			{ "Audio.PlaySoundEffect", "Play Sound Effect" },
			{ "Audio.StopSoundEffect", "Stop Sound Effect" },
			{ "Audio.StopAllSoundEffects", "Stop All Sound Effects" },
			{ "Audio.StopAllLoopingSoundEffects", "Stop All Looping Sound Effects" },
			{ "Audio.PlayRandomSoundEffect", "Play Random Sound Effect" },
			
			// Visuals
			{ "Visuals.SetSkybox", "Set Skybox" },
			{ "Visuals.SetSkyboxExposure", "Set Skybox Exposure" },
			{ "Visuals.SetSkyboxRotation", "Set Skybox Rotation" },
			{ "Visuals.PlayVideo", "Play Video" },
			{ "Visuals.StopVideo", "Stop Video" },
			{ "Visuals.SetViewscreenOverlay", "Set Viewscreen Overlay" },
			{ "Visuals.StopViewscreenOverlay", "Stop Viewscreen Overlay" },
			{ "Visuals.PlayHyperjumpEffect", "Hyperjump Effect" },
			{ "Visuals.PlayExitHyperspaceEffect", "Exit Hyperspace Effect" },
			{ "Visuals.SetSpaceMotionEffects", "Set Space Motion Effects" },
			{ "Visuals.SetInfiniteAsteroidField", "Set Infinite Asteroid Field" },
			{ "Visuals.SetInfiniteGasCloud", "Set Infinite Gas Cloud" },
			{ "Visuals.SetHeadlight", "Set Headlight" },
			{ "Visuals.SetStageLightIntensity", "Set Stage Light Intensity" },
			{ "Visuals.SetStageLightRotation", "Set Stage Light Rotation" },
			{ "Visuals.SetBloom", "Set Bloom" },
			{ "Visuals.SetVignette", "Set Vignette" },
			{ "Visuals.SetLensFlares", "Set Lens Flares" },
			{ "Visuals.SetChromaticAberration", "Set Chromatic Aberration" },
			{ "Visuals.ShakeViewscreenCamera", "Shake Viewscreen Camera" },
			{ "Visuals.SetViewscreenCameraPosition", "Set Viewscreen Camera Position" },

			// Stage
			{ "Stage.SetTimeRunning", "Set Time Running" },
			{ "Stage.SpawnCharacter", "Spawn Character" },
			{ "Stage.DeleteCharacter", "Delete Character" },
			{ "Stage.ClearStage", "Clear the Stage" },
			{ "Stage.SetSpawnTray", "Set Spawn Tray" },

			// Character
			{ "Character.SetName", "Set Name" },
			{ "Character.SetClassification", "Set Classification" },
			{ "Character.SetDescription", "Set Description" },
			{ "Character.SetDetails", "Set Character Details" },
			{ "Character.SetSensorSprite", "Set Sensor Sprite" },
			{ "Character.SetSensorSpriteColor", "Set Sensor Sprite Color" },
			{ "Character.SetIdentifiedBy", "Set Identified By" },
			{ "Character.SetDeepScannedBy", "Set Deep Scanned By" },
			{ "Character.SetCommSignal", "Set Comm Signal" },
			{ "Character.SetDetectability", "Set Detectability" },
			{ "Character.SetNameTagVisibility", "Set Name Tag Visibility" },
			{ "Character.SetHealth", "Set Health" },
			{ "Character.ChangeHealth", "Change Health" },
			{ "Character.ApplyDamage", "Apply Damage" },
			{ "Character.SetMaxHealth", "Set Max Health" },
			{ "Character.SetHealthRegenPerSecond", "Set Health Regen Rate" },
			{ "Character.SetHealthRegenEnabled", "Set Health Regen" },
			{ "Character.SetDamageAbsorptionEnabled", "Set Damage Absorption" },
			{ "Character.SetWeaponsPercent", "Set Weapons Percent" },
			{ "Character.SetShieldsPercent", "Set Shields Percent" },
			{ "Character.SetEnginesPercent", "Set Engines Percent" },
			{ "Character.SetShields", "Set Shields" },
			{ "Character.ChangeShields", "Change Shields" },
			{ "Character.SetMaxShields", "Set Max Shields" },
			{ "Character.SetShieldsRegenPerSecond", "Set Shields Regen Rate" },
			{ "Character.SetShieldsRegenEnabled", "Set Shields Regen" },
			{ "Character.SetCanMove", "Set Character Movable" },
			{ "Character.SetNormalizedSpeed", "Set Character Speed" },
			{ "Character.SetNormalizedTurnSpeed", "Set Character Turn Speed" },
			{ "Character.SetMotionState", "Set Motion State" },
			{ "Character.SetAggroRange", "Set Aggro Range" },
			{ "Character.RotateToFace", "Rotate Character to Face" },
			{ "Character.SetRotation", "Set Character Rotation" },
			{ "Character.SetCanAttack", "Set Can Attack" },
			{ "Character.SetCombatState", "Set Combat State" },
			{ "Character.SetWeaponsRange", "Set Weapons Range " },
			{ "Character.SetLabels", "Set Character Labels" },
			{ "Character.AddLabel", "Add Label" },
			{ "Character.RemoveLabel", "Remove Label" },
			{ "Character.SetEnemies", "Set Character Enemies" },
			{ "Character.AddEnemy", "Add Enemy" },
			{ "Character.RemoveEnemy", "Remove Enemy" },

			// Helm
			{ "Helm.SetFdOverrideThrottle", "Override Throttle" },
			{ "Helm.SetFdOverrideSteering", "Override Steering" },
			{ "Helm.SetBoost", "Set Boost" },
			{ "Helm.Reorient", "Reorient" },
			{ "Helm.SetThrottle", "Set Throttle" },
			{ "Helm.SetShipPosition", "Set Ship Position" },
			{ "Helm.ShowGuidance", "Show Guidance" },

			// Sensors
			{ "Sensors.SetMaxSensorRange", "Set Max Sensor Range" },
			{ "Sensors.SetCurrentTargetId", "Set Sensor Target ID" },
			{ "Sensors.HighlightSensorTargetOnViewscreen", "Highlight Sensor Target On Viewscreen" },
			{ "Sensors.SetBlipVisibility", "Set Sensor Blip Visibility" },

			// Weapons
			{ "Weapons.SetMaxWeaponsRange", "Set Max Weapons Range" },
			{ "Weapons.FireWeapon", "Fire Weapon" },

			// Tractor Beam
			{ "TractorBeam.SetMaxRange", "Set Max Tractor Beam Range" },
			{ "TractorBeam.Activate", "Activate Tractor Beam" },
			{ "TractorBeam.Deactivate", "Deactivate Tractor Beam" },

			// Defense
			{ "Defense.SetShieldsUp", "Set Shields Up" },
			{ "Defense.EqualizeShields", "Equalize Shields" },
			{ "Defense.SetStealthOn", "Set Stealth On" },
			{ "Defense.SetHasStealth", "Set Has Stealth" },
			{ "Defense.SetStealthLabel", "Set Stealth Label" },
			{ "Defense.SetStealthDetectability", "Set Stealth Detectability" },
			{ "Defense.SetDamageMultiplier", "Set Damage Multiplier" },

			// Communications
			{ "Communications.SetCallStatus", "Set Call Status" },
			{ "Communications.SendMailToShip", "Send Mail to Ship" },
			{ "Communications.DeleteMailToShip", "Delete Mail Message" },
			{ "Communications.SetMailEncrypted", "Set Mail Encryption" },
			{ "Communications.ResetMail", "Reset Mail" },
			{ "Communications.SetMaxCommRange", "Set Max Communications Range" },

			// Crew Stations
			{ "CrewStations.SetConnected", "Set Crew Station Connection" },
			{ "CrewStations.SetLoggedIn", "Set Crew Station Login Status" },
			{ "CrewStations.SetHealth", "Set Crew Station Health" },
			{ "CrewStations.ModifyHealth", "Modify Crew Station Health" },
			{ "CrewStations.ModifyRandomCrewStationHealth", "Modify Random Crew Health" },
			{ "CrewStations.ModifyAllCrewStationsHealth", "Modify All Crew Health" },
			{ "CrewStations.SetOverlay", "Set Crew Station Overlay" },

			// Alerts
			{ "Alerts.SetStatusText", "Set Status Text" },
			{ "Alerts.SetAlertLevel", "Set Alert Level" },
			{ "Alerts.RegisterEvent", "Register Event" },
			{ "Alerts.ShowEventHudOnViewscreen", "Show Event HUD on Viewscreen" },
			{ "Alerts.ShowEventHudOnFdSensors", "Show Event HUD on Flight Director Sensors" },

			// Systems
			{ "Systems.SetSystemHealth", "Set System Health" },
			{ "Systems.ModifySystemHealth", "Modify System Health" },
			{ "Systems.SetReinforced", "Set System Reinforced" },
			{ "Systems.SetExposed", "Set System Exposed" },
			{ "Systems.SetSystemPowerLevel", "Set System Power Level" },
			{ "Systems.ModifySystemPowerLevel", "Modify System Power Level" },
			{ "Systems.SetReactorTemperature", "Set Reactor Temperature" },
			{ "Systems.BlowoutReactor", "Blowout Reactor" },

			// Repairs
			{ "Repairs.AssignRepairCrew", "Assign Repair Crew" },
			{ "Repairs.FulfillHelpRequest", "Fulfill Repair Help Request" },
			{ "Repairs.SetRepairSpeed", "Set Repair Speed" },

			// Control Center
			{ "ControlCenter.StartSpecialProcedure", "Start Special Procedure" },
			{ "ControlCenter.CancelSpecialProcedure", "Cancel Special Procedure" },
			{ "ControlCenter.AssistSpecialProcedure", "Assist Special Procedure" },
			{ "ControlCenter.CompleteSpecialProcedure", "Complete Special Procedure" },
			{ "ControlCenter.SetGizmoState", "Set Control Center Gizmo State" },

			// Inventory
			{ "Inventory.AddSlot", "Add Inventory Slot" },
			{ "Inventory.RemoveSlot", "Remove Inventory Slot" },
			{ "Inventory.AddItem", "Add Inventory Item" },
			{ "Inventory.RemoveItem", "Remove Inventory Item" },
			{ "Inventory.SetItemQuantity", "Set Inventory Item Quantity" },
			{ "Inventory.CreateItemFromBlueprint", "Create Item From Blueprint" },
			{ "Inventory.DisassembleItem", "Disassemble Item" },

			// Hyperdrive
			{ "Hyperdrive.SetHyperdriveLabel", "Set Hyperdrive Label" },
			{ "Hyperdrive.SetHyperjumpLabel", "Set Hyperjump Label" },
			{ "Hyperdrive.SetHyperjumpVideoId", "Set Hyperjump Video ID" },
			{ "Hyperdrive.SetHyperdriveCharge", "Set Hyperdrive Charge" },
			{ "Hyperdrive.SetHyperdriveChargeThreshold", "Set Hyperdrive Charge Threshold" },
			{ "Hyperdrive.SetHyperjumpDuration", "Set Hyperjump Duration" },
			{ "Hyperdrive.SetTasksPerCrew", "Set Hyperjump Preparation Tasks Per Crew" },
			{ "Hyperdrive.TriggerPrepareForHyperjump", "Trigger Prepare for Hyperjump" },
			{ "Hyperdrive.SetPreparedForHyperjump", "Set Prepared for Hyperjump" },
			{ "Hyperdrive.TriggerHyperjump", "Trigger Hyperjump" },
			{ "Hyperdrive.ExitHyperspace", "Exit Hyperspace" },
			{ "Hyperdrive.SetStarMap", "Set Star Map" },
			{ "Hyperdrive.SetStarMapCurrentLocation", "Set Star Map Current Location" },

			// Mission
			{ "Mission.SetMissionBriefing", "Set Mission Briefing" },
			{ "Mission.SetObjectives", "Set Mission Objectives" },
			{ "Mission.AddObjective", "Add Mission Objective" },
			{ "Mission.RemoveObjective", "Remove Mission Objective" },
			{ "Mission.UpdateObjectiveStatus", "Update Mission Objective Status" },

			// Snapshot
			{ "Stage.SaveSnapshot", "Save Snapshot" },
			{ "Stage.LoadSnapshot", "Load Snapshot" },
			{ "Stage.LoadLastAutosave", "Load Last Autosave" }
		};

		/// <summary>
		/// Returns a label for one cue and never null. With dynamic text allowed and data present,
		/// the cue type selects an arm whose when clause checks that the keys it needs are present,
		/// and the arm formats those values; e.g. Audio.SetVolume with {"Type": "Music", "Value":
		/// 40} gives "Set Music Volume to 40". Signed changes add "+" only above zero: System
		/// "Hull" with Value 5 gives "Modify Hull Health by +5", -5 gives "by -5" and 0 gives "by
		/// 0". Scripts.SetTimer pads seconds to two digits, so Id "Launch", Minutes 3 and Seconds 5
		/// give "Set Launch Timer: 3:05".
		/// </summary>
		public static string GetReadableText(string cueType, JObject data, bool allowDynamicText = true)
		{
			// With dynamic text off, data is never read, so the label depends only on the type and
			// cannot be affected by malformed parameters.
			if (!allowDynamicText)
			{
				return TypeMappings.GetValueOrDefault(cueType, UnknownCueTypeText);
			}

			// With null data, every when clause's indexer would throw. Returning early gives the
			// same fixed name without relying on the catch.
			if (data == null)
			{
				return TypeMappings.GetValueOrDefault(cueType, UnknownCueTypeText);
			}

			// Every exception raised while matching or formatting lands in the catch below. Causes
			// include a reader meeting JSON null or a value of the wrong kind, and an array
			// element that cannot convert. Example: Character.SetHealth with {"Value": null}
			// passes its guard because the token exists. FloatValue then throws FormatException,
			// and the label becomes the fixed name "Set Health".
			try
			{
				// Arms are tried top to bottom. A false when clause moves on to later arms and
				// finally to the discard arm's fixed name, but a reader that throws inside a when
				// clause, as the ForegroundType check can, goes straight to the catch.
				// Visuals.SetViewscreenOverlay has three arms in priority order: a
				// special-procedure foreground compared case-insensitively, then the first Text
				// line passed through TextUtility.RemoveAngledBracketedText, cut to at most 20
				// characters and always followed by "...", then a video background with a VideoId.
				// Stage.SpawnCharacter yields null for an empty Ids array, and the trailing ??
				// turns that into the fixed name.
				return cueType switch
				{
					"Scripts.TriggerCueFromFile" when data["Id"] != null => $"Trigger Cue: {StringValue(data, "Id")}",
					"Scripts.TriggerCueCardFromFile" when data["Id"] != null => $"Trigger Cue Card: {StringValue(data, "Id")}",
					"Scripts.TriggerScriptFromFile" when data["Id"] != null => $"Trigger Script: {StringValue(data, "Id")}",
					"Scripts.WaitForSeconds" when data["Value"] != null => $"Wait {FloatValue(data, "Value")} Seconds",
					
					"Audio.SetVolume" when data["Value"] != null && data["Type"] != null => $"Set {StringValue(data, "Type")} Volume to {FloatValue(data, "Value")}",
					"Audio.SetMusicAlbum" when data["Album"] != null => $"Music Album: {StringValue(data, "Album")}",
					"Audio.SetMusicPlaylist" when data["Playlist"] is JArray playlist => $"Music Playlist: {playlist.Count} {(playlist.Count == 1 ? "song" : "songs")}",
					"Audio.PlaySoundEffect" when data["Id"] != null => $"Sound Effect: {StringValue(data, "Id")}",
					
					"Visuals.PlayVideo" when data["Id"] != null => $"Play Video: {StringValue(data, "Id")}",
					"Visuals.SetSpaceMotionEffects" when data["Value"] != null => $"Space Motion Effects: {(BoolValue(data, "Value") ? "On" : "Off")}",
					"Visuals.SetInfiniteAsteroidField" when data["Value"] != null => $"Infinite Asteroid Field: {(BoolValue(data, "Value") ? "On" : "Off")}",
					"Visuals.SetInfiniteGasCloud" when data["Value"] != null => $"Infinite Gas Cloud: {(BoolValue(data, "Value") ? "On" : "Off")}",
					"Visuals.SetHeadlight" when data["Value"] != null => $"Headlight: {(BoolValue(data, "Value") ? "On" : "Off")}",
					"Visuals.SetStageLightIntensity" when data["Value"] != null => $"Set Stage Light Intensity: {FloatValue(data, "Value")}",
					"Visuals.SetBloom" when data["Value"] != null => $"Bloom: {(BoolValue(data, "Value") ? "On" : "Off")}",
					"Visuals.SetVignette" when data["Value"] != null => $"Vignette: {(BoolValue(data, "Value") ? "On" : "Off")}",
					"Visuals.SetChromaticAberration" when data["Value"] != null => $"Chromatic Aberration: {(BoolValue(data, "Value") ? "On" : "Off")}",
					"Visuals.SetLensFlares" when data["Value"] != null => $"Lens Flares: {(BoolValue(data, "Value") ? "On" : "Off")}",
					
					"Stage.SetTimeRunning" when data["Value"] != null => $"{(BoolValue(data, "Value") ? "Resume" : "Pause")} Time",
					"Stage.SpawnCharacter" when data["Ids"] is JArray ids =>
						ids.Count == 1
							? $"{(data["Overrides"] as JObject is {HasValues: true} ? "Spawn (with overrides)" : "Spawn Character")}: {ids[0].Value<string>()}"
							: ids.Count > 1
								? $"{(data["Overrides"] as JObject is {HasValues: true} ? "Spawn (with overrides)" : "Spawn")} Multiple Characters"
								: null,
					
					"Character.SetName" when data["Name"] != null => $"Set Name to \"{StringValue(data, "Name")}\"",
					"Character.SetHealth" when data["Value"] != null => $"Set Health to {FloatValue(data, "Value")}",
					"Character.ChangeHealth" when data["Value"] != null => $"Change Health by {FloatValue(data, "Value")}",
					"Character.ApplyDamage" when data["Value"] != null => $"Apply {FloatValue(data, "Value")} Damage",
					"Character.SetMaxHealth" when data["Value"] != null => $"Max Health to {FloatValue(data, "Value")}",
					"Character.SetHealthRegenPerSecond" when data["Value"] != null => $"Health Regen: {FloatValue(data, "Value")} / Sec",
					"Character.SetHealthRegenEnabled" when data["Value"] != null => $"Health Regen: {(BoolValue(data, "Value") ? "On" : "Off")}",
					"Character.SetDamageAbsorptionEnabled" when data["Value"] != null => $"Damage Absorption: {(BoolValue(data, "Value") ? "On" : "Off")}",
					
					"Character.SetShields" when data["Value"] != null => $"Set Shields to {FloatValue(data, "Value")}",
					"Character.ChangeShields" when data["Value"] != null => $"Change Shields by {FloatValue(data, "Value")}",
					"Character.SetMaxShields" when data["Value"] != null => $"Max Shields to {FloatValue(data, "Value")}",
					"Character.SetShieldsRegenPerSecond" when data["Value"] != null => $"Shields Regen: {FloatValue(data, "Value")} / Sec",
					"Character.SetShieldsRegenEnabled" when data["Value"] != null => $"Shields Regen: {(BoolValue(data, "Value") ? "On" : "Off")}",

					"Character.SetCanMove" when data["Value"] != null => $"Character Movable: {(BoolValue(data, "Value") ? "Yes" : "No")}",
					"Character.SetNormalizedSpeed" when data["Value"] != null => $"Set Speed: {FloatValue(data, "Value")}",
					"Character.SetNormalizedTurnSpeed" when data["Value"] != null => $"Set Turn Speed: {FloatValue(data, "Value")}",
					"Character.SetMotionState" when data["Value"] != null => $"Set Motion State: {StringValue(data, "Value")}",
					
					"Character.AddLabel" when data["Label"] != null => $"Add Label: {StringValue(data, "Value")}",
					"Character.RemoveLabel" when data["Label"] != null => $"Remove Label: {StringValue(data, "Value")}",
					"Character.AddEnemy" when data["Label"] != null => $"Add Enemy: {StringValue(data, "Value")}",
					"Character.RemoveEnemy" when data["Label"] != null => $"Remove Enemy: {StringValue(data, "Value")}",
					
					"Helm.SetFdOverrideThrottle" when data["Value"] != null => $"Override Throttle: {(BoolValue(data, "Value") ? "On" : "Off")}",
					"Helm.SetFdOverrideSteering" when data["Value"] != null => $"Override Steering: {(BoolValue(data, "Value") ? "On" : "Off")}",
					"Helm.SetBoost" when data["Value"] != null => $"Boost: {(BoolValue(data, "Value") ? "On" : "Off")}",
					"Helm.SetThrottle" when data["Value"] != null => $"Throttle: {FloatValue(data, "Value")}",
					
					"Visuals.SetViewscreenOverlay" when data["ForegroundType"] != null && StringValue(data, "ForegroundType").ToLowerInvariant() == "specialprocedure" => "Special Procedure Viewscreen Overlay",
					"Visuals.SetViewscreenOverlay" when data["Text"] is JArray {Count: > 0} text => $"Viewscreen Overlay: {TextUtility.RemoveAngledBracketedText(text[0].Value<string>()).Substring(0, Math.Min(20, TextUtility.RemoveAngledBracketedText(text[0].Value<string>()).Length))}...",
					"Visuals.SetViewscreenOverlay" when data["BackgroundType"] != null && StringValue(data, "BackgroundType").ToLowerInvariant() == "video" && data["VideoId"] != null => $"Play Video: {StringValue(data, "VideoId")}",

					"Visuals.SetSkybox" when data["Skybox"] != null => $"Skybox: {StringValue(data, "Skybox")}",
					"Visuals.SetSkyboxExposure" when data["Value"] != null => $"Skybox Exposure: {FloatValue(data, "Value")}",
					"Visuals.SetSkyboxRotation" when data["Value"] != null => $"Skybox Rotation: {FloatValue(data, "Value")}°",

					"Sensors.SetMaxSensorRange" when data["Value"] != null => $"Max Sensor Range: {FloatValue(data, "Value")}",
					"Communications.SetMaxCommRange" when data["Value"] != null => $"Max Comm Range: {FloatValue(data, "Value")}",
					"Sensors.HighlightSensorTargetOnViewscreen" when data["Value"] != null => $"Highlight Sensor Target: {(BoolValue(data, "Value") ? "On" : "Off")}",
					"Helm.ShowGuidance" when data["Value"] != null => $"Show Guidance to Target ID: {FloatValue(data, "Value")}",
					"Weapons.SetMaxWeaponsRange" when data["Value"] != null => $"Set Max Weapons Range: {FloatValue(data, "Value")}",
					"TractorBeam.SetMaxRange" when data["Value"] != null => $"Set Max Tractor Beam Range: {FloatValue(data, "Value")}",
					"Weapons.FireWeapon" when data["TargetId"] != null && data["LauncherId"] != null => $"Fire {StringValue(data, "LauncherId")} at target {FloatValue(data, "TargetId")}",

					"Character.SetIdentifiedBy" when data["Value"] != null && data["Id"] != null => $"Set Identified By [{IntValue(data, "Id")}]: {(BoolValue(data, "Value") ? "Yes" : "No")}",
					"Character.SetDeepScannedBy" when data["Value"] != null && data["Id"] != null => $"Set Deep Scanned By [{IntValue(data, "Id")}]: {(BoolValue(data, "Value") ? "Yes" : "No")}",
					"Character.SetCommSignal" when data["Value"] != null => $"Set Comm Signal: {(BoolValue(data, "Value") ? "On" : "Off")}",
					"Communications.SetCallStatus" when data["Status"] != null && data["OtherParty"] != null && StringValue(data, "Status").ToLowerInvariant() == "incoming" => $"Call from {StringValue(data, "OtherParty")}",
					"Communications.SendMailToShip" when data["Sender"] != null => $"Send Mail from {StringValue(data, "Sender")}",
					"Communications.SetMailEncrypted" when data["Value"] != null => $"{(BoolValue(data, "Value") ? "Encrypt" : "Decrypt")} Mail",

					"Defense.SetShieldsUp" when data["Value"] != null => $"Shields {(BoolValue(data, "Value") ? "Up" : "Down")}",
					"Defense.SetStealthOn" when data["Value"] != null => $"Stealth {(BoolValue(data, "Value") ? "On" : "Off")}",
					"CrewStations.SetLoggedIn" when data["Station"] != null && data["Value"] != null => $"Log {StringValue(data, "Station")} {(BoolValue(data, "Value") ? "In" : "Out")}",
					"Alerts.SetStatusText" when data["Value"] != null => $"Status: {StringValue(data, "Value")}",
					"Defense.SetHasStealth" when data["Value"] != null => $"Has Stealth: {(BoolValue(data, "Value") ? "Yes" : "No")}",
					"Defense.SetStealthLabel" when data["Value"] != null => $"Stealth Label: {StringValue(data, "Value")}",
					"Defense.SetStealthDetectability" when data["Value"] != null => $"Stealth Detectability: {FloatValue(data, "Value")}",
					"Alerts.SetAlertLevel" when data["Value"] != null => $"{StringValue(data, "Value")} Alert",
					"CrewStations.SetConnected" when data["Station"] != null && data["Value"] != null => $"{StringValue(data, "Station")} {(BoolValue(data, "Value") ? "Connected" : "Disconnected")}",
					"CrewStations.SetHealth" when data["Station"] != null && data["Value"] != null => $"{StringValue(data, "Station")} Health: {FloatValue(data, "Value")}",
					"CrewStations.ModifyHealth" when data["Station"] != null && data["Value"] != null => $"Modify {StringValue(data, "Station")} Health by {(FloatValue(data, "Value") > 0 ? "+" : "")}{FloatValue(data, "Value")}",
					"CrewStations.ModifyRandomCrewStationHealth" when data["Value"] != null => $"Modify Random Crew Health by {(FloatValue(data, "Value") > 0 ? "+" : "")}{FloatValue(data, "Value")}",
					"CrewStations.ModifyAllCrewStationsHealth" when data["Value"] != null => $"Modify All Crew Health by {(FloatValue(data, "Value") > 0 ? "+" : "")}{FloatValue(data, "Value")}",
					"CrewStations.SetOverlay" when data["Station"] != null && data["Overlay"] != null => $"{StringValue(data, "Station")} Overlay: {StringValue(data, "Overlay")}",
					"CrewStations.SetAllOverlays" when data["Value"] != null => $"All Station Overlays: {StringValue(data, "Value")}",

					"Systems.SetReactorTemperature" when data["Value"] != null => $"Reactor Temperature: {FloatValue(data, "Value")}",
					"Systems.SetSystemHealth" when data["System"] != null && data["Value"] != null => $"{StringValue(data, "System")} Health: {FloatValue(data, "Value")}",
					"Systems.ModifySystemHealth" when data["System"] != null && data["Value"] != null => $"Modify {StringValue(data, "System")} Health by {(FloatValue(data, "Value") > 0 ? "+" : "")}{FloatValue(data, "Value")}",
					"Systems.SetReinforced" when data["System"] != null && data["Value"] != null => $"Set {StringValue(data, "System")} Reinforced: {(BoolValue(data, "Value") ? "True" : "False")}",
					"Systems.SetExposed" when data["System"] != null && data["Value"] != null => $"Set {StringValue(data, "System")} Exposed: {(BoolValue(data, "Value") ? "True" : "False")}",
					"Systems.ModifyRandomSystemHealth" when data["Value"] != null => $"Modify Random System's Health by {(FloatValue(data, "Value") > 0 ? "+" : "")}{FloatValue(data, "Value")}",
					"Systems.ModifyAllSystemsHealth" when data["Value"] != null => $"Modify All Systems' Health by {(FloatValue(data, "Value") > 0 ? "+" : "")}{FloatValue(data, "Value")}",
					"Systems.SetSystemPowerLevel" when data["System"] != null && data["Value"] != null => $"{StringValue(data, "System")} Power: {FloatValue(data, "Value")}",
					"Systems.ModifySystemPowerLevel" when data["System"] != null && data["Value"] != null => $"Modify {StringValue(data, "System")} Power by {(FloatValue(data, "Value") > 0 ? "+" : "")}{FloatValue(data, "Value")}",
					
					"Repairs.AssignRepairCrew" when data["System"] != null && data["CrewId"] != null => $"Assign Repair Crew {StringValue(data, "CrewId")} to {StringValue(data, "System")}",
					"Repairs.SetRepairSpeed" when data["Value"] != null => $"Repair Speed: {FloatValue(data, "Value")}",
					
					"Character.SetDetectability" when data["Value"] != null => $"Set Detectability: {FloatValue(data, "Value")}",
					"Character.SetNameTagVisibility" when data["Value"] != null => $"Show Name Tag: {(BoolValue(data, "Value") ? "Yes" : "No")}",
					"Defense.SetDamageMultiplier" when data["Value"] != null => $"Damage Multiplier: {FloatValue(data, "Value")}",
					
					"ControlCenter.StartSpecialProcedure" when data["Title"] != null => $"Special Procedure: {StringValue(data, "Title")}",
					"ControlCenter.SetGizmoState" when data["Station"] != null && data["GizmoType"] != null => $"Set {StringValue(data, "Station")} {StringValue(data, "GizmoType")}",
					
					"Inventory.AddSlot" when data["Id"] != null => $"Add Inventory Slot: {StringValue(data, "Id")}",
					"Inventory.RemoveSlot" when data["Id"] != null => $"Remove Inventory Slot: {StringValue(data, "Id")}",
					"Inventory.AddItem" when data["Id"] != null => $"Add {IntValue(data, "Quantity")} {StringValue(data, "Id")} to Inventory",
					"Inventory.RemoveItem" when data["Id"] != null && data["Quantity"] != null => $"Remove {IntValue(data, "Quantity")} {StringValue(data, "Id")} from Inventory",
					"Inventory.SetItemQuantity" when data["Id"] != null && data["Quantity"] != null => $"Set {StringValue(data, "Id")} Quantity: {IntValue(data, "Quantity")}",
					"Inventory.CreateItemFromBlueprint" when data["Id"] != null => $"Create {StringValue(data, "Id")} from Blueprint",
					"Inventory.DisassembleItem" when data["Id"] != null => $"Disassemble {StringValue(data, "Id")}",
					
					"Scripts.UpdateCounter" when data["Id"] != null && data["Delta"] != null => $"Update {StringValue(data, "Id")} Counter by {(FloatValue(data, "Delta") > 0 ? "+" : "")}{FloatValue(data, "Delta")}",
					"Scripts.SetCounter" when data["Id"] != null && data["Value"] != null => $"Set {StringValue(data, "Id")} Counter to {FloatValue(data, "Value")}",
					"Scripts.RemoveCounter" when data["Id"] != null => $"Remove {StringValue(data, "Id")} Counter",
					"Scripts.SetTimer" when data["Id"] != null && data["Minutes"] != null && data["Seconds"] != null => $"Set {StringValue(data, "Id")} Timer: {IntValue(data, "Minutes").ToString("D1", CultureInfo.InvariantCulture)}:{IntValue(data, "Seconds").ToString("D2", CultureInfo.InvariantCulture)}",
					"Scripts.SetTimerRunning" when data["Id"] != null && data["Value"] != null => $"{(BoolValue(data, "Value") ? "Resume" : "Pause")} {StringValue(data, "Id")} Timer",
					"Scripts.RemoveTimer" when data["Id"] != null => $"Remove {StringValue(data, "Id")} Timer",
					
					"Hyperdrive.SetHyperdriveLabel" when data["Value"] != null => $"Hyperdrive Label: {StringValue(data, "Value")}",
					"Hyperdrive.SetHyperjumpLabel" when data["Value"] != null => $"Hyperjump Label: {StringValue(data, "Value")}",
					"Hyperdrive.SetHyperjumpVideoId" when data["Value"] != null => $"Hyperjump Video ID: {StringValue(data, "Value")}",
					"Hyperdrive.SetHyperdriveCharge" when data["Value"] != null => $"Set Hyperdrive Charge: {FloatValue(data, "Value")}",
					"Hyperdrive.SetHyperdriveChargeThreshold" when data["Value"] != null => $"Set Hyperdrive Charge Threshold: {FloatValue(data, "Value")}",
					"Hyperdrive.SetHyperjumpDuration" when data["Value"] != null => $"Set Hyperjump Duration: {FloatValue(data, "Value")}",
					"Hyperdrive.SetTasksPerCrew" when data["Value"] != null => $"Set Tasks Per Crew: {IntValue(data, "Value")}",
					"Hyperdrive.SetPreparedForHyperjump" when data["Value"] != null => $"Set Prepared for Hyperjump: {(BoolValue(data, "Value") ? "Yes" : "No")}",
					"Hyperdrive.TriggerHyperjump" when data["LocationId"] != null => $"Trigger Hyperjump to {StringValue(data, "LocationId")}",
					"Hyperdrive.ExitHyperspace" when data["LocationId"] != null => $"Exit Hyperspace in {StringValue(data, "LocationId")}",
					"Hyperdrive.SetStarMap" when data["Id"] != null => $"Set Star Map: {StringValue(data, "Id")}",
					"Hyperdrive.SetStarMapCurrentLocation" when data["Value"] != null => $"Set Star Map Current Location: {StringValue(data, "Value")}",
					
					"Sensors.SetBlipVisibility" when data["Value"] != null => $"Set Sensor Blip Visibility: {(BoolValue(data, "Value") ? "On" : "Off")}",
					
					"Alerts.RegisterEvent" when data["Value"] != null => $"Register Event: {StringValue(data, "Value")}",
					"Alerts.ShowEventHudOnViewscreen" when data["Value"] != null => $"{(BoolValue(data, "Value") ? "Show" : "Hide")} Event HUD on Viewscreen",
					"Alerts.ShowEventHudOnFdSensors" when data["Value"] != null => $"{(BoolValue(data, "Value") ? "Show" : "Hide")} Event HUD on Flight Director Sensors",
					
					"Character.RotateToFace" when data["Value"] != null => $"Rotate Character to Face {StringValue(data, "Value")}",
					
					"Debug.Log" when data["Value"] != null => $"Debug Log: {StringValue(data, "Value")}",
					
					_ => TypeMappings.GetValueOrDefault(cueType, UnknownCueTypeText)
				} ?? TypeMappings.GetValueOrDefault(cueType, UnknownCueTypeText);
			}
			catch
			{
				// Any exception from the switch, whatever its type, ends here, so the caller
				// always gets a string; the text equals what the same cue type returns with
				// allowDynamicText set to false.
				return TypeMappings.GetValueOrDefault(cueType, UnknownCueTypeText);
			}
		}
	}
}
