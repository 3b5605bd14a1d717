/*
 * Signal type whose dispatches carry mission save data together with snapshot-loading options.
 */
using VALVATOR.CoreTypes.Saving;
using deVoid.Utils;

namespace VALVATOR.CoreTypes.Messaging {
	public class RequestLoadMissionDataSignal : ASignal<MissionSaveData, LoadSnapshotOptions> {}
}
