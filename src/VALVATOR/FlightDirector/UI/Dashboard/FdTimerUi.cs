/*
 * Runs the timer panel for one assigned ship: a fixed pool of row widgets is shown or hidden as
 * timer signals arrive, and a form creates new timers. Both signal handlers drop signals meant for
 * other ships and move rows between a free list and an id-keyed map, so a timer id has at most one
 * row. The create button checks the form and sends a SetTimer cue. The browse button opens a file
 * picker, and the chosen cue card file fills the cue card id field.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using VALVATOR.Config;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using deVoid.Utils;
using SFB;
using Template.Scripts.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdTimerUi : MonoBehaviour
    {
        [SerializeField] protected CoreTypes.AssignedShip assignedShip;
        [SerializeField] private TMP_InputField idEntryField;
        [SerializeField] private TMP_InputField minutesEntryField;
        [SerializeField] private TMP_InputField secondsEntryField;
        [SerializeField] private TMP_InputField cueCardIdEntryField;
        [SerializeField] private Button browseButton;
        [SerializeField] private Button createTimerButton;
        [SerializeField] private List<FdTimerListItemUi> listItems;
        
        /// <summary>
        /// Rows free for new timers; a row moves between this list and _activeItems as timers
        /// appear and disappear.
        /// </summary>
        private readonly List<FdTimerListItemUi> _availableItems = new();
        private readonly Dictionary<string, FdTimerListItemUi> _activeItems = new();
        private readonly string[] _cueCardExtensions = { "json" };
        
        private void Awake()
        {
            // Every row starts hidden and free, and becomes visible only through Populate.
            _availableItems.AddRange(listItems);
            foreach (var item in _availableItems)
            {
                item.Hide();
            }
            browseButton.onClick.AddListener(OnBrowseButton);
            createTimerButton.onClick.AddListener(OnCreateTimerButton);
            
            Signals.Get<TimerChangedSignal>().AddListener(OnTimerChanged);
            Signals.Get<TimerRemovedSignal>().AddListener(OnTimerRemoved);
        }

        private void OnDestroy()
        {
            browseButton.onClick.RemoveListener(OnBrowseButton);
            createTimerButton.onClick.RemoveListener(OnCreateTimerButton);
            
            Signals.Get<TimerChangedSignal>().RemoveListener(OnTimerChanged);
            Signals.Get<TimerRemovedSignal>().RemoveListener(OnTimerRemoved);
        }
        
        private void OnTimerChanged(int targetObjectId, (string id, int secondsRemaining, bool running) timerData)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }
            // A known timer id reuses its row, so repeated updates only refresh its text and
            // toggles.
            if (_activeItems.TryGetValue(timerData.id, out var item))
            {
                item.Populate(assignedShip.Id, timerData.id, timerData.secondsRemaining, timerData.running);
                return;
            }
            
            // When the pool is used up the timer is not shown; its id is not added to the map, so
            // a later change signal for it tries again.
            if (_availableItems.Count == 0)
            {
                Debug.LogWarning("No available list items to display timer " + timerData.id);
                return;
            }
            
            // Rows are taken from the front and freed rows go to the end, so the pool is used in
            // order.
            item = _availableItems[0];
            _availableItems.RemoveAt(0);
            item.Populate(assignedShip.Id, timerData.id, timerData.secondsRemaining, timerData.running);
            _activeItems.Add(timerData.id, item);
        }
        
        private void OnTimerRemoved(int targetObjectId, string id)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }
            if (!_activeItems.TryGetValue(id, out var item))
            {
                return;
            }
            item.Hide();
            _activeItems.Remove(id);
            _availableItems.Add(item);
        }
        
        private void OnCreateTimerButton()
        {
            if (string.IsNullOrWhiteSpace(idEntryField.text))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(cueCardIdEntryField.text))
            {
                return;
            }
            
            const NumberStyles numberStyle = NumberStyles.Integer |
                                             NumberStyles.AllowThousands |
                                             NumberStyles.AllowLeadingSign;
            // Tries the current culture, then the invariant culture; text that fails both,
            // including an empty field, becomes 0.
            if (!int.TryParse(minutesEntryField.text, numberStyle, CultureInfo.CurrentCulture, out var minutes) &&
                !int.TryParse(minutesEntryField.text, numberStyle, CultureInfo.InvariantCulture, out minutes))
            {
                minutes = 0;
            }
            if (!int.TryParse(secondsEntryField.text, numberStyle, CultureInfo.CurrentCulture, out var seconds) &&
                !int.TryParse(secondsEntryField.text, numberStyle, CultureInfo.InvariantCulture, out seconds))
            {
                seconds = 0;
            }
            // The two fields are combined, e.g. 1 minute and -30 seconds gives 30 and passes,
            // while 0 and 0 or 0 and -5 are rejected and the form is kept.
            if (minutes * 60 + seconds <= 0)
            {
                return;
            }
            
            Cue.CreateAndExecute("Scripts.SetTimer", new
            {
                id = idEntryField.text,
                minutes = minutes,
                seconds = seconds,
                cueCardId = cueCardIdEntryField.text,
            }, assignedShip.Id);
            
            // Fields are cleared only after a cue was sent, so rejected input stays for editing.
            idEntryField.text = string.Empty;
            minutesEntryField.text = string.Empty;
            secondsEntryField.text = string.Empty;
            cueCardIdEntryField.text = string.Empty;
        }
        
        private void OnBrowseButton()
        {
            var extensions = new[]
            {
                new ExtensionFilter("Cue Card", _cueCardExtensions)
            };
            var directory = Path.Combine(ConfigManager.ContentPackPath, "Scripting", "CueCards");
            
            // The picker opens in the content pack's cue card folder, allows one file, and passes
            // its result to ProcessCueCardPaths in a callback.
            StandaloneFileBrowser.OpenFilePanelAsync("Select Cue Card", directory, extensions, false, paths =>
            {
                ProcessCueCardPaths(paths, directory);
            });
        }
        
        private void ProcessCueCardPaths(string[] inputPaths, string directory)
        {
            // An empty array means no selection; otherwise only the first path is used.
            if (inputPaths.Length == 0)
            {
                return;
            }
            var fileReference = inputPaths[0];
            
            if (!FileUtilities.TryReadFromFile(fileReference, out var cueCardJson))
            {
                Debug.LogError($"[{nameof(FdTimerUi)}] Failed to read Cue Card data from file: {fileReference}.");
                return;
            }
            
            if (!JsonHelper.TryDeserializeObject(cueCardJson, out MultipurposeStringIdCue cueData))
            {
                Debug.LogError($"[{nameof(FdTimerUi)}] Failed to parse Cue Card data from file: {fileReference}.");
                return;
            }
            
            // Writes the card's id into the field without raising change events; only this id
            // later goes out in the SetTimer cue.
            cueCardIdEntryField.SetTextWithoutNotify(cueData.id);
        }
    }
}
