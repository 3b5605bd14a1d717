/*
 * Turns one key name string into every KeyCode variant that can produce it. The method trims the
 * text and strips an optional "shift+" prefix. A single character goes through the character
 * rules. A longer text is first looked up among the alias names and then parsed as a KeyCode name.
 * An unknown name yields an empty list and a warning. Shift from the prefix is OR-ed with any
 * shift a character itself needs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VALVATOR.Utilities
{
    /// <summary>
    /// Reads the key names written in config files ("A", "1", "!", "Enter", "F5", "Shift+Space" ...)
    /// into the KeyCodes that produce them. One name can stand for several keys ("1" is on the top row
    /// and on the keypad) and a shifted character needs Shift held ("!" is Shift+1).
    /// </summary>
    public static class KeyParsingUtility
    {
        /// <summary>
        /// Describes one physical key plus whether Shift must be held with it.
        /// </summary>
        public struct ParsedKey
        {
            public KeyCode Key;
            public bool RequireShift;

            public ParsedKey(KeyCode key, bool requireShift)
            {
                Key = key;
                RequireShift = requireShift;
            }
        }

        /// <summary>
        /// This is compared ignoring case, and it is stripped only when something follows it.
        /// </summary>
        private const string ShiftPrefix = "shift+";

        // Characters on a US keyboard: unshifted, shifted (RequireShift) and keypad keys.
        private static readonly Dictionary<char, ParsedKey[]> Characters = new Dictionary<char, ParsedKey[]>
        {
            { '`', new[] { new ParsedKey(KeyCode.BackQuote, false) } },
            { '-', new[] { new ParsedKey(KeyCode.Minus, false), new ParsedKey(KeyCode.KeypadMinus, false) } },
            { '=', new[] { new ParsedKey(KeyCode.Equals, false), new ParsedKey(KeyCode.KeypadEquals, false) } },
            { '[', new[] { new ParsedKey(KeyCode.LeftBracket, false) } },
            { ']', new[] { new ParsedKey(KeyCode.RightBracket, false) } },
            { '\\', new[] { new ParsedKey(KeyCode.Backslash, false) } },
            { ';', new[] { new ParsedKey(KeyCode.Semicolon, false) } },
            { '\'', new[] { new ParsedKey(KeyCode.Quote, false) } },
            { ',', new[] { new ParsedKey(KeyCode.Comma, false) } },
            { '.', new[] { new ParsedKey(KeyCode.Period, false), new ParsedKey(KeyCode.KeypadPeriod, false) } },
            { '/', new[] { new ParsedKey(KeyCode.Slash, false), new ParsedKey(KeyCode.KeypadDivide, false) } },
            { '*', new[] { new ParsedKey(KeyCode.Alpha8, true), new ParsedKey(KeyCode.KeypadMultiply, false) } },
            { '+', new[] { new ParsedKey(KeyCode.Equals, true), new ParsedKey(KeyCode.KeypadPlus, false) } },
            { '~', new[] { new ParsedKey(KeyCode.BackQuote, true) } },
            { '!', new[] { new ParsedKey(KeyCode.Alpha1, true) } },
            { '@', new[] { new ParsedKey(KeyCode.Alpha2, true) } },
            { '#', new[] { new ParsedKey(KeyCode.Alpha3, true) } },
            { '$', new[] { new ParsedKey(KeyCode.Alpha4, true) } },
            { '%', new[] { new ParsedKey(KeyCode.Alpha5, true) } },
            { '^', new[] { new ParsedKey(KeyCode.Alpha6, true) } },
            { '&', new[] { new ParsedKey(KeyCode.Alpha7, true) } },
            { '(', new[] { new ParsedKey(KeyCode.Alpha9, true) } },
            { ')', new[] { new ParsedKey(KeyCode.Alpha0, true) } },
            { '_', new[] { new ParsedKey(KeyCode.Minus, true) } },
            { '{', new[] { new ParsedKey(KeyCode.LeftBracket, true) } },
            { '}', new[] { new ParsedKey(KeyCode.RightBracket, true) } },
            { '|', new[] { new ParsedKey(KeyCode.Backslash, true) } },
            { ':', new[] { new ParsedKey(KeyCode.Semicolon, true) } },
            { '"', new[] { new ParsedKey(KeyCode.Quote, true) } },
            { '<', new[] { new ParsedKey(KeyCode.Comma, true) } },
            { '>', new[] { new ParsedKey(KeyCode.Period, true) } },
            { '?', new[] { new ParsedKey(KeyCode.Slash, true) } },
        };

        // Everyday names that differ from the KeyCode names.
        private static readonly Dictionary<string, KeyCode[]> Names = new Dictionary<string, KeyCode[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "enter", new[] { KeyCode.Return, KeyCode.KeypadEnter } },
            { "return", new[] { KeyCode.Return, KeyCode.KeypadEnter } },
            { "esc", new[] { KeyCode.Escape } },
            { "del", new[] { KeyCode.Delete } },
            { "up", new[] { KeyCode.UpArrow } },
            { "down", new[] { KeyCode.DownArrow } },
            { "left", new[] { KeyCode.LeftArrow } },
            { "right", new[] { KeyCode.RightArrow } },
            { "pgup", new[] { KeyCode.PageUp } },
            { "pgdn", new[] { KeyCode.PageDown } },
        };

        /// <summary>
        /// Returns every matching variant. Null, blank or unknown input gives an empty list.
        /// </summary>
        public static List<ParsedKey> ParseFriendlyKeyVariants(string keyString)
        {
            var result = new List<ParsedKey>();

            if (string.IsNullOrWhiteSpace(keyString))
            {
                return result;
            }

            var text = keyString.Trim();
            var requireShift = false;

            // The length check keeps a bare "Shift+" from being stripped to nothing; it then fails
            // every lookup and is reported unknown. "shift++" becomes "+" with Shift required.
            if (text.Length > ShiftPrefix.Length && text.StartsWith(ShiftPrefix, StringComparison.OrdinalIgnoreCase))
            {
                requireShift = true;
                text = text.Substring(ShiftPrefix.Length).Trim();
            }

            // A single character goes through the character rules. For example, "!" gives Alpha1
            // with Shift, and "7" gives Alpha7 and Keypad7.
            if (text.Length == 1)
            {
                AddCharacter(text[0], requireShift, result);
            }
            else if (Names.TryGetValue(text, out var keys))
            {
                foreach (var key in keys)
                {
                    result.Add(new ParsedKey(key, requireShift));
                }
            }
            else if (Enum.TryParse(text.Replace(" ", string.Empty), true, out KeyCode keyCode) && !int.TryParse(text, out _))
            {
                result.Add(new ParsedKey(keyCode, requireShift));
            }

            // This also covers a single character with no entry, such as a letter or symbol that
            // has no KeyCode.
            if (result.Count == 0)
            {
                Debug.LogWarning($"[KeyParsingUtility] Unknown key: '{keyString}'");
            }

            return result;
        }

        private static void AddCharacter(char character, bool requireShift, List<ParsedKey> result)
        {
            // Upper- and lowercase letters both map to the same key without Shift. Only a "shift+"
            // prefix makes a letter require Shift, and a letter with no KeyCode of that name adds
            // nothing.
            if (char.IsLetter(character))
            {
                if (Enum.TryParse(char.ToUpperInvariant(character).ToString(), out KeyCode letter))
                {
                    result.Add(new ParsedKey(letter, requireShift));
                }

                return;
            }

            // A digit yields both the top-row and the keypad key, in that order.
            if (char.IsDigit(character))
            {
                if (Enum.TryParse("Alpha" + character, out KeyCode topRow))
                {
                    result.Add(new ParsedKey(topRow, requireShift));
                }

                if (Enum.TryParse("Keypad" + character, out KeyCode keypad))
                {
                    result.Add(new ParsedKey(keypad, requireShift));
                }

                return;
            }

            if (Characters.TryGetValue(character, out var keys))
            {
                foreach (var key in keys)
                {
                    // A shift already in the table is kept, and the prefix can only add one.
                    // "shift+-" gives Minus and KeypadMinus, both with Shift.
                    result.Add(new ParsedKey(key.Key, key.RequireShift || requireShift));
                }
            }
        }
    }
}
