/*
 * Wraps a FlipSwitch with a styled label. PopulateUi shows the text, CurrentState reads the
 * switch, and OnSwitched passes subscriptions straight to the switch's own event, so no handlers
 * are stored here.
 */
using System;
using TMPro;
using UnityEngine;
using ZLinq;

namespace VALVATOR.UI
{
    public class FlipSwitchGizmo : MonoBehaviour
    {
        [SerializeField] private FlipSwitch flipSwitch;
        [SerializeField] private TextMeshProUGUI label;

        public string LabelText => label ? label.text : string.Empty;
        /// <summary>
        /// Reports false when no switch is assigned, instead of throwing.
        /// </summary>
        public bool CurrentState => flipSwitch != null && flipSwitch.GetState();

        public void PopulateUi(string labelText)
        {
            label.SetText(StyleStringForGizmo(labelText));
        }

        public event Action<bool> OnSwitched
        {
            add => flipSwitch.OnSwitched += value;
            remove => flipSwitch.OnSwitched -= value;
        }

        /// <summary>
        /// Example: "main power" has exactly one space and becomes "MAIN\nPOWER". "a b c" has two
        /// spaces and stays on one line as "A B C".
        /// </summary>
        public static string StyleStringForGizmo(string input)
        {
            int spaces = input.AsValueEnumerable().Count(t => t == ' ');
            if (spaces == 1)
            {
                input = input.Replace(" ", "\n");
            }

            return input.ToUpperInvariant();
        }
    }
}
