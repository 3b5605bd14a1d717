/*
 * Holds a beam's networked state. The server sets the shooter size and the two beam end points as
 * SyncVars. Clients read the points and are told about size and colour changes through events. The
 * colours come from the appearance component on the model that the base class delivers.
 */
using VALVATOR.AddressableScripts;
using Mirror;
using UnityEngine;

namespace VALVATOR.NPCs.Combat
{
    public partial class BeamWeaponState : WeaponStateBase
    {
        /// <summary>
        /// The hook turns each synced size change into OnCharacterSizeChanged. The end points have
        /// no hook and are polled through FrontPoint and BackPoint.
        /// </summary>
        [SyncVar(hook = nameof(CharacterSizeChangedHook))][SerializeField][ReadOnly] private float characterSize;
        [SyncVar][SerializeField][ReadOnly] private Vector3 frontPoint;
        [SyncVar][SerializeField][ReadOnly] private Vector3 backPoint;

        public event System.Action<Color, Color> OnColorsChanged;
        public event System.Action<float> OnCharacterSizeChanged;

        public Vector3 FrontPoint => frontPoint;
        public Vector3 BackPoint => backPoint;

        [Server]
        public void Launch(string model, string impactModel, float newCharacterSize)
        {
            // Outside an active server this logs a warning and returns before any state changes;
            // the other server-only setters here use the same guard.
            if (!NetworkServer.active) { Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.Combat.BeamWeaponState::Launch(System.String,System.String,System.Single)' called when server was not active"); return; }
            // Passes the models to the base overload first, then sets the size, which the SyncVar
            // carries on to clients.
            Launch(model, impactModel);
            SetCharacterSize(newCharacterSize);
        }

        [Server]
        private void SetCharacterSize(float value)
        {
            if (!NetworkServer.active) { Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.Combat.BeamWeaponState::SetCharacterSize(System.Single)' called when server was not active"); return; }
            characterSize = value;
        }

        private void CharacterSizeChangedHook(float oldValue, float newValue)
        {
            OnCharacterSizeChanged?.Invoke(newValue);
        }

        [Server]
        public void SetFrontPoint(Vector3 value)
        {
            if (!NetworkServer.active) { Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.Combat.BeamWeaponState::SetFrontPoint(UnityEngine.Vector3)' called when server was not active"); return; }
            frontPoint = value;
        }

        [Server]
        public void SetBackPoint(Vector3 value)
        {
            if (!NetworkServer.active) { Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.Combat.BeamWeaponState::SetBackPoint(UnityEngine.Vector3)' called when server was not active"); return; }
            backPoint = value;
        }

        protected override void OnModelReceived(GameObject model)
        {
            // A model without a BeamWeaponAppearanceController raises no colour event, so the
            // renderers keep their current colours.
            var appearance = model.GetComponent<BeamWeaponAppearanceController>();
            if (appearance == null)
            {
                return;
            }

            var innerColor = appearance.innerColor;
            var outerColor = appearance.outerColor;

            OnColorsChanged?.Invoke(innerColor, outerColor);
        }
    }
}
