/*
 * Renders one system's health on a repair button. SetPercent clamps the value to 0-1, and UpdateUi
 * then tints the icon from a gradient and picks an okay, damaged or destroyed sprite by threshold.
 * It pulses the icon through SineScale when destroyed, and plays a particle burst sized by how far
 * health just fell.
 */
using System;
using System.Globalization;


using EditorAttributes;

using TMPro;

using Template.Scripts.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.Repairs
{
    public class SystemRepairButtonUi : MonoBehaviour
    {
        [SerializeField]
        private Button button;
        [SerializeField]
        private Image icon;
        [SerializeField]
        private TextMeshProUGUI label;
        [SerializeField]
        private Gradient gradient;
        [SerializeField]
        private SineScale sineScale;
        [SerializeField, Range(0f, 1f), ReadOnly]
        private float percent;

        [SerializeField]
        private float showDamagedIconThreshold = 0.75f;
        [SerializeField]
        private float showDestroyedIconThreshold = 0.25f;
        [SerializeField]
        private Sprite okayIcon;
        [SerializeField]
        private Sprite damagedIcon;
        [SerializeField]
        private Sprite destroyedIcon;
        [SerializeField]
        private ParticleSystem damageEffect;
        [SerializeField]
        private float damageEffectDeltaThreshold = 0.2f;
        [SerializeField]
        private Vector2 damageEffectMinStartSizes;
        [SerializeField]
        private Vector2 damageEffectMaxStartSizes;

        public Button Button => button;

        internal void SetPercent(float value)
        {
            var oldPercent = percent;
            percent = Mathf.Clamp01(value);
            // Positive only when health drops. Going from 0.9 to 0.5 gives 0.4, while a repair
            // gives a negative delta and no effect.
            var delta = oldPercent - percent;

            UpdateUi(delta);
        }

        internal void SetInstalled(bool value) => gameObject.SetActive(value);

        private void UpdateUi(float delta)
        {
            var color = gradient.Evaluate(percent);
            icon.color = color;

            // Both checks include their threshold: 0.25 shows the destroyed icon, 0.5 the damaged
            // one, and 0.76 the okay one.
            icon.sprite = percent <= showDestroyedIconThreshold
                ? destroyedIcon
                : percent <= showDamagedIconThreshold ? damagedIcon : okayIcon;
            sineScale.enabled = percent <= showDestroyedIconThreshold;
            PlayDamageEffect(delta);
        }

        [Button]
        private void PlayDamageEffect(float delta)
        {
            // With the default threshold, drops smaller than 0.2 play nothing.
            if (delta < damageEffectDeltaThreshold)
            {
                return;
            }

            var main = damageEffect.main;
            var startSize = main.startSize;

            // Maps the drop onto 0-1, from the threshold up to a full loss. A 0.4 drop with
            // threshold 0.2 gives 0.25, so the start sizes sit a quarter of the way from the
            // minimum pair to the maximum pair.
            var strength = Mathf.InverseLerp(damageEffectDeltaThreshold, 1f, delta);

            var sizes = Vector2.Lerp(damageEffectMinStartSizes, damageEffectMaxStartSizes, strength);

            // x sets the lower bound and y the upper bound of the random start size.
            startSize.constantMin = sizes.x;
            startSize.constantMax = sizes.y;
            main.startSize = startSize;

            damageEffect.Play();
        }

        internal void SetLabel(string text) => label.SetText(text.ToUpper(CultureInfo.CurrentCulture));
    }
}
