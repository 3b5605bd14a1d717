/*
 * Shows short-lived event messages for one assigned ship by moving ViewscreenEventHudUi items
 * between an inactive pool and an active stack. OnEventRegistered drops events that are for
 * another ship, arrive while display is off, have an empty value or fail the per-type filter.
 * AddEvent takes a pooled item, puts it first under activeEventUiParent and has every active item
 * tween to the slot that matches its sibling index. Items hand themselves back through
 * ReturnToPool, which hides them and refreshes the rest. The flightDirector flag picks the signal
 * pair in Awake and OnDestroy, so it must hold the same value for both.
 */
using System;
using System.Collections.Generic;
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Config;
using EditorAttributes;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.UI
{
    public class ViewscreenEventHudManager : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private bool flightDirector;
        [SerializeField] private bool display;
        [SerializeField] private RectTransform pooledPosition;
        [SerializeField] private Transform poolParent;
        [SerializeField] private Transform activeEventUiParent;

        /// <summary>
        /// Slot list for the stack: an item's sibling index picks its slot, and an item that
        /// finishes moving into the last slot is returned to the pool by ViewscreenEventHudUi.
        /// </summary>
        [SerializeField] private List<EventHudPosition> positions;
        public List<EventHudPosition> Positions => positions;
        [Serializable]
        public class EventHudPosition
        {
            public RectTransform rectTransform;
            [Range(0,1f)] public float alpha;
        }

        [Header("Settings")]
        [SerializeField, ReadOnly] private EventHudFilterConfig eventTypesToShow = new();

        [Space(10)]
        [SerializeField] private List<ViewscreenEventHudUi> pool;
        /// <summary>
        /// Items currently on screen, in the order they were added, not their stack order; the
        /// stack order comes from their sibling indexes under activeEventUiParent.
        /// </summary>
        [SerializeField, ReadOnly] private List<ViewscreenEventHudUi> activeEventUis;
        
        void Awake()
        {
            Signals.Get<OnEventRegisteredSignal>().AddListener(OnEventRegistered);

            if(flightDirector)
            {
                Signals.Get<ShowEventHudOnFdSensorsChangedSignal>().AddListener(OnShowHudChanged);
                Signals.Get<FdEventHudFilterJsonChangedSignal>().AddListener(OnFilterJsonChanged);
            }
            else
            {
                Signals.Get<ShowEventHudOnViewscreenChangedSignal>().AddListener(OnShowHudChanged);
                Signals.Get<ViewscreenEventHudFilterJsonChangedSignal>().AddListener(OnFilterJsonChanged);
            }
        }
        void OnDestroy()
        {
            Signals.Get<OnEventRegisteredSignal>().RemoveListener(OnEventRegistered);
            
            if(flightDirector)
            {
                Signals.Get<ShowEventHudOnFdSensorsChangedSignal>().RemoveListener(OnShowHudChanged);
                Signals.Get<FdEventHudFilterJsonChangedSignal>().RemoveListener(OnFilterJsonChanged);
            }
            else
            {
                Signals.Get<ShowEventHudOnViewscreenChangedSignal>().RemoveListener(OnShowHudChanged);
                Signals.Get<ViewscreenEventHudFilterJsonChangedSignal>().RemoveListener(OnFilterJsonChanged);
            }
        }
        
        void OnEventRegistered(int targetObjectId, string type, string value)
        {
            // display is toggled per ship by OnShowHudChanged, so events that arrive while it is
            // off are dropped, not stored for later.
            if(!display)
                return;
                
            if(targetObjectId != assignedShip.Id)
                return;
            
            if(string.IsNullOrEmpty(value))
                return;
            
            // A missing type is treated as "Info", which TypePassesFilter then matches against the
            // info flag.
            if(string.IsNullOrEmpty(type))
                type = "Info";

            if (!TypePassesFilter(type))
                return;
            
            AddEvent(type, value);
        }

        /// <summary>
        /// When the pool is empty the event is silently dropped; active items are not recycled to
        /// make room.
        /// </summary>
        [Button("Add Event")]
        void AddEvent(string type, string value)
        {
            if(pool.Count == 0)
                return;
            
            // Taking the last element means RemoveAt does not shift the rest of the list.
            var eventHudUi = pool[^1];
            pool.RemoveAt(pool.Count - 1);
            
            // Move from pool
            eventHudUi.transform.SetParent(activeEventUiParent);
            activeEventUis.Add(eventHudUi);
            // The new item starts at pooledPosition's local position and scale, so its first tween
            // runs from there into slot 0.
            MoveToPooledPosition(eventHudUi);

            eventHudUi.Populate(type, value);
            // As first sibling the new item gets index 0, and every older item's index rises by
            // one, pushing it one slot further down the stack.
            eventHudUi.transform.SetAsFirstSibling();
            eventHudUi.gameObject.SetActive(true);
            
            // Runs after SetActive(true) because RefreshSiblingIndex skips items that are not
            // active in the hierarchy.
            RefreshActiveEventUis();
        }

        internal void ReturnToPool(ViewscreenEventHudUi viewscreenEventHudUi)
        {
            // Called by the item itself, either when its lifetime fade ends or when it settles in
            // the last slot; the remaining items are then re-slotted by the refresh below.
            activeEventUis.Remove(viewscreenEventHudUi);
            pool.Add(viewscreenEventHudUi);
            viewscreenEventHudUi.transform.SetParent(poolParent);
            MoveToPooledPosition(viewscreenEventHudUi);
            viewscreenEventHudUi.gameObject.SetActive(false);
            
            RefreshActiveEventUis();
        }
        
        void RefreshActiveEventUis()
        {
            // Iterates a copy because RefreshSiblingIndex can call OnTransitionComplete at once,
            // which calls ReturnToPool and removes from activeEventUis during the loop.
            var activeEventUisClone = new List<ViewscreenEventHudUi>(activeEventUis);
            foreach (var eventHudUi in activeEventUisClone)
                eventHudUi.RefreshSiblingIndex();
        }
        
        void MoveToPooledPosition(ViewscreenEventHudUi viewscreenEventHudUi)
        {
            viewscreenEventHudUi.transform.localScale = pooledPosition.localScale;
            viewscreenEventHudUi.transform.localPosition = pooledPosition.localPosition;
        }

        void OnShowHudChanged(int targetObjectId, bool newValue)
        {
            if(targetObjectId != assignedShip.Id)
                return;
            
            // Only gates new events; items already on screen keep running their fade and moves.
            display = newValue;
        }
        
        /// <summary>
        /// Receives a JSON-encoded EventHudFilterConfig and updates eventTypesToShow.
        /// </summary>
        void OnFilterJsonChanged(int targetObjectId, string json)
        {
            if(targetObjectId != assignedShip.Id)
                return;

            // On a parse failure the previous filter stays in force and the JSON is logged.
            if(JsonHelper.TryDeserializeObject(json, out EventHudFilterConfig config))
                eventTypesToShow = config;
            else
                Debug.LogError($"[ViewscreenEventHudManager] Failed to parse EventHudFilterConfig: {json}");
        }

        /// <summary>
        /// Returns true when the given event-type string corresponds to a category
        /// that is enabled in <see cref="eventTypesToShow"/>.
        /// </summary>
        bool TypePassesFilter(string type)
        {
            // Compare case-insensitively so "Info", "info", etc. all work.
            type = type.ToLowerInvariant();

            // Each category counts only when its flag is on and the name matches ignoring case, so
            // "FailedCondition" matches failedCondition; any type not in this list, such as
            // "notice", returns false and is never shown.
            if ((eventTypesToShow.info          && string.Equals(type, "info",          StringComparison.OrdinalIgnoreCase)) ||
                (eventTypesToShow.misc          && string.Equals(type, "misc",          StringComparison.OrdinalIgnoreCase)) ||
                (eventTypesToShow.admin         && string.Equals(type, "admin",         StringComparison.OrdinalIgnoreCase)) ||
                (eventTypesToShow.failedCondition && string.Equals(type, "failedCondition", StringComparison.OrdinalIgnoreCase)) ||
                (eventTypesToShow.attention     && string.Equals(type, "attention",     StringComparison.OrdinalIgnoreCase)) ||
                (eventTypesToShow.warning       && string.Equals(type, "warning",       StringComparison.OrdinalIgnoreCase)) ||
                (eventTypesToShow.alert         && string.Equals(type, "alert",         StringComparison.OrdinalIgnoreCase)) ||
                (eventTypesToShow.combat        && string.Equals(type, "combat",        StringComparison.OrdinalIgnoreCase)) ||
                (eventTypesToShow.firing        && string.Equals(type, "firing",        StringComparison.OrdinalIgnoreCase)) ||
                (eventTypesToShow.special       && string.Equals(type, "special",       StringComparison.OrdinalIgnoreCase)) ||
                (eventTypesToShow.good          && string.Equals(type, "good",          StringComparison.OrdinalIgnoreCase)) ||
                (eventTypesToShow.bad           && string.Equals(type, "bad",           StringComparison.OrdinalIgnoreCase)) ||
                (eventTypesToShow.damage        && string.Equals(type, "damage",        StringComparison.OrdinalIgnoreCase)) ||
                (eventTypesToShow.repairs       && string.Equals(type, "repairs",       StringComparison.OrdinalIgnoreCase)) ||
                (eventTypesToShow.deepScan      && string.Equals(type, "deepScan",      StringComparison.OrdinalIgnoreCase)) ||
                (eventTypesToShow.tractorBeam   && string.Equals(type, "tractorBeam",   StringComparison.OrdinalIgnoreCase)) ||
                (eventTypesToShow.poweredDown   && string.Equals(type, "poweredDown",   StringComparison.OrdinalIgnoreCase)) ||
                (eventTypesToShow.poweredUp     && string.Equals(type, "poweredUp",     StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            return false;
        }
    }
}
