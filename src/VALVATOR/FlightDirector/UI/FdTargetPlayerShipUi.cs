/*
 * Shows container only when the sensors' selection holds exactly one object and the selected
 * object is the assigned ship; a null selection list, a null object or several selected objects
 * hide it.
 */
using VALVATOR.CoreTypes;
using VALVATOR.NPCs.Spawning;
using UnityEngine;

namespace VALVATOR.FlightDirector.UI
{
	public class FdTargetPlayerShipUi : MonoBehaviour
	{
		[SerializeField] private FdSensors fdSensors;
		[SerializeField] private GameObject container;


		private void Awake()
		{
			fdSensors.OnCharacterSelectedEvent += OnCharacterSelected;
		}


		private void OnDestroy()
		{
			fdSensors.OnCharacterSelectedEvent -= OnCharacterSelected;
		}


		private void OnCharacterSelected(SpawnedObject selectedObject)
		{
			var characters = fdSensors.SelectedObjects;
			var show = characters is {Count: 1} && selectedObject != null && selectedObject.Id == fdSensors.AssignedShip.Id;
			container.SetActive(show);
		}
	}

}
