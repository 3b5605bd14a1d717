/*
 * Draws a ring gauge: the foreground ring's fill follows a 0–100 percent scaled to the background
 * ring's arc, and a text readout shows the number. A percent change animates in a coroutine that
 * repaints every effectStep seconds over effectDuration. A threshold change animates the
 * indicator's rotation every frame. The stored percent and thresholdPercent are shared by both
 * paths, because threshold coloring compares one against the other. The color is fixed, split into
 * two colors at the threshold, or taken from a gradient, depending on the display mode.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    public class RingGauge : MonoBehaviour
    {
        private enum DisplayMode
        {
            Default,
            Threshold,
            Gradient
        }

        [Header("Setup Parameters")]
        [SerializeField]
        [Range(0.0f, 1f)]
        private float backgroundRange = 0.79f;

        [SerializeField]
        private string suffix = "";

        [SerializeField]
        private string stringFormat = "N0";

        [SerializeField]
        private float effectDuration = 0.5f;

        [SerializeField]
        private float effectStep = 0.125f;

        /// <summary>
        /// Reused to build readout strings that carry a suffix, instead of building a new string
        /// builder on each update.
        /// </summary>
        private readonly StringBuilder _stringBuilder = new StringBuilder(10);

        [SerializeField]
        [Range(0f, 100f)]
        private float percent;

        [SerializeField]
        private DisplayMode displayMode;

        [Header("Threshold")]
        [SerializeField]
        [Range(0f, 100f)]
        private float thresholdPercent;

        [SerializeField]
        private Color belowThresholdColor;

        [SerializeField]
        private Color aboveThresholdColor;

        [SerializeField]
        private Color belowThresholdTextColor;

        [SerializeField]
        private Color aboveThresholdTextColor;

        [Header("Gradient")]
        [SerializeField]
        private Gradient gradient;

        private Coroutine _percentCoroutine;

        private Coroutine _thresholdCoroutine;

        [Header("References")]
        [SerializeField]
        private Image backgroundRing;

        [SerializeField]
        private Image foregroundRing;

        [SerializeField]
        private Transform thresholdIndicator;

        [SerializeField]
        private TextMeshProUGUI readout;

        [SerializeField]
        private TextMeshProUGUI label;

        /// <summary>
        /// Sets the background arc and shows the threshold indicator only in Threshold mode;
        /// OnValidate calls it.
        /// </summary>
        private void Init()
        {
            backgroundRing.fillAmount = backgroundRange;
            if (thresholdIndicator != null)
            {
                thresholdIndicator.gameObject.SetActive(displayMode == DisplayMode.Threshold);
            }
        }

        public void SetLabel(string newLabel)
        {
            label.SetText(newLabel.ToUpperInvariant());
        }

        /// <summary>
        /// Clamps to 0–100 first. A coroutine cannot start on an inactive object, so in that case
        /// the value is drawn at once. The animation starts from the stored percent, which is the
        /// last target rather than the value currently on screen. percent holds the new target
        /// before the animation finishes.
        /// </summary>
        public void SetPercent(float newPercent)
        {
            newPercent = Mathf.Clamp(newPercent, 0f, 100f);
            if (_percentCoroutine != null)
            {
                StopCoroutine(_percentCoroutine);
            }

            if (gameObject.activeInHierarchy)
            {
                if (_percentCoroutine != null)
                {
                    StopCoroutine(_percentCoroutine);
                    _percentCoroutine = null;
                }
                _percentCoroutine = StartCoroutine(SetPercentEffect(percent, newPercent));
            }

            else
            {
                SetPercentUi(newPercent);
            }

            percent = newPercent;
        }

        public void SetPercentNow(float newPercent)
        {
            newPercent = Mathf.Clamp(newPercent, 0f, 100f);
            SetPercentUi(newPercent);
            percent = newPercent;
        }

        /// <summary>
        /// Progress is based on time. With a duration of 0.5 and a step of 0.125, the loop repaints
        /// about every 0.125 s and exits once progress passes 1. Lerp clamps any progress above 1
        /// to the end value, and the final call puts the exact target on screen.
        /// </summary>
        private IEnumerator SetPercentEffect(float startPercent, float endPercent)
        {
            var progress = 0f;
            float startTime = Time.time;
            while (progress <= 1f)
            {
                progress = (Time.time - startTime) / effectDuration;
                float transitionPercent = Mathf.Lerp(startPercent, endPercent, progress);
                SetPercentUi(transitionPercent);
                yield return new WaitForSeconds(effectStep);
            }

            SetPercentUi(endPercent);
        }

        private void SetPercentUi(float transitionPercent)
        {
            transitionPercent = Mathf.Clamp(transitionPercent, 0f, 100f);
            // For example, 50 percent with a backgroundRange of 0.79 gives a fillAmount of 0.395.
            foregroundRing.fillAmount = Mathf.Lerp(0f, backgroundRange, transitionPercent / 100f);
            switch (displayMode)
            {
                case DisplayMode.Threshold:
                        // The comparison is strict, so a value equal to the threshold uses the
                        // above-threshold colors.
                        if (transitionPercent < thresholdPercent)
                        {
                            foregroundRing.color = belowThresholdColor;
                            readout.color = belowThresholdTextColor;
                        }
                        else
                        {
                            foregroundRing.color = aboveThresholdColor;
                            readout.color = aboveThresholdTextColor;
                        }
                        break;
                case DisplayMode.Gradient:
                    // The gradient is sampled at the percent mapped to 0–1.
                    foregroundRing.color = gradient.Evaluate(transitionPercent / 100f);
                    break;
                // Default mode leaves the colors as they are.
                case DisplayMode.Default:
                    break;
                default:
                    Debug.LogError("Invalid display mode.");
                    break;
            }

            // Without a suffix, the formatted number is used directly. ToString applies the
            // current culture, so "N0" turns 1234.6 into "1,235" under an English culture.
            if (suffix.Length > 0)
            {
                _stringBuilder.Length = 0;
                _stringBuilder.Append(transitionPercent.ToString(stringFormat));
                _stringBuilder.Append(suffix);
                readout.text = _stringBuilder.ToString();
            }
            else
            {
                readout.text = transitionPercent.ToString(stringFormat);
            }
        }

        /// <summary>
        /// Unlike SetPercent, this does not clamp its input. It stops the running threshold
        /// animation and animates from the stored threshold.
        /// </summary>
        public void SetThresholdPercent(float newThresholdPercent)
        {
            if (_thresholdCoroutine != null)
            {
                StopCoroutine(_thresholdCoroutine);
            }

            if (gameObject.activeInHierarchy)
            {
                _thresholdCoroutine = StartCoroutine(SetThresholdEffect(thresholdPercent, newThresholdPercent));
            }

            else
            {
                SetThresholdPercentUi(newThresholdPercent);
            }

            thresholdPercent = newThresholdPercent;
        }

        private IEnumerator SetThresholdEffect(float startThresholdPercent, float endThresholdPercent)
        {
            var progress = 0f;
            float startTime = Time.time;
            while (progress <= 1f)
            {
                progress = (Time.time - startTime) / effectDuration;
                float transitionThresholdPercent = Mathf.Lerp(startThresholdPercent, endThresholdPercent, progress);
                SetThresholdPercentUi(transitionThresholdPercent);
                // Yielding null updates once per frame, so the indicator moves smoothly, unlike
                // the stepped percent updates.
                yield return null;
            }

            SetThresholdPercentUi(endThresholdPercent);
        }

        private void SetThresholdPercentUi(float transitionThresholdPercent)
        {
            if (thresholdIndicator != null)
            {
                // The z angle is the threshold's share of the arc in degrees: 50 percent with a
                // backgroundRange of 0.79 gives 0.395 × 360 = 142.2. The -180 on y mirrors the
                // indicator.
                thresholdIndicator.localEulerAngles = new Vector3(0f, -180f, Mathf.Lerp(0f, 360f, (transitionThresholdPercent / 100f) * backgroundRange));
            }
            if (displayMode == DisplayMode.Threshold)
            {
                // Compares the stored percent, not the displayed one, with the moving threshold.
                if (percent < transitionThresholdPercent)
                {
                    foregroundRing.color = belowThresholdColor;
                    readout.color = belowThresholdTextColor;
                }
                else
                {
                    foregroundRing.color = aboveThresholdColor;
                    readout.color = aboveThresholdTextColor;
                }
            }
            else if (displayMode == DisplayMode.Gradient)
            {
                // In Gradient mode this recolors the ring from the threshold value rather than
                // from the percent.
                foregroundRing.color = gradient.Evaluate(transitionThresholdPercent / 100f);
            }
        }

        /// <summary>
        /// Editor preview that redraws from the serialized fields when they change in the
        /// Inspector; it needs the references to be assigned.
        /// </summary>
        private void OnValidate()
        {
            if (!Application.isEditor)
            {
                return;
            }

            Init();
            SetPercentUi(percent);
            SetThresholdPercentUi(thresholdPercent);
        }
    }
}
