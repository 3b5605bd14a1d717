/*
 * Turns spawn, despawn and clear-stage command signals into server-side work. Start subscribes the
 * three Mirror command methods to those signals, so a signal raised locally becomes a call that
 * Mirror runs on the server without requiring authority. The spawn command parses a JSON cue,
 * resolves a base position and a facing for each character, scatters each spawn point inside the
 * requested shape, and dispatches one spawn request signal per character. The despawn and
 * clear-stage commands forward to their own request signals. The position and facing helpers
 * search SpawnedObject's static registry for labelled targets.
 */
using System;
using System.Collections.Generic;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using ExtensionMethods;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;
using Random = UnityEngine.Random;

namespace VALVATOR.NPCs.Spawning
{
    public class SpawnManagerRelay : NetworkBehaviour
    {
        private void Start()
        {
            Signals.Get<SpawnCharacterCommandSignal>().AddListener(CmdRequestSpawnCharacter);
            Signals.Get<DespawnCharacterCommandSignal>().AddListener(CmdRequestDespawnCharacter);
            Signals.Get<ClearStageCommandSignal>().AddListener(CmdRequestClearStage);
        }

        private void OnDestroy()
        {
            // Removal mirrors Start one-to-one; without it the signals would keep invoking this
            // destroyed relay.
            Signals.Get<SpawnCharacterCommandSignal>().RemoveListener(CmdRequestSpawnCharacter);
            Signals.Get<DespawnCharacterCommandSignal>().RemoveListener(CmdRequestDespawnCharacter);
            Signals.Get<ClearStageCommandSignal>().RemoveListener(CmdRequestClearStage);
        }

        /// <summary>
        /// requiresAuthority = false lets any client invoke this, not only the owner of this
        /// network object; the cue arrives as a JSON string and is parsed on the server.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRequestSpawnCharacter(string data)
        {
            if (JsonHelper.TryDeserializeObject<SpawnCharacterCue>(data, out var dataObj))
            {
                // A cue without ids spawns nothing, because count alone cannot pick characters.
                if (dataObj.ids == null || dataObj.ids.Count == 0)
                {
                    Debug.LogError($"[SpawnManagerRelay] Spawn Character cue has no Ids.");
                    return;
                }

                // A positive count spawns that many characters, cycling through the ids; otherwise
                // each id spawns once. With ids [a, b] and count 5 the loop takes indexes
                // 0,1,0,1,0 of the shuffled list; with count 0 it spawns a then b.
                int count = dataObj.count > 0 ? dataObj.count : dataObj.ids.Count;

                Vector3 position = dataObj.position;
                if (!string.IsNullOrEmpty(dataObj.positionLabel))
                {
                    position = TryResolvePositionLabel(dataObj.positionLabel, position);
                }

                // The ids are copied so the shuffle leaves the cue's own list untouched; shuffling
                // only when count is set gives an explicit-count cue a random mix, while count 0
                // keeps cue order.
                List<string> cachedIds = new List<string>(dataObj.ids);
                if (dataObj.count > 0)
                {
                    cachedIds.Shuffle();
                }

                for (int i = 0; i < count; i++)
                {
                    string id = cachedIds[i % cachedIds.Count];
                    // Each character draws its own random point, so several spawns from one cue
                    // spread out around the resolved position.
                    Vector3 spawnPosition = GetPointWithinShape(dataObj.shape, position, dataObj.outerRadius, dataObj.innerRadius, dataObj.height);
                    Vector3 rotation = dataObj.rotation;
                    // Facing is resolved per spawn point, so "random" differs per character and a
                    // label target is aimed at from each point.
                    if (!string.IsNullOrEmpty(dataObj.rotateToFace))
                    {
                        rotation = TryResolveRotateToFace(dataObj.rotateToFace, spawnPosition, dataObj.rotation);
                    }
                    
                    // Only the style "warp", in any letter case, sets WarpIn; every other style
                    // leaves it false.
                    bool warpIn = dataObj.style.Equals("warp", StringComparison.InvariantCultureIgnoreCase);

                    var spawnCharacterInfo = new SpawnCharacterInfo()
                    {
                        Id = id,
                        Position = spawnPosition,
                        Rotation = rotation,
                        WarpIn = warpIn,
                        Overrides = dataObj.overrides,
                    };
                    
                    // One request signal is dispatched per character; the actual creation is left
                    // to listeners of this signal.
                    Signals.Get<SpawnCharacterRequestedSignal>().Dispatch(spawnCharacterInfo);
                }
            }
            else
            {
                Debug.LogError($"[SpawnManagerRelay] Failed to parse Spawn Character cue: {data}");
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdRequestDespawnCharacter(string data)
        {
            if (JsonHelper.TryDeserializeObject<DespawnCharacterCue>(data, out var dataObj))
            {
                // A despawn cue with an empty or missing id is dropped without a log, unlike a
                // parse failure.
                if (!String.IsNullOrEmpty(dataObj.id))
                {
                    Signals.Get<DespawnCharacterRequestedSignal>().Dispatch(dataObj.id);
                }
            }
            else
            {
                Debug.LogError($"[SpawnManagerRelay] Failed to parse Despawn Character cue: {data}");
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdRequestClearStage()
        {
            // Carries no payload; clearing is left entirely to listeners of
            // RequestClearStageSignal.
            Signals.Get<RequestClearStageSignal>().Dispatch();
        }
        
        /// <summary>
        /// Attempts to resolve a spawn position from a labelled SpawnedObject (e.g. "playership").
        /// Falls back to defaultSpawnPosition if no match is found.
        /// </summary>
        private static Vector3 TryResolvePositionLabel(string positionLabel, Vector3 defaultSpawnPosition)
        {
            // Finds the first registered SpawnedObject carrying the label, compared
            // case-insensitively.
            var target = SpawnedObject.GetSpawnedObjectWithLabel(positionLabel);
            if (target == null)
                return defaultSpawnPosition;

            // Returns the target's world position with y and z exchanged, so a target at world (1,
            // 2, 3) yields (1, 3, 2).
            return new Vector3(target.transform.position.x, target.transform.position.z, target.transform.position.y);
        }

        /// <summary>
        /// Resolves the euler rotation an entity should adopt to face a given label or special target.
        /// Supports: label match (e.g. "PlayerShip"), "origin" (galactic centre), "random" (random orientation).
        /// Falls back to defaultRotation if resolution fails.
        /// </summary>
        internal static Vector3 TryResolveRotateToFace(string rotateTo, Vector3 fromPosition, Vector3 defaultRotation)
        {
            // Matching on the lowercased value lets "Origin" or "RANDOM" hit these cases.
            switch (rotateTo.ToLowerInvariant())
            {
                case "origin":
                // An empty value is handled the same way as "origin".
                case "":
                    // Exchanges y and z of the spawn point, then looks along the vector from that
                    // point to world zero.
                    var origin = new Vector3(fromPosition.x, fromPosition.z, fromPosition.y);
                    return Quaternion.LookRotation(Vector3.zero - origin).eulerAngles;

                case "random":
                    // Pitch is limited to ±80°, yaw is free over 0–360° and roll is limited to
                    // ±30°, so random facings are never fully vertical.
                    return Quaternion.Euler(
                        Random.Range(-80f, 80f),
                        Random.Range(0f, 360f),
                        Random.Range(-30f, 30f)
                    ).eulerAngles;
            }

            // Once past the special cases, any non-empty value reaches this branch and is treated
            // as a label; the lookup ignores case, so the casing of rotateTo does not matter.
            if (rotateTo == "PlayerShip".ToLowerInvariant() || !String.IsNullOrEmpty(rotateTo))
            {
                var label = SpawnedObject.GetSpawnedObjectWithLabel(rotateTo);
                // An unknown label keeps the cue's own rotation.
                if (label == null)
                    return defaultRotation;

                var from = new Vector3(fromPosition.x, fromPosition.z, fromPosition.y);
                // Aims from the y/z-exchanged spawn point to the target's unchanged world
                // position.
                return Quaternion.LookRotation((label.transform.position - from).normalized).eulerAngles;
            }

            return defaultRotation;
        }

        private static Vector3 GetPointWithinShape(string shape, Vector3 center, float outerRadius, float innerRadius, float height)
        {
            // Shape names ignore case; an unknown name places the character at the center, the
            // same as "point".
            return shape.ToLowerInvariant() switch
            {
                "point" => center,
                "sphere" => GetPointWithinSphere(center, outerRadius, innerRadius),
                "disc" => GetPointWithinDisc(center, outerRadius, innerRadius, height),
                "cluster" => GetPointWithinCluster(center, outerRadius),
                _ => center
            };
        }
        
        private static Vector3 GetPointWithinSphere(Vector3 center, float outerRadius, float innerRadius)
        {
            // A negative outer radius counts as zero, and the inner radius is kept within [0,
            // outer].
            outerRadius = Mathf.Max(outerRadius, 0f);
            innerRadius = Mathf.Clamp(innerRadius, 0f, outerRadius);

            // Equal radii mean a thin shell: with outer 5 and inner 5 the point lies exactly 5
            // from the center.
            if (Mathf.Approximately(outerRadius, innerRadius))
                return center + Random.onUnitSphere * outerRadius;

            // Ensure the point is not inside the inner radius by rejection sampling.
            int guard = 0;
            Vector3 randomPoint;
            do
            {
                randomPoint = Random.insideUnitSphere * outerRadius;
                guard++;
            }
            while (randomPoint.magnitude < innerRadius && guard < 100);

            return center + randomPoint;
        }

        
        /// <summary>
        /// The point is picked in a flat ring in x/y, bounded by innerRadius and outerRadius, with
        /// a z offset spread over height around the center.
        /// </summary>
        private static Vector3 GetPointWithinDisc(Vector3 center, float outerRadius, float innerRadius, float height)
        {
            outerRadius = Mathf.Max(outerRadius, 0f);
            innerRadius = Mathf.Clamp(innerRadius, 0f, outerRadius);
            height = Mathf.Max(height, 0f);

            if (Mathf.Approximately(outerRadius, innerRadius))
                return GetPointOnDiscEdge(center, outerRadius, height);

            // Ensure the point is not inside the inner radius by rejection sampling.
            int guard = 0;
            Vector3 offset;
            do
            {
                Vector2 flatPoint = Random.insideUnitCircle * outerRadius;
                // Height spreads along z, half above and half below the center.
                offset = new Vector3(flatPoint.x, flatPoint.y, Random.Range(-height * 0.5f, height * 0.5f));
                guard++;
            }
            while (new Vector2(offset.x, offset.y).sqrMagnitude < innerRadius * innerRadius && guard < 100);

            // When the loop has used all 100 draws, the result comes from the ring edge instead of
            // the last sample.
            if (guard < 100)
                return center + offset;

            return GetPointOnDiscEdge(center, outerRadius, height);
        }

        private static Vector3 GetPointOnDiscEdge(Vector3 center, float outerRadius, float height)
        {
            // Places the point at outerRadius in x/y, with z drawn over height in the same way as
            // the disc.
            Vector2 edgePoint = Random.onUnitCircle * outerRadius;

            float x = edgePoint.x;
            float y = edgePoint.y;
            float z = Random.Range(-height * 0.5f, height * 0.5f);

            return center + new Vector3(x, y, z);
        }

        private static Vector3 GetPointWithinCluster(Vector3 center, float outerRadius)
        {
            outerRadius = Mathf.Max(outerRadius, 0f);

            // sin(u·π) for u in [0,1] lies in [0,1] and peaks at u = 0.5.
            float offsetMultiplier = Mathf.Sin(Random.Range(0f, 1f) * Mathf.PI);
            float scaleFactor = outerRadius * 0.5f * offsetMultiplier;

            // The sampling radius ranges from outer down to half of outer: outer 10 with u = 0.5
            // gives scale 5 and a ball of radius 5, while u near 0 or 1 gives a radius near 10.
            return center + Random.insideUnitSphere * (outerRadius - scaleFactor);
        }

    }
}
