/*
 * Keeps one ship module's inventory in step across the network. The server owns three synced
 * dictionaries keyed by item id: quantity, capacity and serialized item JSON. Their add, change
 * and remove hooks merge those values into the local inventory map and announce each change
 * through a signal. Clients ask for changes by dispatching global signals whose handlers are
 * Mirror commands; each command checks the target object id, parses a JSON cue and calls a server
 * method that enforces capacity and stock rules. Once Initialize has set the config, a server loop
 * periodically builds a random under-stocked item from its blueprint when the station is
 * unattended, powered and healthy. Item icons travel separately: the server streams each sprite to
 * the requesting client, which stores it on the matching entry.
 */
using System;
using System.Collections.Generic;
using AYellowpaper.SerializedCollections;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Inventory;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.Inventory;
using VALVATOR.Networking;
using VALVATOR.Setup;
using VALVATOR.Ship.CrewStations;
using VALVATOR.Ship.Systems;
using ExtensionMethods;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;
using ZLinq;

namespace VALVATOR.Ship.Inventory
{
    /// <summary>
    /// Awake dereferences the sprite transferer and the sync dictionaries without null checks, so
    /// these serialized references must be assigned on the networked object.
    /// </summary>
    public class InventoryState : NetworkBehaviour
    {
        /// <summary>
        /// Its Id is compared with the target id carried by every global signal and command, so
        /// only the inventory on the addressed object reacts.
        /// </summary>
        [SerializeField] private IdentifiableObject spawnedObject;
        [SerializeField] private SystemHealthController systemHealthController;
        [SerializeField] private PowerController powerController;
        [SerializeField] private CrewStationState crewStationState;

        /// <summary>
        /// Server-authoritative quantity per item id. Its remove hook is the only removal hook, so
        /// removing a key here is what drops the slot from the local inventory map.
        /// </summary>
        [SerializeField] private SyncDictionaryInt quantityDictionary;
        /// <summary>
        /// Maximum quantity per item id. AddItems, SetItemQuantity and CreateItemFromBlueprint
        /// treat a missing key here as "no slot" and refuse to act.
        /// </summary>
        [SerializeField] private SyncDictionaryInt capacityDictionary;
        /// <summary>
        /// Item details serialized to JSON per id. The hook deserializes each value into the
        /// entry's item, and the icon request flow reads the icon path from here.
        /// </summary>
        [SerializeField] private SyncDictionaryString inventoryJsonDataDictionary;
        [SerializeField] private ChunkedSpriteTransferer spriteTransferer;

        [Space(10)]
        [SerializeField] private SerializedDictionary<string, InventorySlotAndItem> inventory = new SerializedDictionary<string, InventorySlotAndItem>();

        /// <summary>
        /// Set only by Initialize. The synthesis loop reads its interval, which is why the loop is
        /// started there and not in Awake.
        /// </summary>
        private InventoryConfig _settings;

        /// <summary>
        /// The same string names the crew station module checked for login and the system whose
        /// power and health gate synthesis.
        /// </summary>
        private const string ModuleId = "SynthesisLab";
        private const string SystemId = "SynthesisLab";
        /// <summary>
        /// Number of frames waited once, before the synthesis loop's first interval delay.
        /// </summary>
        private const int SlowUpdateFrameStagger = 23;

        /// <summary>
        /// Client-side map from icon request id to item id. The server's TargetRpc fills it, and it
        /// is emptied when the transfer finishes or the server reports no sprite.
        /// </summary>
        private readonly Dictionary<Guid, string> _pendingIconItemIds = new Dictionary<Guid, string>();

        #region Setup and Save/Load

        /// <summary>
        /// Subscribes before any sync data or signal can arrive. Every subscription here has a
        /// matching removal in OnDestroy.
        /// </summary>
        private void Awake()
        {
            spriteTransferer.OnTransferCompleted += OnSpriteTransferCompleted;

            //Sync Objects
            quantityDictionary.OnItemAddedAction += OnQuantityChanged;
            quantityDictionary.OnItemChangedAction += OnQuantityChanged;
            // Capacity and JSON have no removal hooks, so local slot removal is driven solely by
            // the quantity key disappearing.
            quantityDictionary.OnItemRemovedAction += OnInventorySlotRemoved;

            capacityDictionary.OnItemAddedAction += OnCapacityChanged;
            capacityDictionary.OnItemChangedAction += OnCapacityChanged;

            inventoryJsonDataDictionary.OnItemAddedAction += OnInventoryJsonDataChanged;
            inventoryJsonDataDictionary.OnItemChangedAction += OnInventoryJsonDataChanged;

            //Commands from clients to change the inventory state
            Signals.Get<AddInventorySlotCommandSignal>().AddListener(CmdAddInventorySlot);
            Signals.Get<RemoveInventorySlotCommandSignal>().AddListener(CmdRemoveInventorySlot);

            Signals.Get<AddInventoryItemCommandSignal>().AddListener(CmdAddInventoryItem);
            Signals.Get<RemoveInventoryItemCommandSignal>().AddListener(CmdRemoveInventoryItem);
            Signals.Get<SetInventoryItemQuantityCommandSignal>().AddListener(CmdSetInventoryItemQuantity);

            Signals.Get<CreateInventoryItemFromBlueprintCommandSignal>().AddListener(CmdCreateItemFromBlueprint);
            Signals.Get<DisassembleInventoryItemCommandSignal>().AddListener(CmdDisassembleItem);

            Signals.Get<RequestInventoryItemQuantitySignal>().AddListener(OnInventoryItemQuantityRequested);
            Signals.Get<RequestInventoryIconSpriteSignal>().AddListener(OnRequestInventoryIconSprite);

            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);

            Signals.Get<RequestSaveInventoryDataSignal>().AddListener(OnSaveInventoryDataRequested);
            Signals.Get<RequestLoadInventoryDataSignal>().AddListener(OnLoadInventoryDataRequested);
        }

        /// <summary>
        /// Undoes each subscription from Awake. The signal hub outlives this object, so a missed
        /// removal would keep calling into a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            spriteTransferer.OnTransferCompleted -= OnSpriteTransferCompleted;
            _pendingIconItemIds.Clear();

            //Sync Objects
            quantityDictionary.OnItemAddedAction -= OnQuantityChanged;
            quantityDictionary.OnItemChangedAction -= OnQuantityChanged;
            quantityDictionary.OnItemRemovedAction -= OnInventorySlotRemoved;

            capacityDictionary.OnItemAddedAction -= OnCapacityChanged;
            capacityDictionary.OnItemChangedAction -= OnCapacityChanged;

            inventoryJsonDataDictionary.OnItemAddedAction -= OnInventoryJsonDataChanged;
            inventoryJsonDataDictionary.OnItemChangedAction -= OnInventoryJsonDataChanged;

            //Commands
            Signals.Get<AddInventorySlotCommandSignal>().RemoveListener(CmdAddInventorySlot);
            Signals.Get<RemoveInventorySlotCommandSignal>().RemoveListener(CmdRemoveInventorySlot);

            Signals.Get<AddInventoryItemCommandSignal>().RemoveListener(CmdAddInventoryItem);
            Signals.Get<RemoveInventoryItemCommandSignal>().RemoveListener(CmdRemoveInventoryItem);
            Signals.Get<SetInventoryItemQuantityCommandSignal>().RemoveListener(CmdSetInventoryItemQuantity);

            Signals.Get<CreateInventoryItemFromBlueprintCommandSignal>().RemoveListener(CmdCreateItemFromBlueprint);
            Signals.Get<DisassembleInventoryItemCommandSignal>().RemoveListener(CmdDisassembleItem);

            Signals.Get<RequestInventoryItemQuantitySignal>().RemoveListener(OnInventoryItemQuantityRequested);
            Signals.Get<RequestInventoryIconSpriteSignal>().RemoveListener(OnRequestInventoryIconSprite);

            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);

            Signals.Get<RequestSaveInventoryDataSignal>().RemoveListener(OnSaveInventoryDataRequested);
            Signals.Get<RequestLoadInventoryDataSignal>().RemoveListener(OnLoadInventoryDataRequested);
        }

        /// <summary>
        /// When the signal targets this object, asks all three sync dictionaries to refresh their
        /// items so the hook-driven local state can be rebuilt on demand.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            if(spawnedObject.Id != targetObjectId)
                return;

            quantityDictionary.RefreshAllItems();
            capacityDictionary.RefreshAllItems();
            inventoryJsonDataDictionary.RefreshAllItems();
        }

        /// <summary>
        /// Server entry point. It wipes all three sync dictionaries, recreates the configured
        /// starting slots and starts the synthesis loop. Slot creation goes through the item
        /// catalog signal, so a starting slot whose id is unknown is logged and skipped.
        /// </summary>
        [Server]
        public void Initialize(InventoryConfig config)
        {
            _settings = config;

            quantityDictionary.Clear();
            capacityDictionary.Clear();
            inventoryJsonDataDictionary.Clear();
            
            foreach(var slot in _settings.startingSlots)
            {
                AddInventorySlot(slot);
            }
            
            // Fire-and-forget; the loop ends when this object's destroy token is cancelled.
            SlowUpdateAsync().Forget();
        }

        /// <summary>
        /// Runs until destroy cancels the token. After a one-time stagger of SlowUpdateFrameStagger
        /// frames, it waits the configured interval and then tries one synthesis, again and again.
        /// The interval is in seconds and is converted to milliseconds: an interval of 2.5 gives
        /// Delay(2500).
        /// </summary>
        [Server]
        private async UniTaskVoid SlowUpdateAsync()
        {
            var ct = this.GetCancellationTokenOnDestroy();
            
            await UniTask.DelayFrame(SlowUpdateFrameStagger, PlayerLoopTiming.Update, ct);

            while (!ct.IsCancellationRequested)
            {
                await UniTask.Delay(Mathf.RoundToInt(_settings.automaticSynthesisInterval * 1000), cancellationToken:ct);
                AutomaticSynthesis();
            }
        }

        /// <summary>
        /// Tries to build at most one item per call. It gives up while game time is paused, while
        /// the module is logged in at its crew station, or when the system's power or health
        /// percent is below its offline threshold. Each slot whose quantity is under its
        /// auto-create threshold is checked for a catalog entry, a blueprint and enough of each
        /// ingredient. One eligible id is then picked at random. Example: quantity 1 with threshold
        /// 3 qualifies; quantity 3 does not.
        /// </summary>
        [Server]
        private void AutomaticSynthesis()
        {
            if(!TimeState.TimeRunning)
                return;
            if(crewStationState.IsModuleLoggedIn(ModuleId))
                return;
            if(powerController.GetPowerPercentForSystem(SystemId) < PowerController.SystemOfflinePercentThreshold)
                return;
            if(systemHealthController.GetHealthPercentForSystem(SystemId) < SystemHealthController.SystemOfflinePercentThreshold)
                return;

            var eligibleItems = new List<string>();

            foreach (var key in inventory.Keys)
            {
                //Refresh blueprint details
                if (inventory[key].quantity < inventory[key].createAutomaticallyIfLessThan)
                {
                    // eligibleItems is read right after this loop, so only callbacks that run
                    // before Dispatch returns can add to it.
                    Signals.Get<RequestInventoryItemSignal>().Dispatch(key, itemDetails =>
                    {
                        if (itemDetails == null)
                        {
                            Debug.LogError($"[{nameof(InventoryState)}] {nameof(AutomaticSynthesis)}: Failed to find {key}");
                            return;
                        }
                        if (itemDetails.blueprint == null || itemDetails.blueprint.Count == 0)
                        {
                            Debug.LogWarning($"[{nameof(InventoryState)}] {nameof(AutomaticSynthesis)}: Failed to create {key}: It does not have a blueprint.");
                            return;
                        }
                        // Capacity is not checked here. CreateItemFromBlueprint repeats these
                        // checks and also refuses a full or missing slot.
                        if (!itemDetails.blueprint.AsValueEnumerable().All(blueprintItem => HaveEnoughItems(blueprintItem.id, blueprintItem.quantity)))
                        {
                            Debug.LogWarning($"[{nameof(InventoryState)}] {nameof(AutomaticSynthesis)}: Failed to create {key}: Not enough resources.");
                            return;
                        }
                        eligibleItems.Add(key);
                    });
                }
            }

            if (eligibleItems.Count == 0)
                return;

            // Only one pick per tick, so several under-stocked items are topped up one unit at a
            // time across ticks.
            var itemId = eligibleItems.GetRandomItem();
            
            CreateItemFromBlueprint(itemId);
        }

        /// <summary>
        /// Returns 0 both for a stored zero and for an id with no slot.
        /// </summary>
        [Server]
        public int GetQuantityForItemId(string itemId)
        {
            return quantityDictionary.TryGet(itemId, out var inventoryQuantity) ? inventoryQuantity : 0;
        }

        /// <summary>
        /// 0 here also means no slot. AddItems and SetItemQuantity treat a missing capacity key as
        /// an error rather than as zero.
        /// </summary>
        [Server]
        public int GetCapacityForItemId(string itemId)
        {
            return capacityDictionary.TryGet(itemId, out var inventoryCapacity) ? inventoryCapacity : 0;
        }

        #endregion

        #region Server Only Methods

        /// <summary>
        /// JSON payload of the add-slot command; capacity defaults to 1.
        /// </summary>
        [Serializable]
        public class InventorySlotCue
        {
            public string id;
            public int quantity;
            public int createAutomaticallyIfLessThan;
            public int capacity = 1;
        }

        /// <summary>
        /// Payload naming a single item id, used by slot removal, blueprint creation and
        /// disassembly.
        /// </summary>
        [Serializable]
        public class InventoryIdCue
        {
            public string id;
        }

        /// <summary>
        /// Payload with an id and a quantity, used by the add, remove and set-quantity commands.
        /// </summary>
        [Serializable]
        public class InventoryIdQuantityCue
        {
            public string id;
            public int quantity;
        }

        /// <summary>
        /// Creates or updates a slot only after the item catalog answers for its id; an unknown id
        /// changes nothing. A new slot's quantity is capped at its capacity, so quantity 5 with
        /// capacity 3 stores 3. An existing slot takes the given quantity as is. Capacity is
        /// written either way, and the item details are stored as JSON.
        /// </summary>
        [Server]
        private void AddInventorySlot(InventorySlot slot)
        {
            Signals.Get<RequestInventoryItemSignal>().Dispatch(slot.id, itemDetails =>
            {
                if (itemDetails == null)
                {
                    Debug.LogError($"[{nameof(InventoryState)}] Failed to find {slot.id}");
                    return;
                }

                if (quantityDictionary.ContainsKey(slot.id))
                    quantityDictionary.Set(slot.id, slot.quantity);
                else
                    quantityDictionary.Add(slot.id, Mathf.Min(slot.quantity, slot.capacity));

                if (capacityDictionary.ContainsKey(slot.id))
                    capacityDictionary.Set(slot.id, slot.capacity);
                else
                    capacityDictionary.Add(slot.id, slot.capacity);

                // The auto-create threshold has no sync dictionary, so it is kept only in the
                // local map, which is also what saving reads.
                if (inventory.TryGetValue(slot.id, out var items))
                {
                    items.createAutomaticallyIfLessThan = slot.createAutomaticallyIfLessThan;
                    inventory[slot.id] = items;
                }
                else
                {
                    inventory[slot.id] = new InventorySlotAndItem()
                    {
                        id = slot.id,
                        createAutomaticallyIfLessThan = slot.createAutomaticallyIfLessThan
                    };
                }

                if (JsonHelper.TrySerializeObject(itemDetails, out var jsonData))
                {
                    if (inventoryJsonDataDictionary.ContainsKey(slot.id))
                        inventoryJsonDataDictionary.Set(slot.id, jsonData);
                    else
                        inventoryJsonDataDictionary.Add(slot.id, jsonData);
                }
                else
                {
                    // Falls back to an empty JSON object so the slot still gets an item entry.
                    Debug.LogError($"[{nameof(InventoryState)}] Failed to serialize inventory item: {slot.id}");
                    inventoryJsonDataDictionary.Add(slot.id, "{}");
                }
            });
        }

        /// <summary>
        /// Any client may send this. The object id check drops commands meant for another
        /// inventory, and an unparsable cue is logged and ignored.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdAddInventorySlot(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;
            
            if (JsonHelper.TryDeserializeObject<InventorySlotCue>(data, out var cueData))
            {
                var slot = new InventorySlot()
                {
                    id = cueData.id,
                    quantity = cueData.quantity,
                    capacity = cueData.capacity,
                    createAutomaticallyIfLessThan = cueData.createAutomaticallyIfLessThan
                };
                AddInventorySlot(slot);
            }
            else
            {
                Debug.LogError($"[{nameof(InventoryState)}] Failed to parse Add Inventory Slot cue: " + data);
            }
        }

        /// <summary>
        /// Removes the slot from all three sync dictionaries. The quantity removal hook is what
        /// drops the local entry and announces InventorySlotRemovedSignal.
        /// </summary>
        [Server]
        private void RemoveInventorySlot(string itemId)
        {
            quantityDictionary.Remove(itemId);
            capacityDictionary.Remove(itemId);
            inventoryJsonDataDictionary.Remove(itemId);
        }

        /// <summary>
        /// Parses an id-only cue and hands the id straight to RemoveInventorySlot.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRemoveInventorySlot(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            if (JsonHelper.TryDeserializeObject<InventoryIdCue>(data, out var cueData))
            {
                RemoveInventorySlot(cueData.id);
            }
            else
            {
                Debug.LogError($"[{nameof(InventoryState)}] Failed to parse Remove Inventory Slot cue: " + data);
            }
        }

        /// <summary>
        /// Builds one unit of itemId. After the catalog lookup it needs a non-empty blueprint,
        /// enough stock of every ingredient and a slot with room. It then adds one unit and removes
        /// each ingredient's quantity. Example: blueprint A×2 and B×1 with A=5 and B=1 leaves A=3,
        /// B=0 and the product one higher.
        /// </summary>
        [Server]
        private void CreateItemFromBlueprint(string itemId)
        {
            Signals.Get<RequestInventoryItemSignal>().Dispatch(itemId, itemDetails =>
            {
                if (itemDetails == null)
                {
                    Debug.LogError($"[{nameof(InventoryState)}] Failed to find {itemId}");
                    return;
                }
                if (itemDetails.blueprint == null || itemDetails.blueprint.Count == 0)
                {
                    Debug.LogWarning($"[{nameof(InventoryState)}] Failed to create {itemId}: It does not have a blueprint.");
                    return;
                }
                // An ingredient without its own slot counts as not enough, since HaveEnoughItems
                // returns false for a missing id.
                if(!itemDetails.blueprint.AsValueEnumerable().All(blueprintItem => HaveEnoughItems(blueprintItem.id, blueprintItem.quantity)))
                {
                    Debug.LogWarning($"[{nameof(InventoryState)}] Failed to create {itemId}: Not enough resources.");
                    return;
                }

                if (!capacityDictionary.TryGet(itemId, out var targetCapacity) || GetQuantityForItemId(itemId) >= targetCapacity)
                {
                    Debug.LogWarning($"[{nameof(InventoryState)}] Failed to create {itemId}: No inventory slot or inventory is full.");
                    return;
                }

                // The product is added before the ingredients are taken. The capacity check above
                // leaves room for this single unit.
                AddItems(itemId);
                foreach (var blueprintItem in itemDetails.blueprint)
                {
                    RemoveItems(blueprintItem.id, blueprintItem.quantity);
                }
            });
        }

        /// <summary>
        /// Lets a client request a build. All resource and capacity rules are enforced on the
        /// server inside CreateItemFromBlueprint.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdCreateItemFromBlueprint(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            if (JsonHelper.TryDeserializeObject<InventoryIdCue>(data, out var cueData))
            {
                CreateItemFromBlueprint(cueData.id);
            }
            else
            {
                Debug.LogError($"[{nameof(InventoryState)}] Failed to parse Create Item From Blueprint cue: " + data);
            }
        }

        /// <summary>
        /// Reverses a blueprint: it takes one unit of itemId and adds each blueprint entry's
        /// quantity back. Each addition goes through AddItems, so it stops at that component's
        /// capacity and fails for a component with no slot. For example, a component at 9 of 10
        /// that receives 3 ends at 10.
        /// </summary>
        [Server]
        private void DisassembleItem(string itemId)
        {
            Signals.Get<RequestInventoryItemSignal>().Dispatch(itemId, itemDetails =>
            {
                if (itemDetails == null)
                {
                    Debug.LogError($"[{nameof(InventoryState)}] Failed to find {itemId}");
                    return;
                }
                if (!quantityDictionary.TryGet(itemId, out var quantity) || quantity <= 0)
                {
                    Debug.LogWarning($"[{nameof(InventoryState)}] Failed to disassemble {itemId}: Item not found or quantity is zero.");
                    return;
                }
                if (itemDetails.blueprint == null || itemDetails.blueprint.Count == 0)
                {
                    Debug.LogWarning($"[{nameof(InventoryState)}] Failed to disassemble {itemId}: It does not have a blueprint.");
                    return;
                }

                RemoveItems(itemId);
                foreach (var blueprintItem in itemDetails.blueprint)
                {
                    AddItems(blueprintItem.id, blueprintItem.quantity);
                }
            });
        }

        /// <summary>
        /// Same id filter and cue parsing as the other commands, then disassembles one unit.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdDisassembleItem(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            if (JsonHelper.TryDeserializeObject<InventoryIdCue>(data, out var cueData))
            {
                DisassembleItem(cueData.id);
            }
            else
            {
                Debug.LogError($"[{nameof(InventoryState)}] Failed to parse Disassemble Item cue: " + data);
            }
        }

        /// <summary>
        /// Adds up to quantityToAdd, capped at the slot's capacity. A slot needs a capacity entry;
        /// a missing quantity entry is first created at 0. Example: with capacity 10 and quantity
        /// 8, adding 5 stores 10. When the quantity is already 10, the call only logs that the
        /// inventory is full.
        /// </summary>
        [Server]
        private void AddItems(string itemId, int quantityToAdd = 1)
        {
            if (!capacityDictionary.TryGet(itemId, out var inventoryCapacity))
            {
                Debug.LogError($"[{nameof(InventoryState)}] Failed to add {itemId}: No matching inventory slot found.");
                return;
            }

            // A failed TryGet leaves inventoryQuantity at 0, which matches the 0 just added.
            if (!quantityDictionary.TryGet(itemId, out var inventoryQuantity))
            {
                quantityDictionary.Add(itemId, 0);
            }
            
            if (inventoryQuantity >= inventoryCapacity)
            {
                Debug.LogWarning($"[{nameof(InventoryState)}] Failed to add {itemId}: Inventory is full.");
                return;
            }
            
            if (inventoryQuantity + quantityToAdd > inventoryCapacity)
                quantityToAdd = inventoryCapacity - inventoryQuantity;

            quantityDictionary.Set(itemId, inventoryQuantity + quantityToAdd);
        }

        /// <summary>
        /// The client-sent quantity goes straight into AddItems, where the capacity cap applies.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdAddInventoryItem(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            if (JsonHelper.TryDeserializeObject<InventoryIdQuantityCue>(data, out var cueData))
            {
                AddItems(cueData.id, cueData.quantity);
            }
            else
            {
                Debug.LogError($"[{nameof(InventoryState)}] Failed to parse Add Inventory Item cue: " + data);
            }
        }

        /// <summary>
        /// Subtracts up to quantityToRemove and never goes below zero: removing 5 from 3 stores 0.
        /// A missing slot is logged as an error and an empty one as a warning, and neither changes
        /// anything.
        /// </summary>
        [Server]
        public void RemoveItems(string itemId, int quantityToRemove = 1)
        {
            if (!quantityDictionary.ContainsKey(itemId))
            {
                Debug.LogError($"[{nameof(InventoryState)}] Failed to remove {itemId}: Item not found");
                return;
            }

            if (!quantityDictionary.TryGet(itemId, out var inventoryQuantity) || inventoryQuantity <= 0)
            {
                Debug.LogWarning($"[{nameof(InventoryState)}] Failed to remove {itemId}: Quantity is already zero");
                return;
            }

            if (inventoryQuantity < quantityToRemove)
                quantityToRemove = inventoryQuantity;

            quantityDictionary.Set(itemId, inventoryQuantity - quantityToRemove);
        }

        /// <summary>
        /// Overwrites the quantity, clamped to 0..capacity: with capacity 10, -4 stores 0 and 15
        /// stores 10. It requires a capacity entry and creates the quantity entry if absent.
        /// </summary>
        [Server]
        public void SetItemQuantity(string itemId, int newQuantity = 0)
        {
            if (!capacityDictionary.TryGet(itemId, out var inventoryCapacity))
            {
                Debug.LogError($"[{nameof(InventoryState)}] Failed to update {itemId}: No matching inventory slot found.");
                return;
            }

            if (!quantityDictionary.TryGet(itemId, out var _))
            {
                quantityDictionary.Add(itemId, 0);
            }
            
            newQuantity = Mathf.Clamp(newQuantity, 0, inventoryCapacity);

            quantityDictionary.Set(itemId, newQuantity);
        }

        /// <summary>
        /// Parses an id and quantity and passes them to RemoveItems, which handles the bounds.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRemoveInventoryItem(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            if (JsonHelper.TryDeserializeObject<InventoryIdQuantityCue>(data, out var cueData))
            {
                RemoveItems(cueData.id, cueData.quantity);
            }
            else
            {
                Debug.LogError($"[{nameof(InventoryState)}] Failed to parse Remove Inventory Item cue: " + data);
            }
        }

        /// <summary>
        /// Parses an id and quantity; SetItemQuantity clamps the value to the slot's range.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetInventoryItemQuantity(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            if (JsonHelper.TryDeserializeObject<InventoryIdQuantityCue>(data, out var cueData))
            {
                SetItemQuantity(cueData.id, cueData.quantity);
            }
            else
            {
                Debug.LogError($"[{nameof(InventoryState)}] Failed to parse Set Inventory Item Quantity cue: " + data);
            }
        }
        
        /// <summary>
        /// Compares stock with a required amount. An id with no quantity entry is logged and
        /// reported as not enough, which blocks any blueprint that uses it.
        /// </summary>
        [Server]
        private bool HaveEnoughItems(string itemId, int quantity)
        {
            if (quantityDictionary.TryGet(itemId, out var inventoryQuantity))
            {
                return inventoryQuantity >= quantity;
            }
            Debug.LogError($"[{nameof(InventoryState)}] Failed to check if have enough items with ID {itemId}: No matching inventory slot found.");
            return false;
        }
        
        #endregion

        #region Sync Dictionary Hooks

        /// <summary>
        /// Raised with the object id and the updated entry after every hook merge and each
        /// completed icon transfer.
        /// </summary>
        public class InventorySlotAndItemChangedSignal : ASignal<int, InventorySlotAndItem> { }

        /// <summary>
        /// Drops the whole local entry, including its item, icon and auto-create threshold, and
        /// tells listeners the slot is gone.
        /// </summary>
        private void OnInventorySlotRemoved(string key, int oldValue)
        {
            inventory.Remove(key);
            Signals.Get<InventorySlotRemovedSignal>().Dispatch(spawnedObject.Id, key);
        }

        /// <summary>
        /// Merges one field into the local entry, creating a partial entry if none exists, then
        /// dispatches the change. An entry built from this hook alone has no capacity or item yet.
        /// </summary>
        private void OnQuantityChanged(string key, int value)
        {
            if (inventory.TryGetValue(key, out var items))
            {
                items.quantity = value;
                inventory[key] = items;
            }
            else
            {
                inventory[key] = new InventorySlotAndItem
                {
                    id = key,
                    quantity = value
                };
            }
            Signals.Get<InventorySlotAndItemChangedSignal>().Dispatch(spawnedObject.Id, inventory[key]);
        }

        /// <summary>
        /// Same merge as OnQuantityChanged, applied to capacity.
        /// </summary>
        private void OnCapacityChanged(string key, int value)
        {
            if (inventory.TryGetValue(key, out var items))
            {
                items.capacity = value;
                inventory[key] = items;
            }
            else
            {
                inventory[key] = new InventorySlotAndItem
                {
                    id = key,
                    capacity = value
                };
            }
            Signals.Get<InventorySlotAndItemChangedSignal>().Dispatch(spawnedObject.Id, inventory[key]);
        }

        /// <summary>
        /// Replaces the entry's item with the deserialized details. On a parse failure the entry is
        /// left as it was and no change signal is sent.
        /// </summary>
        private void OnInventoryJsonDataChanged(string key, string json)
        {
            if (JsonHelper.TryDeserializeObject<InventoryItem>(json, out var itemData))
            {
                if (inventory.TryGetValue(key, out var items))
                {
                    items.item = itemData;
                    inventory[key] = items;
                }
                else
                {
                    inventory[key] = new InventorySlotAndItem
                    {
                        id = key,
                        item = itemData
                    };
                }

                Signals.Get<InventorySlotAndItemChangedSignal>().Dispatch(spawnedObject.Id, inventory[key]);
            }
            else
            {
                Debug.LogError($"[{nameof(InventoryState)}] Failed to deserialize inventory item JSON for key {key}: {json}");
            }
        }

        /// <summary>
        /// JSON payload of an icon request: the item id and a per-request GUID string that the
        /// sprite transfer is tagged with.
        /// </summary>
        [Serializable]
        private class RequestInventoryIconSpriteCue
        {
            public string itemId;
            public string requesterId;
        }

        /// <summary>
        /// Signal entry point for icon requests, filtered to this object.
        /// </summary>
        private void OnRequestInventoryIconSprite(int targetObjectId, string itemId)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            RequestInventoryIconSpriteIfNeeded(itemId);
        }

        /// <summary>
        /// Sends an icon request unless one for this item is already registered or the local entry
        /// already has an icon. A fresh GUID identifies each request, and a serialization failure
        /// sends nothing.
        /// </summary>
        private void RequestInventoryIconSpriteIfNeeded(string itemId)
        {
            // ContainsValue scans every pending request, because the map is keyed by request id
            // rather than item id.
            if (_pendingIconItemIds.ContainsValue(itemId))
                return;

            if (inventory.TryGetValue(itemId, out var items) && items.item?.icon != null)
                return;

            var requesterId = Guid.NewGuid();

            if (!JsonHelper.TrySerializeObject(new RequestInventoryIconSpriteCue
                {
                    itemId = itemId,
                    requesterId = requesterId.ToString()
                }, out var data))
            {
                return;
            }

            CmdRequestInventoryIconSprite(spawnedObject.Id, data);
        }

        /// <summary>
        /// Server side of the icon flow. Mirror fills sender for commands that come from a client.
        /// A missing sender, an invalid or empty GUID, an unknown item or an item without an icon
        /// path ends the request. Otherwise the requester is registered on that client and the
        /// sprite is fetched by its icon path.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRequestInventoryIconSprite(int targetObjectId, string data, NetworkConnectionToClient sender = null)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            if (sender == null)
                return;

            if (!JsonHelper.TryDeserializeObject<RequestInventoryIconSpriteCue>(data, out var cueData))
            {
                Debug.LogError($"[{nameof(InventoryState)}] Failed to parse inventory icon sprite request cue: " + data);
                return;
            }

            if (!Guid.TryParse(cueData.requesterId, out var requesterId) || requesterId == Guid.Empty)
            {
                Debug.LogWarning($"[{nameof(InventoryState)}] Ignoring icon sprite request because requester id '{cueData.requesterId}' is invalid.");
                return;
            }

            if (!inventoryJsonDataDictionary.TryGet(cueData.itemId, out var itemData) ||
                string.IsNullOrWhiteSpace(itemData))
            {
                Debug.LogWarning($"[{nameof(InventoryState)}] Ignoring icon sprite request for unknown item '{cueData.itemId}'.");
                return;
            }

            if (!JsonHelper.TryDeserializeObject<InventoryItem>(itemData, out var item) || string.IsNullOrWhiteSpace(item?.iconPath))
            {
                Debug.LogWarning($"[{nameof(InventoryState)}] Ignoring icon sprite request for item '{cueData.itemId}': no icon path found.");
                return;
            }

            // Registered before the sprite lookup, so the client can map the request id back to
            // the item when the transfer completes.
            TargetRegisterInventorySpriteRequester(sender, requesterId, cueData.itemId);
            Signals.Get<RequestCrewStationSpriteSignal>().Dispatch(item.iconPath, sprite =>
            {
                OnInventoryIconSpriteReceivedForTarget(sender, requesterId, sprite);
            });
        }

        /// <summary>
        /// A null sprite unregisters the request on the client, so its pending entry does not block
        /// later requests for the item. Otherwise the sprite is streamed to that client, tagged
        /// with the request id.
        /// </summary>
        [Server]
        private void OnInventoryIconSpriteReceivedForTarget(NetworkConnectionToClient target, Guid requesterId, Sprite sprite)
        {
            if (target == null)
                return;

            if (sprite == null)
            {
                TargetUnregisterInventorySpriteRequester(target, requesterId);
                return;
            }

            spriteTransferer.SendSpriteToTargetForRequester(target, sprite, requesterId).Forget();
        }

        /// <summary>
        /// Runs on the targeted client only and records which item the request id belongs to.
        /// </summary>
        [TargetRpc]
        private void TargetRegisterInventorySpriteRequester(NetworkConnectionToClient target, Guid requesterId, string itemId)
        {
            _pendingIconItemIds[requesterId] = itemId;
        }

        /// <summary>
        /// Runs on the targeted client and clears a request that will get no sprite.
        /// </summary>
        [TargetRpc]
        private void TargetUnregisterInventorySpriteRequester(NetworkConnectionToClient target, Guid requesterId)
        {
            _pendingIconItemIds.Remove(requesterId);
        }

        /// <summary>
        /// Client-side end of the icon flow. Transfers whose request id is not registered here are
        /// ignored. A matched request is unregistered, its sprite is stored on the entry's item
        /// (creating the item or entry if needed), and the change is announced.
        /// </summary>
        private void OnSpriteTransferCompleted(Guid transferId, Guid requesterId, Sprite sprite)
        {
            if (sprite == null)
            {
                Debug.LogWarning($"[{nameof(InventoryState)}] Received null inventory icon sprite for transfer {transferId}.");
                return;
            }

            if (!_pendingIconItemIds.TryGetValue(requesterId, out var itemId))
            {
                Debug.LogWarning($"[{nameof(InventoryState)}] Received completed inventory icon sprite transfer {transferId} for requester {requesterId} with no registered item.");
                return;
            }

            _pendingIconItemIds.Remove(requesterId);

            if (inventory.TryGetValue(itemId, out var items))
            {
                if (items.item != null)
                {
                    items.item.icon = sprite;
                }
                else
                {
                    items.item = new InventoryItem
                    {
                        icon = sprite
                    };
                }

                inventory[itemId] = items;
            }
            else
            {
                inventory[itemId] = new InventorySlotAndItem
                {
                    id = itemId,
                    item = new InventoryItem
                    {
                        icon = sprite
                    }
                };
            }

            Signals.Get<InventorySlotAndItemChangedSignal>().Dispatch(spawnedObject.Id, inventory[itemId]);
        }

        #endregion
        
        #region Signal Methods

        /// <summary>
        /// Answers true with the local quantity only when the entry exists and has item details.
        /// Otherwise it answers false and -1; a slot known only from its quantity hook, for
        /// example, reports -1.
        /// </summary>
        private void OnInventoryItemQuantityRequested(string id, Action<bool, int> callback)
        {
            if (inventory.TryGetValue(id, out var inventoryItem) && inventoryItem.item != null)
            {
                callback.Invoke(true, inventoryItem.quantity);
            }
            else
            {
                Debug.Log($"[{nameof(InventoryState)}] Item '{id}' not found.  Providing a -1 value.");
                
                callback.Invoke(false, -1);
            }
        }
        
        /// <summary>
        /// Copies every local entry into a new save record under the same key and hands it to the
        /// callback before returning.
        /// </summary>
        private void OnSaveInventoryDataRequested(Action<InventorySaveData> callback)
        {
            var saveData = new InventorySaveData();
            foreach (var kvp in inventory)
            {
                InventorySlotAndItem data = new InventorySlotAndItem()
                {
                    id = kvp.Value.id,
                    quantity = kvp.Value.quantity,
                    capacity = kvp.Value.capacity,
                    createAutomaticallyIfLessThan = kvp.Value.createAutomaticallyIfLessThan,
                    item = kvp.Value.item
                };
                
                saveData.inventory[kvp.Key] = data;
            }

            callback(saveData);
        }

        /// <summary>
        /// Only the server acts, and only for player-ship snapshots. It removes every current slot,
        /// then recreates each saved slot through AddInventorySlot.
        /// </summary>
        private void OnLoadInventoryDataRequested(InventorySaveData data, LoadSnapshotOptions options)
        {
            if(!isServer)
                return;

            if (!options.playerShip) //inventory snapshot
                return;
            
            // ToList iterates a copy, so removal hooks that edit inventory cannot disturb this
            // loop.
            foreach (var kvp in inventory.AsValueEnumerable().ToList())
            {
                RemoveInventorySlot(kvp.Value.id);
            }
            
            foreach (var kvp in data.inventory)
            {
                var slot = new InventorySlot()
                {
                    id = kvp.Value.id,
                    quantity = kvp.Value.quantity,
                    capacity = kvp.Value.capacity,
                    createAutomaticallyIfLessThan = kvp.Value.createAutomaticallyIfLessThan
                };
                
                // Saved item details are not reused: each slot's item is fetched again from the
                // catalog by id, and a saved id the catalog no longer knows is skipped.
                AddInventorySlot(slot);
            }
        }

        #endregion
    }
}
