/*
 * Spawns and removes a field of InfiniteAsteroid objects around the viewscreen camera whenever an
 * InfiniteAsteroidFieldChangedSignal addressed to the assigned ship switches the field on or off.
 * Asteroids taken out of the field go into a pool and are handed back out before any new prefab
 * instance is created, so toggling the field repeatedly reuses the same objects. Each spawned
 * asteroid gets the shared range and camera plus its own random size and model id, and from then
 * on keeps itself near the camera.
 */
using System.Collections.Generic;
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using ExtensionMethods;
using UnityEngine;

namespace VALVATOR.Visuals.Effects
{
    public class InfiniteAsteroidFieldController : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private Camera viewscreenCamera;
        [SerializeField] private GameObject asteroidPrefab;

        [SerializeField] private int asteroidCount = 500;
        [SerializeField] private float minSize = 20f;
        [SerializeField] private float maxSize = 40f;
        [SerializeField] private float minRange = 200f;
        [SerializeField] private float maxRange = 2000f;

        [SerializeField] private List<string> modelIds = new();
        private readonly List<InfiniteAsteroid> _pooledAsteroids = new();

        private readonly List<InfiniteAsteroid> _spawnedAsteroids = new();
        private bool _active;

        private void Awake()
        {
            Signals.Get<InfiniteAsteroidFieldChangedSignal>().AddListener(OnInfiniteAsteroidFieldChanged);
        }

        private void OnDestroy()
        {
            Signals.Get<InfiniteAsteroidFieldChangedSignal>().RemoveListener(OnInfiniteAsteroidFieldChanged);
        }

        private void OnInfiniteAsteroidFieldChanged(int targetObjectId, bool value)
        {
            if (assignedShip.Id != targetObjectId) return;
            // Repeated signals with the same state are ignored, so a second on signal cannot spawn
            // a second batch on top of the first.
            if (value == _active) return;
            _active = value;
            if (_active)
                SpawnAsteroids();
            else
                DespawnAsteroids();
        }

        private void SpawnAsteroids()
        {
            for (var i = 0; i < asteroidCount; i++)
            {
                var size = Random.Range(minSize, maxSize);
                var modelId = modelIds.GetRandomItem();
                var asteroid = GetAsteroid();
                asteroid.OnSpawned(minRange, maxRange, size, modelId, viewscreenCamera);
                _spawnedAsteroids.Add(asteroid);
            }
        }

        private void DespawnAsteroids()
        {
            // Walks backwards so RemoveAt never shifts an entry that has not been visited yet.
            for (var i = _spawnedAsteroids.Count - 1; i >= 0; i--)
            {
                var asteroid = _spawnedAsteroids[i];
                asteroid.OnDespawned();
                _pooledAsteroids.Add(asteroid);
                _spawnedAsteroids.RemoveAt(i);
            }
        }

        private InfiniteAsteroid GetAsteroid()
        {
            if (_pooledAsteroids.Count > 0)
            {
                var asteroid = _pooledAsteroids[0];
                _pooledAsteroids.RemoveAt(0);
                return asteroid;
            }

            // Pool empty: a new instance is created and parented under this controller.
            return Instantiate(asteroidPrefab, transform).GetComponent<InfiniteAsteroid>();
        }
    }
}
