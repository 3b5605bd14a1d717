/*
 * Declares a launch event whose subscribers receive two transforms and three floats.
 */
using System;
using UnityEngine;

namespace VALVATOR.NPCs.Combat
{
    public interface IProjectileController
    {
        event Action<Transform, Transform, float, float, float> OnLaunched;
    }
}
