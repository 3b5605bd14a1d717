/*
 * Asset-based TextMeshPro validator that accepts only digits and dots and builds dotted groups
 * like an IPv4 address. Rejected characters return 0, so nothing is inserted.
 */
using System;
using TMPro;
using UnityEngine;
using ZLinq;

namespace VALVATOR.UI
{
    [Serializable]
    [CreateAssetMenu(fileName = "InputValidator - IP Address.asset", menuName = "TextMeshPro/Input Validators/IP Address", order = 100)]
    public class TMP_IpAddressValidator : TMP_InputValidator
    {
        // Custom text input validation function for IP Addresses
        public override char Validate(ref string text, ref int pos, char ch)
        {
            // Digits always go at the end, whatever the caret position. Each group holds at most
            // three digits: "192.168" accepts another digit, but "192.168.100" does not.
            if (ch >= '0' && ch <= '9')
            {
                int lastDot = text.LastIndexOf('.');
                string lastDecimalPart = lastDot >= 0 ? text.Substring(lastDot + 1) : text;
                if (lastDecimalPart.Length < 3)
                {
                    text = text + ch;
                    pos += 1;
                    return ch;
                }

                return (char)0;
            }

            if (ch == '.')
            {
                // A dot is refused at the start, right after another dot, or once three dots
                // exist, which caps the text at four groups.
                if (text.Length == 0 || text.EndsWith(".") || text.AsValueEnumerable().Count(c => c == '.') >= 3)
                    return (char)0;

                text = text + ch;
                pos += 1;
                return ch;
            }

            return (char)0;
        }
    }
}
