/*
 * Builds two lookups from the serialized lists: an id-to-location table and a two-way adjacency
 * list. Initialize rebuilds both from scratch, so it can be called again after the lists change.
 * The lookups return null or an empty sequence for missing or empty ids instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace VALVATOR.CoreTypes.Universe
{
    /// <summary>
    /// A star map (ContentPack/Universe/StarMaps/*.json): its locations and the hyperjump routes
    /// between them. UniverseLoader fills <see cref="locations"/> from <see cref="locationIds"/>;
    /// whoever holds a star map calls <see cref="Initialize"/> before asking for locations or neighbours.
    /// </summary>
    [Serializable]
    public class StarMap
    {
        /// <summary>
        /// A hyperjump route between two locations (by id); it can be travelled both ways.
        /// </summary>
        [Serializable]
        public class Connection
        {
            public string from;
            public string to;
        }

        public string id;
        public string imagePath;
        public List<string> locationIds = new();
        public List<Location> locations = new();
        public List<Connection> connections = new();

        /// <summary>
        /// Filled by Initialize; if a later location repeats an id, it replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, Location> _locationsById = new();
        /// <summary>
        /// Each id maps to its neighbours in the order their connections first appear, with no
        /// repeats.
        /// </summary>
        private readonly Dictionary<string, List<string>> _neighborsById = new();

        public void Initialize()
        {
            _locationsById.Clear();
            _neighborsById.Clear();

            foreach (var location in locations)
            {
                if (location == null || string.IsNullOrEmpty(location.id))
                {
                    continue;
                }

                _locationsById[location.id] = location;
            }

            foreach (var connection in connections)
            {
                // A connection with a missing end is skipped. A connection to an id that has no
                // location is still kept, so GetLocation can return null for a neighbour.
                if (connection == null || string.IsNullOrEmpty(connection.from) || string.IsNullOrEmpty(connection.to))
                {
                    continue;
                }

                // Adding both directions makes each route usable either way: a connection from A
                // to B lists B under A and A under B.
                AddNeighbor(connection.from, connection.to);
                AddNeighbor(connection.to, connection.from);
            }
        }

        public Location GetLocation(string locationId)
        {
            if (string.IsNullOrEmpty(locationId))
            {
                return null;
            }

            return _locationsById.TryGetValue(locationId, out var location) ? location : null;
        }

        public IEnumerable<string> GetNeighbors(string locationId)
        {
            // An unknown id and an id without any connection both yield an empty array, never
            // null.
            if (string.IsNullOrEmpty(locationId) || !_neighborsById.TryGetValue(locationId, out var neighbors))
            {
                return Array.Empty<string>();
            }

            return neighbors;
        }

        public (Location from, Location to) GetLocationsForConnection(Connection connection)
        {
            if (connection == null)
            {
                return (null, null);
            }

            // Either end is null when its id names no known location.
            return (GetLocation(connection.from), GetLocation(connection.to));
        }

        private void AddNeighbor(string locationId, string neighborId)
        {
            if (!_neighborsById.TryGetValue(locationId, out var neighbors))
            {
                neighbors = new List<string>();
                _neighborsById[locationId] = neighbors;
            }

            // Repeated or mirrored connections (A-B listed twice, or both A-B and B-A) leave only
            // one entry per neighbour.
            if (!neighbors.Contains(neighborId))
            {
                neighbors.Add(neighborId);
            }
        }
    }
}
