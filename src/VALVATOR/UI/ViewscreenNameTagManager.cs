/*
 * Keeps one NameTagUi per character id that should show a name tag, drawing tags from a pool and
 * instantiating one from the prefab when the pool is empty. Tags are assigned on spawn when the
 * character's appearance state asks for one, or when its show flag turns on. They go back to the
 * pool on despawn or when the flag turns off. Colour changes reach only ids that hold a tag, and
 * ContainsKey checks keep an id from getting two tags.
 */
using System.Collections.Generic;
using AYellowpaper.SerializedCollections;
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs.Spawning;
using UnityEngine;
using VALVATOR.CoreTypes;

namespace VALVATOR.UI
{
    public class ViewscreenNameTagManager : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private Camera viewscreenCamera;
        [SerializeField] private RectTransform canvasRectTransform;
        [SerializeField] private GameObject nameTagPrefab;

        [Space(10)] 
        [SerializeField] protected SerializedDictionary<int, NameTagUi> activeNameTags = new();
        [SerializeField] private Transform nameTagContainer;
        [SerializeField] private List<NameTagUi> nameTagPool;

        public AssignedShip AssignedShip => assignedShip;

        void Awake()
        {
            Signals.Get<CharacterSpawnedSignal>().AddListener(OnCharacterSpawned);
            Signals.Get<CharacterDespawnedSignal>().AddListener(OnCharacterDespawned);
            Signals.Get<CharacterShowNameTagChangedSignal>().AddListener(OnCharacterShowNameTagChanged);
            Signals.Get<CharacterSensorSpriteColorChangedSignal>().AddListener(OnCharacterColorChanged);

            // Hides every tag that starts in the pool so none is visible before it is assigned.
            foreach (var nameTag in nameTagPool)
            {
                nameTag.Hide(true);
            }
        }

        void OnDestroy()
        {
            Signals.Get<CharacterSpawnedSignal>().RemoveListener(OnCharacterSpawned);
            Signals.Get<CharacterDespawnedSignal>().RemoveListener(OnCharacterDespawned);
            Signals.Get<CharacterShowNameTagChangedSignal>().RemoveListener(OnCharacterShowNameTagChanged);
            Signals.Get<CharacterSensorSpriteColorChangedSignal>().RemoveListener(OnCharacterColorChanged);
        }

        void OnCharacterShowNameTagChanged(int id, bool value)
        {
            if(value)
            {
                if (activeNameTags.ContainsKey(id))
                    return;

                // The looked-up object is passed to Show without a null check.
                var spawnedObject = SpawnedObject.GetSpawnedObjectById(id);
                AssignNameTag(id, spawnedObject);
            }
            else
                HideNameTag(id);
        }

        void OnCharacterSpawned(int id, GameObject spawnedGameObject)
        {
            var spawnedObject = spawnedGameObject.GetComponent<SpawnedObject>();
            if (spawnedObject == null)
            {
                Debug.LogError($"[{nameof(ViewscreenNameTagManager)}] Spawned object {spawnedGameObject.name} has no {nameof(SpawnedObject)} component");
                return;
            }
            
            if(activeNameTags.ContainsKey(id))
                return;

            if(!spawnedObject.NpcAppearanceState.ShowNameTag)
                return;
            
            AssignNameTag(id, spawnedObject);
        }

        void AssignNameTag(int id, SpawnedObject spawnedObject)
        {
            var nameTag = GetNextAvailableNameTag();
            
            // Dictionary.Add throws on a duplicate id, which is why both callers check ContainsKey
            // first.
            activeNameTags.Add(id, nameTag);
            
            nameTag.Show(spawnedObject, this, viewscreenCamera, canvasRectTransform);
        }

        void OnCharacterDespawned(int id)
        {
            PoolNameTag(id);
        }

        void OnCharacterColorChanged(int id, string hexColor)
        {
            if(!activeNameTags.ContainsKey(id))
                return;
            
            activeNameTags[id].SetColor(hexColor);
        }

        NameTagUi GetNextAvailableNameTag()
        {
            NameTagUi nameTag;
            
            if(nameTagPool.Count == 0)
            {
                // The new instance is parented under nameTagContainer and joins the pool when
                // released, so the pool grows to the largest number of tags shown at once.
                nameTag = Instantiate(nameTagPrefab, nameTagContainer).GetComponent<NameTagUi>();
            }
            else
            {
                // Taking from the front while PoolNameTag appends to the back reuses tags in the
                // order they were released.
                nameTag = nameTagPool[0];
                nameTagPool.RemoveAt(0);
            }

            return nameTag;
        }

        /// <summary>
        /// Internal entry point with the same effect as a despawn, so a tag can be released without
        /// its character despawning.
        /// </summary>
        internal void HideNameTag(int id)
        {
            PoolNameTag(id);
        }
        
        void PoolNameTag(int id)
        {
            // Ids without a tag are ignored, so despawning a character that never showed one is
            // harmless.
            if (!activeNameTags.ContainsKey(id))
                return;
            
            var nameTag = activeNameTags[id];
            activeNameTags.Remove(id);
            nameTagPool.Add(nameTag);
            
            nameTag.Hide(false);
        }
    }
}
