/*
 * Turns configured keyboard hotkeys into cue-card triggers for the assigned ship. The hotkey list
 * is filled only when FdConfigLoader raises OnConfigLoaded, so nothing fires before the config
 * arrives. Each frame every entry's key text is parsed into variants, Shift, Ctrl, Alt and Command
 * requirements are checked, and a match runs the TriggerCueCardFromFile cue with the card id
 * against assignedShip.Id.
 */
using System.Collections.Generic;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.Scripting;
using VALVATOR.Utilities;
using UnityEngine;

namespace VALVATOR.FlightDirector
{
    public class FdKeyboardHotkeyController : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private FdConfigLoader fdConfigLoader;
        
        private List<KeyboardHotkeyConfig> _keyboardHotkeys;
        
        private void Awake()
        {
            // Awake runs before Start for objects present at scene load, so this subscription
            // precedes the loader's Start, where loading begins.
            fdConfigLoader.OnConfigLoaded += OnConfigLoaded;
        }

        private void OnDestroy()
        {
            fdConfigLoader.OnConfigLoaded -= OnConfigLoaded;
        }

        private void OnConfigLoaded()
        {
            // A missing config yields an empty list, which Update treats the same as having no
            // hotkeys.
            _keyboardHotkeys = fdConfigLoader.FlightDirectorConfig?.keyboardHotkeys ?? new List<KeyboardHotkeyConfig>();
        }

        private void Update()
        {
            if (_keyboardHotkeys == null || _keyboardHotkeys.Count == 0)
            {
                return;
            }

            if (assignedShip == null)
            {
                return;
            }

            foreach (var keyboardHotkeyConfig in _keyboardHotkeys)
            {
                if (string.IsNullOrEmpty(keyboardHotkeyConfig?.key))
                {
                    continue;
                }

                // Parsed again every frame; one key text can yield several variants, and a variant
                // may demand Shift by itself through RequireShift.
                var variants = KeyParsingUtility.ParseFriendlyKeyVariants(keyboardHotkeyConfig.key);
                if (variants == null || variants.Count == 0)
                {
                    continue;
                }

                foreach (var parsed in variants)
                {
                    if (!Input.GetKeyDown(parsed.Key)) continue;

                    var requireShift = keyboardHotkeyConfig.shift || parsed.RequireShift;
                    if (requireShift && !(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))) continue;
                    // Unrequired held Shift blocks a press only if another hotkey binds this key
                    // with Shift: with both a and shifted a configured, Shift+A fires just the
                    // shifted one, while with only a configured Shift+A still fires it.
                    if (!requireShift && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) &&
                        _keyboardHotkeys.Exists(h => !string.IsNullOrEmpty(h?.key) && KeyParsingUtility.ParseFriendlyKeyVariants(h.key)
                            .Exists(p => p.Key == parsed.Key && (h.shift || p.RequireShift)))) continue;

                    // Ctrl, Alt and Command must be held only when required; holding extra ones
                    // does not block a match.
                    if (keyboardHotkeyConfig.ctrl && !(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) continue;
                    if (keyboardHotkeyConfig.alt && !(Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))) continue;
                    if (keyboardHotkeyConfig.command && !(Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand))) continue;

                    if (string.IsNullOrEmpty(keyboardHotkeyConfig.cueCardId))
                    {
                        Debug.LogError($"[FdKeyboardHotkeyController] Cue card ID is null or empty for hotkey: {keyboardHotkeyConfig.key}");
                    }
                    else
                    {
                        Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile", new { id = keyboardHotkeyConfig.cueCardId }, assignedShip.Id);
                        // Stops checking this entry's other variants once it has fired, though
                        // later entries can still fire in the same frame.
                        break;
                    }
                }
            }
        }
    }
}
