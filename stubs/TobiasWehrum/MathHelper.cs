// Stand-in for UnityUtilities.MathHelper (Tobias Wehrum's Unity Utilities): range mapping and frame-rate independent lerp factors.
using UnityEngine;

namespace UnityUtilities
{
    public static partial class MathHelper
    {
        // Maps value from [sourceFrom, sourceTo] onto [targetFrom, targetTo], keeping the result inside the target range.
        public static float MapClamped(float value, float sourceFrom, float sourceTo, float targetFrom, float targetTo)
        {
            float t = sourceTo == sourceFrom ? 0f : (value - sourceFrom) / (sourceTo - sourceFrom);
            return Mathf.Lerp(targetFrom, targetTo, t);
        }

        // The share of the remaining distance to close in deltaTime when `factor` of it is closed per second.
        public static float EasedLerpFactor(float factor, float deltaTime)
        {
            return 1f - Mathf.Pow(1f - Mathf.Clamp01(factor), deltaTime);
        }
    }
}
