using System;
using deVoid.Utils;
using UnityEngine;
using VALVATOR.CoreTypes.Messaging;

namespace VALVATOR.CoreTypes
{
	/// <summary>
	/// Tells a UI (or station object) which ship it belongs to. AutoAssignToShip sets it;
	/// listeners hear of it through OnIdSet and ShipAssignedSignal.
	/// </summary>
	public partial class AssignedShip : MonoBehaviour
	{
		/// <summary>
		/// Named null, for readability where "no ship" is meant.
		/// </summary>
		public static readonly AssignedShip None = null;

		/// <summary>
		/// -1 until SetId runs.
		/// </summary>
		[SerializeField] private int id = -1;
		private string _shipName;
		private Sprite _sprite;

		public int Id => id;
		public string Name => _shipName;
		public Sprite Sprite => _sprite;

		public event Action<int> OnIdSet;

		/// <summary>
		/// Fields are set before any notice goes out, so handlers read the new Name and Sprite.
		/// </summary>
		public void SetId(int newId, string shipName, Sprite sprite)
		{
			id = newId;
			_shipName = shipName;
			_sprite = sprite;

			OnIdSet?.Invoke(newId);
			// Dispatched after the local event; handlers of both receive only the id.
			Signals.Get<ShipAssignedSignal>().Dispatch(newId);
			// The ship's states repeat their current values (RefreshHooks) for the object that just joined the ship.
			Signals.Get<RefreshHookSignal>().Dispatch(newId);
		}
	}
}
