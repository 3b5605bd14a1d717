using VALVATOR.Scripting;
using VALVATOR.LayerSelection;
using VALVATOR.Payloads.Messaging;
using VALVATOR.Payloads;
using Landscape2;
using Mirror;
using UnityEngine;
using VALVATOR.Auth.DataStores;
using PrimeTween;
using VALVATOR.Scripting.ScriptAssets;
using System;
using VALVATOR.Utils;
using VALVATOR.Cues;
using VALVATOR.HUDs.Components;
using VALVATOR.VisualEffects.Feedback;
using VALVATOR.Networking;
using VALVATOR.Sounds.SFX.Positional;
using Random = UnityEngine.Random;
using ZLinq;
using static Utilities.CachedCoroutines.WaitForSecondsRealtimeCoroutine;
using VALVATOR.VisualEffects.ParticleFX;
using VALVATOR.Sprites;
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
            spawnedObject.NpcHealthState?.Initialize(characterConfig);
            spawnedObject.NpcMotionState?.Initialize(characterConfig.motion, characterConfig.behavior, warpIn, warpInPosition);
            spawnedObject.NpcCombatState?.Initialize(characterConfig.combat);

            spawnedObject.NpcAffiliationState?.Initialize(characterConfig.labels, characterConfig.enemies, characterConfig.name, characterConfig.id);
        }
    }
}
