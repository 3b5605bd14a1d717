using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using deVoid.Utils;
using System;
using UnityEngine.SceneManagement;

namespace VALVATOR.Networking
{
	public class CrewStationReconnector : ReconnectorBase
	{
		/// <summary>
		/// This name must match the scene literal loaded in OnConnectedAsync.
		/// </summary>
		protected override string SceneName => "CrewStationBase";
		protected override string ReconnectionSceneName => "CrewStationReconnection";

		protected override async UniTaskVoid OnConnectedAsync()
		{
			var loadStationRequest = SceneManager.LoadSceneAsync("CrewStationBase", LoadSceneMode.Additive);
			if (loadStationRequest != null)
			{
				// Activation is held until WaitForSceneLoadReady returns. While it is held, isDone
				// stays false, so activation must come before the isDone wait.
				loadStationRequest.allowSceneActivation = false;

				// Wait for Scene to be ready to load
				await WaitForSceneLoadReady(loadStationRequest);

				// Activate the new scene		
				loadStationRequest.allowSceneActivation = true;

				// Wait for the scene to finish loading
				await UniTask.WaitUntil(() => loadStationRequest.isDone);

				// Wait for scene objects to be ready
				await WaitForSceneToBeReady(SceneName);

				// Without an assigned station, or with ship id -1, the station is never marked
				// connected and the reconnection scene stays loaded.
				var stationName = SessionPrefs.GetString("Assigned Crew Station", string.Empty);
				if (string.IsNullOrEmpty(stationName))
				{
					return;
				}

				var shipId = SessionPrefs.GetInt("Assigned Ship ID", -1);
				if (shipId == -1)
				{
					return;
				}

				await UniTask.Delay(TimeSpan.FromSeconds(0.5f));
				// The station is marked connected before CrewStationInitSignal is dispatched.
				Cue.CreateAndExecute("CrewStations.SetConnected", new { station = stationName, value = true }, shipId);
				Signals.Get<CrewStationInitSignal>().Dispatch(stationName);

				// If we get to this point, it means the player has successfully reconnected to their crew station
				// and the original crew station has been loaded.  We can now unload the "reconnection" scene.
				SceneManager.UnloadSceneAsync("CrewStationReconnection");
			}
		}
	}
}
