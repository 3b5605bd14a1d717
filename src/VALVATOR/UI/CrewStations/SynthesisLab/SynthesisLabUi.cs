/*
 * Drives a synthesis crew-station panel that mirrors the assigned ship's inventory and lets the
 * player build an item from its blueprint. Inventory signals are buffered per slot ID and applied
 * in LateUpdate, which sorts each entry into buildable items (non-empty blueprint) or raw
 * materials and binds it to a pooled list row. Selecting a buildable item fills the blueprint
 * column, and raw materials dragged onto the drop region are counted as work in progress. Start
 * runs a ring-gauge tween, then compares the staged counts with the blueprint. On a match it
 * issues a build cue; otherwise it issues a remove cue for every staged item, and either way it
 * resets after a delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AYellowpaper.SerializedCollections;
using VALVATOR.Audio;
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Inventory;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using static VALVATOR.Ship.Inventory.InventoryState;
using deVoid.Utils;
using PrimeTween;
using TMPro;
using Template.Scripts.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.SynthesisLab
{
    public class SynthesisLabUi : MonoBehaviour, ISynthesisLabModuleSettingsConsumer
    {
        /// <summary>
        /// Only inventory signals whose target ID equals this ship's Id are handled; every cue is
        /// also sent to this Id.
        /// </summary>
        [SerializeField]
        private CoreTypes.AssignedShip assignedShip;

        [Header("Welcome")]
        [SerializeField]
        private ShowAndHideEffect welcomeShowAndHideEffect;
        [SerializeField]
        private HexButton createButton;

        [Header("Synthesis")]
        [SerializeField]
        private ShowAndHideEffect synthesisShowAndHideEffect;
        [SerializeField]
        private ShowAndHideEffect failureShowAndHideEffect;
        [SerializeField]
        private HexButton startButton;
        [SerializeField]
        private HexButton cancelButton;
        [SerializeField]
        private RectTransform dropRegion;
        [SerializeField]
        private SynthesisDragIndicator dragIndicator;
        [SerializeField]
        private GameObject buttonContainer;
        [SerializeField]
        private ItemDropEffect[] dropEffects;

        [Header("Selected Item")]
        [SerializeField]
        private BuildableItemListUi selectedItemUi;

        [Header("Buildable Item List")]
        [SerializeField]
        private List<BuildableItemListUi> buildableItemListItems;
        /// <summary>
        /// Latest known state of every inventory slot classed as buildable, keyed by slot ID;
        /// entries stay here even when their item is null.
        /// </summary>
        [Space(10f)]
        [SerializeField]
        private SerializedDictionary<string, InventorySlotAndItem> buildableItems = new SerializedDictionary<string, InventorySlotAndItem>();

        [Header("Raw Material List")]
        [SerializeField]
        private List<InventoryListItemUi> rawMaterialListItems;
        /// <summary>
        /// Latest known state of every other inventory slot, including slots whose item is null,
        /// keyed by slot ID.
        /// </summary>
        [SerializeField]
        private SerializedDictionary<string, InventorySlotAndItem> rawMaterials = new SerializedDictionary<string, InventorySlotAndItem>();

        [Header("Blueprint")]
        [SerializeField]
        private List<BlueprintListItemUi> blueprintListItems;

        [Header("Synthesis")]
        [SerializeField]
        private GameObject progressContainer;
        [SerializeField]
        private RingGauge ringGauge;
        [SerializeField]
        private VALVATOR.Audio.CrewStationSoundEffectController.CrewStationSoundEffectType completedSoundEffect = VALVATOR.Audio.CrewStationSoundEffectController.CrewStationSoundEffectType.SynthesisCompleted;
        [SerializeField]
        private VALVATOR.Audio.CrewStationSoundEffectController.CrewStationSoundEffectType failureSoundEffect = VALVATOR.Audio.CrewStationSoundEffectController.CrewStationSoundEffectType.SynthesisFailed;
        [SerializeField]
        private TextMeshProUGUI feedbackText;

        private SynthesisLabModuleSettings _settings = new SynthesisLabModuleSettings();

        /// <summary>
        /// Slot ID to the pooled row currently showing it; a row is free when it appears in none of
        /// these values.
        /// </summary>
        private readonly Dictionary<string, BuildableItemListUi> _itemIdToBuildableListItemUi = new Dictionary<string, BuildableItemListUi>();
        private readonly Dictionary<string, InventoryListItemUi> _itemIdToRawMaterialListItemUi = new Dictionary<string, InventoryListItemUi>();
        /// <summary>
        /// Rebuilt from scratch by each PopulateBlueprint call and used by RefreshWipDisplay to
        /// push staged counts to the visible blueprint rows.
        /// </summary>
        private readonly Dictionary<string, BlueprintListItemUi> _itemIdToBlueprintListItemUi = new Dictionary<string, BlueprintListItemUi>();
        /// <summary>
        /// Per-frame buffer of inventory changes keyed by slot ID, so only the last change per slot
        /// in a frame is processed.
        /// </summary>
        private readonly Dictionary<string, InventorySlotAndItem> _pendingInventoryChanges = new Dictionary<string, InventorySlotAndItem>();

        private InventorySlotAndItem _selectedItem;
        /// <summary>
        /// Item ID to the number of times that raw material has been dropped on the drop region
        /// since the last clear; for example, three drops of A give A → 3.
        /// </summary>
        private readonly Dictionary<string, int> _workInProgress = new Dictionary<string, int>();
        /// <summary>
        /// Set when the synthesis tween starts and cleared by ResetSynthesis or OnSynthesisFailed;
        /// it blocks a second Start press while a run is pending.
        /// </summary>
        private bool _synthesizingInProgress;

        private Sequence _sequence;
        /// <summary>
        /// Round-robin index into dropEffects, so successive drops reuse the effects in turn.
        /// </summary>
        private int _itemDropIndex;

        private void Awake()
        {
            // The parent canvas supplies both the reparenting target for the drag indicator and
            // the camera used for screen-point conversions.
            _canvas = GetComponentInParent<Canvas>();

            if (dragIndicator != null && _canvas != null)
            {
                // Reparenting with worldPositionStays false puts the indicator in canvas-local
                // space, which UpdateDragIndicatorPosition relies on; making it the last sibling
                // draws it above the panel.
                dragIndicator.transform.SetParent(_canvas.transform, false);
                dragIndicator.transform.SetAsLastSibling();
            }
            dragIndicator.gameObject.SetActive(false);

            Signals.Get<InventorySlotAndItemChangedSignal>().AddListener(OnInventoryChanged);
            Signals.Get<InventorySlotRemovedSignal>().AddListener(OnInventorySlotRemoved);

            createButton.Button.onClick.AddListener(OnCreateButtonPressed);
            startButton.Button.onClick.AddListener(OnStartButtonPressed);
            cancelButton.Button.onClick.AddListener(OnCancelButtonPressed);

            // All pooled rows start hidden and are shown only when an inventory slot is bound to
            // them.
            foreach (var buildableItemListItem in buildableItemListItems)
            {
                buildableItemListItem.OnValueChanged += OnListItemToggleChanged;
                buildableItemListItem.gameObject.SetActive(false);
            }

            foreach (var rawMaterialListItem in rawMaterialListItems)
            {
                rawMaterialListItem.OnItemPointerDown += OnRawMaterialPointerDown;
                rawMaterialListItem.OnItemDrag         += OnRawMaterialDrag;
                rawMaterialListItem.OnItemPointerUp    += OnRawMaterialPointerUp;
                rawMaterialListItem.Container.SetActive(false);
            }

            progressContainer.SetActive(false);
            buttonContainer.SetActive(true);
            feedbackText.gameObject.SetActive(false);

            welcomeShowAndHideEffect.Show(true);
            synthesisShowAndHideEffect.Hide(true);
            failureShowAndHideEffect.Hide(true);
        }

        private void OnDestroy()
        {
            Signals.Get<InventorySlotAndItemChangedSignal>().RemoveListener(OnInventoryChanged);
            Signals.Get<InventorySlotRemovedSignal>().RemoveListener(OnInventorySlotRemoved);

            createButton.Button.onClick.RemoveListener(OnCreateButtonPressed);
            startButton.Button.onClick.RemoveListener(OnStartButtonPressed);
            cancelButton.Button.onClick.RemoveListener(OnCancelButtonPressed);

            foreach (var buildableItemListItem in buildableItemListItems)
            {
                buildableItemListItem.OnValueChanged -= OnListItemToggleChanged;
            }

            foreach (var rawMaterialListItem in rawMaterialListItems)
            {
                rawMaterialListItem.OnItemPointerDown -= OnRawMaterialPointerDown;
                rawMaterialListItem.OnItemDrag        -= OnRawMaterialDrag;
                rawMaterialListItem.OnItemPointerUp   -= OnRawMaterialPointerUp;
            }

            // Stops any "+1" feedback sequence that is still running so it does not touch the
            // destroyed text.
            _sequence.Stop();
        }

        /// <summary>
        /// Inventory changes are applied here rather than in the signal handler, so several updates
        /// to one slot in a frame cost a single UI refresh.
        /// </summary>
        private void LateUpdate()
        {
            if (_pendingInventoryChanges.Count == 0)
            {
                return;
            }

            foreach (var value in _pendingInventoryChanges.Values)
            {
                ProcessInventoryChanged(value);
            }

            // Clearing after the loop is safe because handlers reached from
            // ProcessInventoryChanged do not write to this buffer.
            _pendingInventoryChanges.Clear();
        }

        private void OnInventoryChanged(int targetObjectId, InventorySlotAndItem value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            // Coalesce rapid changes to the same slot into a single UI update per frame.
            _pendingInventoryChanges[value.id] = value;
        }

        /// <inheritdoc />
        public void Init(SynthesisLabModuleSettings settings)
        {
            // A null argument falls back to default settings, so _settings is never null when
            // SynthesisAnimation reads the duration.
            _settings = settings ?? new SynthesisLabModuleSettings();
            _settings.Validate();
        }

        private void ProcessInventoryChanged(InventorySlotAndItem value)
        {
            // Classification depends only on the current item having a non-empty blueprint; a null
            // item always lands in rawMaterials.
            var isBuildableItem = value.item?.blueprint != null && value.item.blueprint.Count > 0;
            if (isBuildableItem)
            {
                // The slot is stored before the null-item check below, so the maps keep every slot
                // even when no row is shown.
                buildableItems[value.id] = value;
            }
            else
            {
                rawMaterials[value.id] = value;
            }

            if (value.item != null
                && !string.IsNullOrWhiteSpace(value.item.iconPath)
                && value.item.icon == null)
            {
                // The icon is requested when a path exists but no sprite is loaded yet; the sprite
                // then arrives with a later change signal for the same slot.
                Signals.Get<RequestInventoryIconSpriteSignal>().Dispatch(assignedShip.Id, value.id);
            }

            if (value.item == null)
            {
                return;
            }

            if (isBuildableItem)
            {
                ProcessBuildableItemChanged(value);
            }
            else
            {
                ProcessRawMaterialChanged(value);
            }
        }

        private void ProcessBuildableItemChanged(InventorySlotAndItem value)
        {
            // A slot that already has a row is only repainted; if it is the selected item, the
            // selected panel and the blueprint column are rebuilt as well.
            if (_itemIdToBuildableListItemUi.TryGetValue(value.id, out var existing))
            {
                existing.PopulateUi(value);

                if (_selectedItem != null && _selectedItem.id == value.id)
                {
                    UpdateSelectedItem(value.id);
                }

                return;
            }

            // ── Open slot ────────────────────────────────────────────────────
            // If the currently selected buildable item depends on this new item as an
            // ingredient, refresh the active blueprint display so the new ingredient appears.
            if (_selectedItem?.item != null
                && _selectedItem.item.blueprint.Exists(b => b.id == value.id))
            {
                PopulateBlueprint(_selectedItem);
            }

            // Rows are handed out in list order, so with N rows only the first N distinct
            // buildable IDs are shown and later ones are logged and skipped.
            var slot = FindFreeSlot(buildableItemListItems, _itemIdToBuildableListItemUi);
            if (slot == null)
            {
                Debug.LogWarning($"[SynthesisLabUi] No free buildable UI slot available for item '{value.id}'.");
                return;
            }

            _itemIdToBuildableListItemUi[value.id] = slot;
            slot.gameObject.SetActive(true);
            slot.PopulateUi(value);

            // With no current selection, the first buildable item to get a row is selected.
            if (_selectedItem == null)
            {
                slot.Select();
            }
        }

        private void ProcessRawMaterialChanged(InventorySlotAndItem value)
        {
            if (_itemIdToRawMaterialListItemUi.TryGetValue(value.id, out var existing))
            {
                existing.PopulateUi(value);

                // Only refresh the blueprint ingredient display when this raw material is
                // actually an ingredient of the item currently shown in the Blueprint column.
                // Ordinary stock-level changes for unrelated materials are intentionally ignored.
                if (_selectedItem?.item != null
                    && _selectedItem.item.blueprint.Exists(b => b.id == value.id))
                {
                    PopulateBlueprint(_selectedItem);
                }

                return;
            }

            var slot = FindFreeSlot(rawMaterialListItems, _itemIdToRawMaterialListItemUi);
            if (slot == null)
            {
                Debug.LogWarning($"[SynthesisLabUi] No free raw material UI slot available for item '{value.id}'.");
                return;
            }

            _itemIdToRawMaterialListItemUi[value.id] = slot;
            slot.gameObject.SetActive(true);
            slot.PopulateUi(value);

            // A raw material that gets a row for the first time may be an ingredient of the
            // selected item, so its label, sprite and quantity are redrawn into the blueprint
            // column.
            if (_selectedItem?.item != null
                && _selectedItem.item.blueprint.Exists(b => b.id == value.id))
            {
                PopulateBlueprint(_selectedItem);
            }
        }

        /// <summary>
        /// Returns the first element whose ID is not already tracked in <paramref name="usedSlots"/>,
        /// or <c>null</c> if all slots are occupied.
        /// </summary>
        private static T FindFreeSlot<T>(List<T> allSlots, Dictionary<string, T> usedSlots) where T : class
        {
            // ContainsValue is a linear scan, so the search costs rows × bound entries; the lists
            // are small fixed pools.
            foreach (var slot in allSlots)
            {
                if (!usedSlots.ContainsValue(slot))
                {
                    return slot;
                }
            }

            return null;
        }

        private void OnInventorySlotRemoved(int targetObjectId, string itemId)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            // Both checks run on their own, so an ID present in both maps is removed from each.
            if (buildableItems.ContainsKey(itemId))
            {
                OnBuildableItemInventorySlotRemoved(itemId);
            }

            if (rawMaterials.ContainsKey(itemId))
            {
                OnRawMaterialInventorySlotRemoved(itemId);
            }
        }

        private void OnBuildableItemInventorySlotRemoved(string itemId)
        {
            // The data entry is dropped even when no row was bound to it, for example when the
            // pool was full.
            buildableItems.Remove(itemId);

            if (!_itemIdToBuildableListItemUi.Remove(itemId, out var item))
            {
                return;
            }

            item.gameObject.SetActive(false);

            // If the removed item was selected, fall back to the first remaining buildable item.
            if (_selectedItem == null || _selectedItem.id != itemId)
            {
                return;
            }

            // Clearing the selection first lets the loop below choose a replacement; if no
            // remaining entry has an item, nothing stays selected and the blueprint column keeps
            // its last contents.
            _selectedItem = null;

            // Picks the first row in the map's enumeration order whose inventory entry still holds
            // an item, not necessarily the top row on screen.
            foreach (var entry in _itemIdToBuildableListItemUi)
            {
                if (buildableItems.TryGetValue(entry.Key, out var remaining) && remaining.item != null)
                {
                    entry.Value.Select();
                    break;
                }
            }
        }

        private void OnRawMaterialInventorySlotRemoved(string itemId)
        {
            rawMaterials.Remove(itemId);

            if (!_itemIdToRawMaterialListItemUi.Remove(itemId, out var item))
            {
                return;
            }

            item.Container.SetActive(false);
        }

        private void OnListItemToggleChanged(bool isOn, InventorySlotAndItem item)
        {
            // Toggle-off events are ignored, so deselecting a row never clears _selectedItem; only
            // a row turning on changes it.
            if (!isOn || item == null)
            {
                return;
            }

            UpdateSelectedItem(item.id);
        }

        private void UpdateSelectedItem(string itemId)
        {
            // Only buildable slots with a live item can be selected; unknown IDs or slots whose
            // item has gone leave the current selection as is.
            if (!buildableItems.TryGetValue(itemId, out var value) || value == null || value.item == null)
            {
                return;
            }

            _selectedItem = value;
            selectedItemUi.PopulateUi(value);
            PopulateBlueprint(value);
        }

        /// <summary>
        /// Rebuilds the blueprint column: required ingredients first in blueprint order, then
        /// staged non-ingredients, then refreshed staged counts on every shown row.
        /// </summary>
        private void PopulateBlueprint(InventorySlotAndItem item)
        {
            // Clear the ID index first so RefreshWipDisplay at the bottom of this method
            // never visits stale entries from a previous blueprint.
            _itemIdToBlueprintListItemUi.Clear();

            // Hide all slots before populating.
            foreach (var blueprintListItem in blueprintListItems)
            {
                blueprintListItem.gameObject.SetActive(false);
            }

            // Step 1 — compute capacity and populate required ingredients.
            // The blueprint column has a fixed number of UI slots. Required ingredients
            // always take priority over work-in-progress entries for every available slot.
            var slotCount        = blueprintListItems.Count;
            var blueprintItems   = item.item.blueprint;
            // With 5 rows and a 3-item blueprint, rows 0–2 hold ingredients and rows 3–4 are left
            // for staged extras; ingredients beyond the row count are neither shown nor counted
            // toward allRequirementsMet.
            var requiredCount    = Mathf.Min(blueprintItems.Count, slotCount);
            var allRequirementsMet = true;

            // Track which item IDs are required by the blueprint so we can skip them
            // when populating work-in-progress into the remaining slots.
            var requiredIds = new HashSet<string>();

            for (var i = 0; i < requiredCount; i++)
            {
                var blueprintItem = blueprintItems[i];
                requiredIds.Add(blueprintItem.id);

                // The check uses the ship's inventory quantity, not the staged count; for an
                // ingredient needing 2 with 1 in stock, the row is marked unmet and the Start
                // button is hidden.
                var meetsRequirement = GetQuantityForItemId(blueprintItem.id) >= blueprintItem.quantity;
                allRequirementsMet   &= meetsRequirement;

                var populatedItem = blueprintListItems[i];
                populatedItem.PopulateUi(
                    item.id,
                    blueprintItem,
                    GetLabelForItemId(blueprintItem.id),
                    GetSpriteForItemId(blueprintItem.id),
                    meetsRequirement,
                    false);
                _itemIdToBlueprintListItemUi[blueprintItem.id] = populatedItem;
            }

            // Step 2 — fill remaining slots with work-in-progress items that are NOT part
            // of the blueprint. These represent items the player has staged that
            // aren't recipe ingredients.
            var wipSlotIndex = requiredCount;
            // Example: 5 rows, 3 ingredients and staged {A, X, Y, Z} where A is an ingredient; X
            // and Y take rows 3 and 4, and Z gets no row because the index reaches slotCount.
            foreach (var (wipItemId, _) in _workInProgress)
            {
                if (wipSlotIndex >= slotCount)
                {
                    break;
                }

                if (requiredIds.Contains(wipItemId))
                {
                    continue; // Already shown as a required ingredient above.
                }

                // Quantity 0 marks this as a staged extra with no requirement; the final true
                // argument flags the row as such.
                var wipBlueprintItem = new InventoryBlueprintItem { id = wipItemId, quantity = 0 };
                var slotItem         = blueprintListItems[wipSlotIndex++];
                // meetsRequirement = false: this item is not a recipe ingredient, so it
                // should not contribute to the synthesis button enabled check.
                slotItem.PopulateUi(
                    item.id,
                    wipBlueprintItem,
                    GetLabelForItemId(wipItemId),
                    GetSpriteForItemId(wipItemId),
                    false,
                    true);
                _itemIdToBlueprintListItemUi[wipItemId] = slotItem;
            }

            // Start is offered only when every shown ingredient is in stock in the required
            // amount; success still needs exactly matching staged counts, checked later.
            startButton.gameObject.SetActive(allRequirementsMet);
            RefreshWipDisplay(waitForNetworkSync: false);
        }

        private bool TryGetInventoryItem(string itemId, out InventorySlotAndItem result)
        {
            // Buildable slots are searched before raw materials, and entries whose item is null
            // count as absent for both.
            if (buildableItems.TryGetValue(itemId, out result) && result?.item != null)
            {
                return true;
            }

            if (rawMaterials.TryGetValue(itemId, out result) && result?.item != null)
            {
                return true;
            }

            result = null;
            return false;
        }

        private string GetLabelForItemId(string itemId)
        {
            // Unknown or empty slots give an empty label, a null sprite and a quantity of 0, so
            // blueprint rows still fill when an ingredient is not in the inventory.
            return TryGetInventoryItem(itemId, out var value) ? value.item.label.ToUpperInvariant() : string.Empty;
        }

        private Sprite GetSpriteForItemId(string itemId)
        {
            return TryGetInventoryItem(itemId, out var value) ? value.item.icon : null;
        }

        private int GetQuantityForItemId(string itemId)
        {
            return TryGetInventoryItem(itemId, out var value) ? value.quantity : 0;
        }

        private void OnRawMaterialPointerDown(InventorySlotAndItem item, PointerEventData eventData)
        {
            if (item?.item == null)
            {
                return;
            }

            // The indicator shows the pressed material's icon and hides its image when there is no
            // sprite.
            dragIndicator.Icon.sprite = item.item.icon;
            dragIndicator.Icon.enabled = item.item.icon != null;
            dragIndicator.gameObject.SetActive(true);
            UpdateDragIndicatorPosition(eventData);
        }

        private void OnRawMaterialDrag(InventorySlotAndItem item, PointerEventData eventData)
        {
            // Drags are followed only after a pointer down on a material with an item turned the
            // indicator on.
            if (!dragIndicator.gameObject.activeSelf)
            {
                return;
            }

            UpdateDragIndicatorPosition(eventData);
        }

        private void OnRawMaterialPointerUp(InventorySlotAndItem item, PointerEventData eventData)
        {
            // The indicator is hidden on every release, before any drop test, so it never stays on
            // screen after a missed drop.
            dragIndicator.gameObject.SetActive(false);

            if (item == null)
            {
                return;
            }

            // Screen-space-overlay canvases need a null camera for RectTransformUtility; other
            // render modes use the canvas's world camera.
            var cam = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? _canvas.worldCamera
                : null;

            // A release outside the drop region stages nothing; each release inside adds exactly
            // one unit of that material.
            if (!RectTransformUtility.RectangleContainsScreenPoint(dropRegion, eventData.position, cam))
            {
                return;
            }

            AddToWorkInProgress(item.id);
            PlayDropEffect(eventData.position);
        }

        private void PlayDropEffect(Vector2 screenPosition)
        {
            if (dropEffects == null || dropEffects.Length == 0)
            {
                return;
            }

            // The index advances even when the chosen effect is null, so with 3 effects the drops
            // use 0, 1, 2, 0 and so on regardless of gaps.
            var effect = dropEffects[_itemDropIndex];
            _itemDropIndex = (_itemDropIndex + 1) % dropEffects.Length;

            if (effect == null)
            {
                return;
            }

            var cam = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? _canvas.worldCamera
                : null;

            // If the point cannot be projected onto the drop region's plane, the effect plays at
            // its previous position.
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(dropRegion, screenPosition, cam, out var worldPoint))
            {
                effect.transform.position = worldPoint;
            }

            effect.Play();
        }

        private Canvas _canvas;

        private void UpdateDragIndicatorPosition(PointerEventData eventData)
        {
            // ScreenSpaceOverlay canvases have no camera. Converting a screen coordinate to
            // canvas-local space requires only the canvas transform and (optionally) a camera.
            // The localPosition of the dragIndicator then maps directly to where it renders.
            if (_canvas == null)
            {
                return;
            }

            var canvasRect = _canvas.transform as RectTransform;
            var cam = _canvas.renderMode != RenderMode.ScreenSpaceOverlay ? _canvas.worldCamera : null;

            // The canvas-local point maps straight to localPosition because Awake made the
            // indicator a child of the canvas.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, eventData.position, cam, out var localPoint))
            {
                dragIndicator.RectTransform.localPosition = localPoint;
            }
        }

        private void AddToWorkInProgress(string itemId)
        {
            // TryAdd starts a new ID at 1; later drops of the same ID increment it, so counts
            // equal the number of drops.
            if (!_workInProgress.TryAdd(itemId, 1))
            {
                _workInProgress[itemId]++;
            }

            if (_selectedItem != null)
            {
                // The blueprint column is rebuilt so a new staged extra gets a row and all staged
                // counts are redrawn.
                PopulateBlueprint(_selectedItem);
            }
        }

        private void ClearWorkInProgress()
        {
            _workInProgress.Clear();
            // Pushing the empty state resets every shown row's staged count to 0; rows created for
            // staged extras stay until the next PopulateBlueprint.
            RefreshWipDisplay(waitForNetworkSync: true);
        }

        private void RefreshWipDisplay(bool waitForNetworkSync = false)
        {
            foreach (var (itemId, blueprintItem) in _itemIdToBlueprintListItemUi)
            {
                // IDs that are not staged show 0, so rows bound before anything was staged still
                // display a count.
                var wipQty = _workInProgress.GetValueOrDefault(itemId, 0);
                blueprintItem.UpdateWipQuantity(wipQty);
            }

            foreach (var (itemId, rawMaterialItem) in _itemIdToRawMaterialListItemUi)
            {
                var wipQty = _workInProgress.GetValueOrDefault(itemId, 0);
                rawMaterialItem.UpdateWipQuantity(wipQty);
            }
        }

        private bool CheckWorkInProgressAgainstBlueprint()
        {
            if (_selectedItem?.item?.blueprint == null)
            {
                return false;
            }

            var blueprint = _selectedItem.item.blueprint;

            // Success requires an exact match: the same number of distinct IDs and, for each
            // blueprint entry, an equal staged quantity. For blueprint {A:2, B:1}, staging {A:2,
            // B:1} passes, {A:3, B:1} fails on quantity and {A:2, B:1, C:1} fails on the count.
            if (_workInProgress.Count != blueprint.Count)
            {
                return false;
            }

            foreach (var bpItem in blueprint)
            {
                if (!_workInProgress.TryGetValue(bpItem.id, out var wipQty))
                {
                    return false;
                }

                if (wipQty != bpItem.quantity)
                {
                    return false;
                }
            }

            return true;
        }

        private void OnCreateButtonPressed()
        {
            // Starting a new synthesis always begins with nothing staged, and any failure panel
            // left from an earlier run is dismissed.
            ClearWorkInProgress();

            failureShowAndHideEffect.Hide(false);
            buttonContainer.SetActive(true);

            welcomeShowAndHideEffect.Hide(false);
            synthesisShowAndHideEffect.Show(false);
        }

        private void OnCancelButtonPressed()
        {
            // Clearing first and then rebuilding the blueprint removes the rows of staged extras,
            // since PopulateBlueprint now finds no staged items.
            ClearWorkInProgress();

            if (_selectedItem != null)
            {
                PopulateBlueprint(_selectedItem);
            }

            failureShowAndHideEffect.Hide(false);
            buttonContainer.SetActive(true);

            welcomeShowAndHideEffect.Show(false);
            synthesisShowAndHideEffect.Hide(false);
        }

        private void OnStartButtonPressed()
        {
            // Ignored while a run is pending or when no buildable item is selected, so
            // OnCombineCompleted and OnSynthesisFailed can rely on _selectedItem.
            if (_synthesizingInProgress || _selectedItem == null)
            {
                return;
            }

            feedbackText.gameObject.SetActive(false);
            failureShowAndHideEffect.Hide(false);
            SynthesisAnimation();
        }

        private void OnSynthesisAnimationCompleted()
        {
            // The staged counts are compared when the gauge finishes, not when Start is pressed,
            // so the outcome reflects what is staged at that moment.
            if (CheckWorkInProgressAgainstBlueprint())
            {
                OnCombineCompleted();
            }
            else
            {
                OnSynthesisFailed();
            }

            // The clear runs after both outcome handlers, so OnSynthesisFailed still sees the
            // staged items it must remove; clearing first would remove nothing.
            ClearWorkInProgress();
        }

        private void OnSynthesisFailed()
        {
            Debug.Log("[SynthesisLabUi] Synthesis failed: work-in-progress does not match the blueprint.");
            // The flag is cleared at once on failure, but the button container stays hidden until
            // ResetAfterFailure runs three seconds later.
            _synthesizingInProgress = false;
            Signals.Get<CrewStationSoundEffectController.PlayCrewStationSoundEffectSignal>().Dispatch(failureSoundEffect);

            progressContainer.SetActive(false);
            ringGauge.SetPercentNow(0f);
            buttonContainer.SetActive(false);
            failureShowAndHideEffect.Show(false);

            // Consume all items staged in work-in-progress.
            foreach (var (itemId, quantity) in _workInProgress)
            {
                // Each staged item is removed from inventory in the staged quantity, for example
                // three drops of A remove 3 of A, and a matching signal names the target item.
                Cue.CreateAndExecute("Inventory.RemoveItem", new { id = itemId, quantity }, assignedShip.Id);
                Signals.Get<SynthesisFailedItemConsumedSignal>().Dispatch(_selectedItem.id, itemId, quantity);
            }

            // By the time this delay ends, the staged items have been cleared, so
            // ResetAfterFailure can rebuild the blueprint without extra rows.
            Tween.Delay(3f).OnComplete(ResetAfterFailure);
        }

        private void ResetAfterFailure()
        {
            if (_selectedItem != null)
            {
                PopulateBlueprint(_selectedItem);
            }

            failureShowAndHideEffect.Hide(false);
            buttonContainer.SetActive(true);
        }

        private void SynthesisAnimation()
        {
            ringGauge.SetPercentNow(0f);
            _synthesizingInProgress = true;

            progressContainer.SetActive(true);
            buttonContainer.SetActive(false);
            // The gauge runs from 0 to 100 over the configured duration, and the outcome is
            // decided only in the completion callback.
            Tween.Custom(0f, 100f, _settings.synthesisDurationSeconds, value => ringGauge.SetPercent(value), Ease.Default)
                   .OnComplete(OnSynthesisAnimationCompleted);
        }

        private void OnCombineCompleted()
        {
            // Building from the blueprint is delegated to the inventory cue; the resulting
            // inventory signals update the lists in a later LateUpdate.
            Cue.CreateAndExecute("Inventory.CreateItemFromBlueprint", new { id = _selectedItem.id }, assignedShip.Id);
            Signals.Get<CrewStationSoundEffectController.PlayCrewStationSoundEffectSignal>().Dispatch(completedSoundEffect);

            Signals.Get<SynthesisCombineCompletedSignal>().Dispatch(_selectedItem.id);

            feedbackText.SetText("+1");
            FeedbackSequence();

            // Matches the length of the "+1" sequence (0.5s punch, 0.5s hold, 2s fade), so the
            // gauge resets as the text disappears.
            Tween.Delay(3f).OnComplete(ResetSynthesis);
        }

        private void FeedbackSequence()
        {
            // Alpha and scale are restored first because the previous run left the text faded to
            // 0.
            var color = feedbackText.color;
            color.a = 1f;
            feedbackText.color = color;

            feedbackText.gameObject.SetActive(true);
            feedbackText.transform.localScale = Vector3.one;

            // Stopping the previous sequence keeps an overlapping success from having two tweens
            // drive the same text.
            _sequence.Stop();
            _sequence = Sequence.Create(Tween.PunchScale(feedbackText.transform, Vector3.one * 0.5f, 0.5f, 10f, true))
                .Chain(Tween.Delay(0.5f))
                .Chain(Tween.Alpha(feedbackText, 1f, 0f, 2f, Ease.Linear))
                .OnComplete(() => feedbackText.gameObject.SetActive(false));
        }

        private void ResetSynthesis()
        {
            // Clearing the flag here re-enables Start only after the three-second delay that
            // follows a success.
            _synthesizingInProgress = false;
            progressContainer.SetActive(false);
            buttonContainer.SetActive(true);

            ringGauge.SetPercentNow(0f);
        }
    }
}
