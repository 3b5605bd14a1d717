/*
 * Serializable mission text defaults, holding one briefing line and one starting objective, with a
 * Validate that does nothing.
 */
using System;
using UnityEngine;

namespace VALVATOR.Config
{
    [Serializable]
    public class MissionConfig
    {
        public string defaultBriefing = "Stand by for mission briefing";
        public string[] defaultObjectives = { "Become familiar with your station before the mission begins" };

        public void Validate()
        {
        }
    }
}
