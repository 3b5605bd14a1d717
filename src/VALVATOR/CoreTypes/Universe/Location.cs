using System;
using System.Collections.Generic;
using UnityEngine;

namespace VALVATOR.CoreTypes.Universe
{
    /// <summary>
    /// A place on a star map (ContentPack/Universe/Locations/*.json): where it sits on the map and
    /// what the ship runs when it arrives there by hyperjump.
    /// </summary>
    [Serializable]
    public class Location
    {
        /// <summary>
        /// Which position cue places the ship on arrival: the default one, or the one set for the
        /// location the ship jumped from.
        /// </summary>
        [Serializable]
        public class ArrivalPositionCues
        {
            public string defaultPositionCue;
            /// <summary>
            /// Searched by previousLocation; defaultPositionCue applies when no entry matches.
            /// </summary>
            public List<CustomArrivalPositionCue> custom = new();
        }

        [Serializable]
        public class CustomArrivalPositionCue
        {
            public string previousLocation;
            public string positionCue;
        }

        /// <summary>
        /// This id is the key used by StarMap.locationIds, connections and GetLocation.
        /// </summary>
        public string id;
        public string name;
        public string description;

        // Position on the star map image, 0..1 on both axes.
        public Vector2 relativePosition;
        /// <summary>
        /// Defaults to true, so a location appears on the map unless this is set false.
        /// </summary>
        public bool showOnStarMap = true;

        public string skybox;
        public List<string> cueCardsToExecuteBeforeArrival = new();
        public List<string> cueCardsToExecuteAfterArrival = new();
        /// <summary>
        /// Starts non-null so arrivalPositionCues can be read without a null check.
        /// </summary>
        public ArrivalPositionCues arrivalPositionCues = new();
    }
}
