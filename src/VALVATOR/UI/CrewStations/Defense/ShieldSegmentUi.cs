/*
 * A serializable piece of a shield display: a group of Images that share one sprite, picked by
 * level, and fade together. Init stores the sprite list and snaps the images fully transparent.
 * SetLevel clamps the level before Refresh swaps the sprite. Fade either tweens alpha or sets it
 * at once.
 */
using System;
using System.Collections.Generic;
using PrimeTween;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.Defense
{
    [Serializable]
    public class ShieldSegmentUi
    {
        /// <summary>
        /// The same 0..MaxIndividualShieldLevel range (inclusive) that SetLevel enforces in code.
        /// </summary>
        [Range(0, CoreTypes.ShieldConstants.MaxIndividualShieldLevel)]
        public int level;

        [SerializeField] private Image[] images;

        /// <summary>
        /// Init replaces this list. Refresh indexes it by level, so it needs more entries than the
        /// highest level used.
        /// </summary>
        private List<Sprite> _sprites = new();

        public void Init(List<Sprite> sprites)
        {
            _sprites = sprites;

            // Start hidden until the segment is faded in.
            Fade(false, 0.0f, true);
        }

        public void Refresh()
        {
            foreach (Image image in images)
            {
                image.sprite = _sprites[level];
            }
        }

        public void SetLevel(int newLevel)
        {
            // Example: SetLevel(-2) gives 0 and SetLevel(Max + 5) gives Max, so Refresh stays
            // inside the expected range.
            level = Mathf.Clamp(newLevel, 0, CoreTypes.ShieldConstants.MaxIndividualShieldLevel);
            Refresh();
        }

        public void Fade(bool on, float duration, bool fastForward)
        {
            float target = on ? 1.0f : 0.0f;

            foreach (Image image in images)
            {
                // Images that are inactive in the hierarchy, or a fastForward request, get the
                // target alpha written directly, so they hold the right value when shown.
                if (!fastForward && image.gameObject.activeInHierarchy)
                {
                    // Start from the current alpha.
                    Tween.Alpha(image, image.color.a, target, duration);
                }
                else
                {
                    // Color is a struct, so it has to be copied, changed and assigned back.
                    Color color = image.color;
                    color.a = target;
                    image.color = color;
                }
            }
        }
    }
}
