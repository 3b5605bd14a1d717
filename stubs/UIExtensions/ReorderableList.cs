// Stand-in for UnityEngine.UI.Extensions.ReorderableList (Unity UI Extensions): its drag switches and the drop event.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI.Extensions
{
    public partial class ReorderableList : UIBehaviour
    {
        [Serializable]
        public partial struct ReorderableListEventStruct
        {
            /// <summary>
            /// Unlike Unity UI Extensions, this struct lacks the dropped object and the source
            /// list.
            /// </summary>
            public int FromIndex;
            public int ToIndex;
            public ReorderableList ToList;
        }

        [Serializable]
        public partial class ReorderableListHandler : UnityEvent<ReorderableListEventStruct>
        {
        }

        public bool IsDraggable = true;
        public bool IsDropable = true;
        public ReorderableListHandler OnElementDropped = new ReorderableListHandler();
    }
}
