/*
 * Lets the flight director pick a script for the assigned ship and shows its cue cards as a
 * reorderable list. On Start the combo box is filled from ScriptUtility's cache through a
 * label-to-id map, and the first entry is selected. Picking a label maps it back to an id, fetches
 * the script, and rebuilds the list: old items are destroyed and one prefab instance is created
 * per cue card. Drag reordering is only forwarded as OnCueCardReordered(from, to), and dragging is
 * switched off while a cue card panel is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using deVoid.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Cue = VALVATOR.Scripting.Cue;

namespace VALVATOR.FlightDirector.UI
{
    public class FdScriptUi : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        [Space(10)]
        [SerializeField, ReadOnly] private List<ScriptCueCardListItemUi> cueCardListItems = new List<ScriptCueCardListItemUi>();
        [SerializeField] private GameObject cueCardListItemPrefab;
        [SerializeField] private FdCueCardUi cueCardUi;

        [Header("UI References")]
        [SerializeField] private TextMeshProUGUI shipName;
        [SerializeField] private Transform cueCardListParent;
        [SerializeField] private ReorderableList cueCardList;
        [SerializeField] private AutoCompleteComboBoxModified scriptComboBox;
        [SerializeField] private Canvas canvas;
        
        public event Action<int, int> OnCueCardReordered;
        /// <summary>
        /// This reads assignedShip on every access, so it follows any reassignment.
        /// </summary>
        public int AssignedObjectId => assignedShip.Id;
        
        private void Awake()
        {
            scriptComboBox.OnItemSelected.AddListener(OnScriptSelected);
            cueCardList.OnElementDropped.AddListener(OnElementDisplacedTo);
            
            Signals.Get<ShipAssignedSignal>().AddListener(OnShipAssigned);
        }

        private void OnDestroy()
        {
            scriptComboBox.OnItemSelected.RemoveListener(OnScriptSelected);
            cueCardList.OnElementDropped.RemoveListener(OnElementDisplacedTo);
            
            Signals.Get<ShipAssignedSignal>().RemoveListener(OnShipAssigned);
        }
        
        private void Start()
        {
            PopulateScriptComboBox();
        }
        
        private void OnShipAssigned(int id)
        {
            // The name is read from assignedShip, not from the signal's id.
            shipName.SetText(assignedShip.Name);
        }

        private void OnElementDisplacedTo(ReorderableList.ReorderableListEventStruct data)
        {
            // Only the indices are reported. Neither the list UI nor cueCardListItems is reordered
            // here.
            OnCueCardReordered?.Invoke(data.FromIndex, data.ToIndex); 
        }
        
        internal void SetActiveScript(Script script)
        {
            scriptComboBox.SetValueWithoutNotify(script.label);
            // The combo box label is set first, then the list is rebuilt from the script's cue
            // cards.
            UpdateCueCardList(script);
        }
        
        private void UpdateCueCardList(Script script)
        {
            for (var i = 0; i < cueCardListItems.Count; i++)
            {
                // Unity's Destroy takes effect at the end of the frame, so old items briefly
                // coexist with the new ones.
                Destroy(cueCardListItems[i].gameObject);
            }
            cueCardListItems.Clear();
            
            foreach (var cueCard in script.cueCards)
            {
                // The prefab must carry a ScriptCueCardListItemUi component, because the result is
                // used directly.
                var listItemUi = Instantiate(cueCardListItemPrefab, cueCardListParent).GetComponent<ScriptCueCardListItemUi>();
                listItemUi.SetCue(cueCard, this, cueCardUi);
                cueCardListItems.Add(listItemUi);
            }
        }
        
        internal void OnCueCardPanelOpened(bool value)
        {
            // For example, opening a panel (true) disables drag and drop, and closing it (false)
            // enables them again.
            SetDragDroppable(!value);
        }
        
        private void SetDragDroppable(bool value)
        {
            cueCardList.IsDraggable = value;
            cueCardList.IsDropable = value;
        }
        
        /// <summary>
        /// Rebuilds the script combo-box options from the current <see cref="ScriptUtility" /> cache.
        /// Display label is the script name; the underlying id is resolved when the selection changes.
        /// </summary>
        private void PopulateScriptComboBox()
        {
            // The map is cleared first so labels from an earlier cache do not survive. If the
            // cache is empty or missing, the method returns and the combo options are left as they
            // were.
            _labelToId.Clear();

            // This yields null when there is no ScriptUtility instance, which the next check
            // treats like an empty cache.
            var scripts = ScriptUtility.Instance?.ScriptCache;
            if (scripts == null || scripts.Count == 0) return;

            foreach (var kvp in scripts)
            {
                var id = kvp.Key;
                var script = kvp.Value;
                if (script == null || string.IsNullOrEmpty(script.label)) continue;
                // If two scripts share a label, the later one wins the lookup.
                _labelToId[script.label] = id;
            }

            // The options follow the dictionary's key order, and duplicate labels appear only
            // once.
            var labels = new List<string>(_labelToId.Keys);
            scriptComboBox.SetAvailableOptions(labels);

            // Auto-select the first entry.
            if (labels.Count > 0)
            {
                scriptComboBox.SelectItemIndex(0);
            }
        }

        /// <summary>
        /// Invoked by <see cref="AutoCompleteComboBoxModified.OnItemSelected"/> when the player picks an entry
        /// from the dropdown. Resolves the label back to an id and activates that script.
        /// </summary>
        private void OnScriptSelected(string label)
        {
            if (string.IsNullOrEmpty(label)) return;
            // Text that matches no cached label, such as a partly typed entry, is ignored.
            if (!_labelToId.TryGetValue(label, out var scriptId)) return;

            // The script is fetched by id at selection time instead of being kept from
            // PopulateScriptComboBox.
            var script = ScriptUtility.Instance.GetScriptById(scriptId);
            if (script == null) return;

            SetActiveScript(script);
        }

        /// <summary>
        /// Reverse lookup from the script's human-readable label to its id used by <see cref="ScriptUtility"/>.
        /// Kept in sync with the combo-box options.
        /// </summary>
        private readonly Dictionary<string, string> _labelToId = new Dictionary<string, string>();
    }
}
