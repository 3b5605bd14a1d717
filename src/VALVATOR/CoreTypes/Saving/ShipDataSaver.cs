/*
 * Builds and restores a ship's save data by broadcasting one signal per section. A save request
 * creates a fresh ShipSaveData, dispatches request signals whose reply lambdas store values into
 * it, and then hands it to the caller's callback. A load request dispatches each saved value with
 * the load options to the listeners that restore it. Requests reach this component only between
 * Awake and OnDestroy.
 */
using UnityEngine;
using EditorAttributes;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;

namespace VALVATOR.CoreTypes.Saving {
    public class ShipDataSaver : MonoBehaviour {
        /// <summary>
        /// Keeps the last object built by a save request, shown read-only in the inspector. Loading
        /// leaves it untouched.
        /// </summary>
        [SerializeField, ReadOnly] private ShipSaveData shipData;

        /// <summary>
        /// Listeners are removed again in OnDestroy; otherwise the shared signals would keep
        /// calling into a destroyed component.
        /// </summary>
        private void Awake() {
            Signals.Get<RequestSaveShipDataSignal>().AddListener(OnSaveShipDataRequested);
            Signals.Get<RequestLoadShipDataSignal>().AddListener(OnLoadShipDataRequested);
        }

        private void OnDestroy() {
            Signals.Get<RequestSaveShipDataSignal>().RemoveListener(OnSaveShipDataRequested);
            Signals.Get<RequestLoadShipDataSignal>().RemoveListener(OnLoadShipDataRequested);
        }

        private void OnSaveShipDataRequested(System.Action<ShipSaveData> callback) {
            // A new object per request, so an object handed to an earlier callback is not
            // overwritten by this request's replies. Sections with no replying listener keep the
            // defaults from ShipSaveData.
            shipData = new ShipSaveData();

            // Each lambda writes into the shipData field as it stands when the lambda runs.
            // Replies given during Dispatch fill this request's object, while a reply held back
            // past a later save request lands in that newer object.
            Signals.Get<RequestSaveShipGuidSignal>().Dispatch(value => shipData.guid = value);
            Signals.Get<RequestSaveMaxSensorRangeSignal>().Dispatch(value => shipData.maxSensorRange = value);
            Signals.Get<RequestSaveMaxCommRangeSignal>().Dispatch(value => shipData.maxCommRange = value);
            Signals.Get<RequestSaveMaxWeaponsRangeSignal>().Dispatch(value => shipData.maxWeaponsRange = value);
            Signals.Get<RequestSaveMaxTractorBeamRangeSignal>().Dispatch(value => shipData.maxTractorBeamRange = value);
            Signals.Get<RequestSaveStatusSignal>().Dispatch(value => shipData.status = value);
            Signals.Get<RequestSaveAlertLevelSignal>().Dispatch(value => shipData.alertLevel = value);

            // Section replies replace the whole default sub-object rather than filling it in.
            Signals.Get<RequestSaveRepairsDataSignal>().Dispatch((data) => {shipData.repairs = data;});
            Signals.Get<RequestSavePowerDataSignal>().Dispatch((data) => {shipData.power = data;});
            Signals.Get<RequestSaveMailDataSignal>().Dispatch((data) => {shipData.mail = data;});
            Signals.Get<RequestSaveDefenseDataSignal>().Dispatch((data) => {shipData.defense = data;});
            Signals.Get<RequestSaveInventoryDataSignal>().Dispatch((data) => {shipData.inventory = data;});
            Signals.Get<RequestSaveVideoDataSignal>().Dispatch((data) => {shipData.video = data;});
            Signals.Get<RequestSaveEnvironmentDataSignal>().Dispatch((data) => {shipData.environment = data;});
            Signals.Get<RequestSaveVisualEffectsDataSignal>().Dispatch((data) => {shipData.visualEffects = data;});
            Signals.Get<RequestSaveMusicDataSignal>().Dispatch((data) => {shipData.music = data;});
            Signals.Get<RequestSaveVolumeDataSignal>().Dispatch((data) => {shipData.volume = data;});
            Signals.Get<RequestSaveTimersDataSignal>().Dispatch((data) => {shipData.timers = data;});
            Signals.Get<RequestSaveHelmDataSignal>().Dispatch((data) => {shipData.helm = data;});
            Signals.Get<RequestSaveHyperdriveDataSignal>().Dispatch((data) => {shipData.hyperdrive = data;});
            Signals.Get<RequestSaveMissionDataSignal>().Dispatch((data) => {shipData.mission = data;});

            // The callback may be null; the built data then stays only in the shipData field.
            callback?.Invoke(shipData);
        }

        /// <summary>
        /// Static, and it reads only its arguments. Data must not be null, because its guid is read
        /// first.
        /// </summary>
        private static void OnLoadShipDataRequested(ShipSaveData data, LoadSnapshotOptions options) {
            // The guid goes out without the load options, unlike every other section.
            Signals.Get<RequestLoadShipGuidSignal>().Dispatch(data.guid);
            // Listeners run in dispatch order, so a restorer that relies on another section's
            // state sees it only if that section is dispatched earlier here.
            Signals.Get<RequestLoadMaxSensorRangeSignal>().Dispatch(data.maxSensorRange, options);
            Signals.Get<RequestLoadMaxCommRangeSignal>().Dispatch(data.maxCommRange, options);
            Signals.Get<RequestLoadMaxWeaponsRangeSignal>().Dispatch(data.maxWeaponsRange, options);
            Signals.Get<RequestLoadMaxTractorBeamRangeSignal>().Dispatch(data.maxTractorBeamRange, options);
            Signals.Get<RequestLoadStatusSignal>().Dispatch(data.status, options);
            Signals.Get<RequestLoadAlertLevelSignal>().Dispatch(data.alertLevel, options);

            Signals.Get<RequestLoadRepairsDataSignal>().Dispatch(data.repairs, options);
            Signals.Get<RequestLoadPowerDataSignal>().Dispatch(data.power, options);
            Signals.Get<RequestLoadMailDataSignal>().Dispatch(data.mail, options);
            Signals.Get<RequestLoadDefenseDataSignal>().Dispatch(data.defense, options);
            Signals.Get<RequestLoadInventoryDataSignal>().Dispatch(data.inventory, options);
            Signals.Get<RequestLoadVideoDataSignal>().Dispatch(data.video, options);
            Signals.Get<RequestLoadEnvironmentDataSignal>().Dispatch(data.environment, options);
            Signals.Get<RequestLoadVisualEffectsDataSignal>().Dispatch(data.visualEffects, options);
            Signals.Get<RequestLoadMusicDataSignal>().Dispatch(data.music, options);
            Signals.Get<RequestLoadVolumeDataSignal>().Dispatch(data.volume, options);
            Signals.Get<RequestLoadTimersDataSignal>().Dispatch(data.timers, options);
            Signals.Get<RequestLoadHelmDataSignal>().Dispatch(data.helm, options);
            Signals.Get<RequestLoadHyperdriveDataSignal>().Dispatch(data.hyperdrive, options);
            Signals.Get<RequestLoadMissionDataSignal>().Dispatch(data.mission, options);
        }
    }
}
