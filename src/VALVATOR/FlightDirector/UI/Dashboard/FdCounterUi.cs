/*
 * Keeps a fixed pool of counter rows in step with counter signals. A changed counter updates its
 * own row or takes the first free one. A removed counter hides its row and returns it to the pool.
 * The placeholder saying there are no counters is visible at start and again whenever the last
 * active row is removed.
 */
using System.Collections.Generic;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using deVoid.Utils;
using EditorAttributes;
using UnityEngine;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
  public class FdCounterUi : MonoBehaviour
  {
    [SerializeField] private List<FdCounterListItemUi> listItems;
    [SerializeField] private GameObject noCountersInfo;

    /// <summary>
    /// Rows not bound to a counter; they are taken from the front and returned at the back.
    /// </summary>
    private readonly List<FdCounterListItemUi> _availableItems = new();

    /// <summary>
    /// Maps each counter id to the row currently showing it.
    /// </summary>
    private readonly Dictionary<string, FdCounterListItemUi> _activeItems = new();

    private void Awake()
    {
      _availableItems.AddRange(listItems);

      foreach (var item in _availableItems)
      {
        item.Hide();
      }

      noCountersInfo.SetActive(true);

      Signals.Get<CounterChangedSignal>().AddListener(OnCounterChanged);
      Signals.Get<CounterRemovedSignal>().AddListener(OnCounterRemoved);
    }

    private void OnDestroy()
    {
      Signals.Get<CounterChangedSignal>().RemoveListener(OnCounterChanged);
      Signals.Get<CounterRemovedSignal>().RemoveListener(OnCounterRemoved);
    }

    private void OnCounterChanged(string id, int value)
    {
      noCountersInfo.SetActive(false);

      if (_activeItems.TryGetValue(id, out var existingItem))
      {
        existingItem.Populate(id, value);
        return;
      }

      // When every row is in use, the counter is logged and not shown; a later change signal for
      // it tries again.
      if (_availableItems.Count == 0)
      {
        Debug.LogWarning($"No available list items to display counter {id}");
        return;
      }

      var nextListItem = _availableItems[0];
      _availableItems.RemoveAt(0);

      nextListItem.Populate(id, value);
      _activeItems.Add(id, nextListItem);
    }

    private void OnCounterRemoved(string id)
    {
      // Unknown ids, including counters that never got a row, are ignored.
      if (!_activeItems.TryGetValue(id, out var itemToRemove))
      {
        return;
      }

      itemToRemove.Hide();
      _activeItems.Remove(id);
      _availableItems.Add(itemToRemove);

      if (_activeItems.Count == 0)
      {
        noCountersInfo.SetActive(true);
      }
    }
  }
}
