/*
 * Appearance settings for a character, with a merge that lets a child config override a template
 * field by field.
 */
using System;
using System.Collections.Generic;

namespace VALVATOR.Config
{
    [Serializable]
    public class AppearanceConfig
    {
        public string model;
        public string sensorSprite;
        public string sensorSpriteColor;
        public string exhaustStyle;
        public string topDownSprite;

        // Nullable so unset values can be detected during template + child merges
        public bool? ShowNameTag;
        public bool? IgnoreIdentificationOnNameTag;

        public List<string> initialDeathSounds = new();
        public List<string> finalDeathSounds = new();

        public static AppearanceConfig Merge(AppearanceConfig template, AppearanceConfig child)
        {
            // When one side is null, the other instance is returned as it is, not copied, so the
            // result can share lists with it.
            if (template == null && child == null) return null;
            if (template == null) return child;
            if (child == null) return template;

            AppearanceConfig merged = new AppearanceConfig();

            // A non-empty child string wins: template model "A" with child model "" gives "A", so
            // an empty child can't clear a template value.
            merged.model = !string.IsNullOrEmpty(child.model) ? child.model : template.model;
            merged.sensorSprite = !string.IsNullOrEmpty(child.sensorSprite) ? child.sensorSprite : template.sensorSprite;
            merged.sensorSpriteColor = !string.IsNullOrEmpty(child.sensorSpriteColor) ? child.sensorSpriteColor : template.sensorSpriteColor;
            merged.exhaustStyle = !string.IsNullOrEmpty(child.exhaustStyle) ? child.exhaustStyle : template.exhaustStyle;
            merged.topDownSprite = !string.IsNullOrEmpty(child.topDownSprite) ? child.topDownSprite : template.topDownSprite;
            // A child bool set to false still wins over the template, since only null falls
            // through.
            merged.ShowNameTag = child.ShowNameTag ?? template.ShowNameTag;
            merged.IgnoreIdentificationOnNameTag = child.IgnoreIdentificationOnNameTag ?? template.IgnoreIdentificationOnNameTag;
            // Lists are copied: the child's when it has entries, otherwise the template's or an
            // empty list, so edits to the merged lists never touch either input.
            merged.initialDeathSounds = child.initialDeathSounds is { Count: > 0 }
                ? new List<string>(child.initialDeathSounds)
                : new List<string>(template.initialDeathSounds ?? new List<string>());
            merged.finalDeathSounds = child.finalDeathSounds is { Count: > 0 }
                ? new List<string>(child.finalDeathSounds)
                : new List<string>(template.finalDeathSounds ?? new List<string>());

            return merged;
        }
    }
}
