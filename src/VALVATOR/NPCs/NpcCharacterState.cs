/*
 * Sets up an NPC on the server from a character config. After the base class applies the shared
 * details, the health, motion, combat and affiliation sections go to the spawned object's matching
 * state components.
 */
using VALVATOR.Scripting;
using Mirror;
using UnityEngine;
using PrimeTween;
using System;
using VALVATOR.Networking;
using Random = UnityEngine.Random;
using ZLinq;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Config;

namespace VALVATOR.NPCs
{
    public class NpcCharacterState : CharacterStateBase
    {
        [Server]
        public override void SetCharacterDetails(CharacterConfig characterConfig, Vector3 warpInPosition, bool warpIn = false)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcCharacterState::SetCharacterDetails(VALVATOR.Config.CharacterConfig,UnityEngine.Vector3,System.Boolean)' called when server was not active");
                return;
            }

            base.SetCharacterDetails(characterConfig, warpInPosition, warpIn);
            // Each component is optional, and an absent one is skipped. Motion also gets the
            // warp-in flag and position passed to the base.
            spawnedObject.NpcHealthState?.Initialize(characterConfig);
            spawnedObject.NpcMotionState?.Initialize(characterConfig.motion, characterConfig.behavior, warpIn, warpInPosition);
            spawnedObject.NpcCombatState?.Initialize(characterConfig.combat);

            // Affiliation gets the labels, enemies, name and id from the config.
            spawnedObject.NpcAffiliationState?.Initialize(characterConfig.labels, characterConfig.enemies, characterConfig.name, characterConfig.id);
        }
    }
}
