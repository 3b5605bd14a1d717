/*
 * Keeps a static list of servers found by NetworkDiscovery, keyed by server id and cleared
 * whenever discovery restarts, at start or after a disconnect. A new id announces the pruned list
 * through the OnServerListUpdated event and ServerListUpdatedSignal; a repeated id only refreshes
 * its time stamp.
 */
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Mirror.Discovery;
using System;
using System.Collections.Generic;
using UnityEngine;
using ZLinq;

namespace VALVATOR.Networking
{
	public class NetworkDiscoveryListener : MonoBehaviour
	{
		[SerializeField] private NetworkDiscovery networkDiscovery;

		private const float MaxAge = 10f;

		/// <summary>
		/// Static, so every listener instance and GetServerList share one table.
		/// </summary>
		private static readonly Dictionary<long, DiscoveryEntry> ServerResponses = new Dictionary<long, DiscoveryEntry>();

		public static event Action<List<ServerResponse>> OnServerListUpdated;

		[Serializable]
		public class DiscoveryEntry
		{
			public float lastSeen;
			public ServerResponse Response;
		}

		public class ServerListUpdatedSignal : ASignal<List<ServerResponse>> { }

		private void OnEnable()
		{
			Signals.Get<OnClientDisconnectedSignal>().AddListener(StartDiscovery);
		}

		private void OnDisable()
		{
			Signals.Get<OnClientDisconnectedSignal>().RemoveListener(StartDiscovery);
		}

		private void Start()
		{
			StartDiscovery();
		}

		private void StartDiscovery()
		{
			ServerResponses.Clear();
			networkDiscovery.StartDiscovery();
		}

		public void OnServerFound(ServerResponse serverResponse)
		{
			var serverId = serverResponse.serverId;

			if (ServerResponses.TryGetValue(serverId, out var stored))
			{
				stored.lastSeen = Time.time;
				return;
			}

			ServerResponses.Add(serverId, new DiscoveryEntry()
			{
				lastSeen = Time.time,
				Response = serverResponse
			});

			var serverList = GetServerList();

			OnServerListUpdated?.Invoke(serverList);
			Signals.Get<ServerListUpdatedSignal>().Dispatch(serverList);
		}

		public static List<ServerResponse> GetServerList()
		{
			var now = Time.time;

			// Entries unseen for at least MaxAge are dropped: last seen at 3 s and asked at 13 s
			// gives 10 >= 10, so it goes. Keys are copied to a list first because the dictionary
			// cannot change while it is enumerated.
			foreach(var id in ServerResponses.AsValueEnumerable()
				.Where(kvp => now - kvp.Value.lastSeen >= MaxAge)
				.Select(kvp => kvp.Key)
				.ToList())
			{
				ServerResponses.Remove(id);
			}

			return ServerResponses.Values
				.AsValueEnumerable()
				.Select(entry => entry.Response)
				.ToList();
		}
	}
}
