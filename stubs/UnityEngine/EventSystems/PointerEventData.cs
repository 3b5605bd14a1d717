// Stand-in for UnityEngine.EventSystems.BaseEventData / PointerEventData (Unity UI): the data handed to event handlers.
namespace UnityEngine.EventSystems
{
    public partial class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        /// <summary>
        /// These have no setter here and stay at their defaults, while Unity lets them be set.
        /// </summary>
        public Vector2 scrollDelta { get; }
        public int clickCount { get; }
        public Camera pressEventCamera { get; }
        public Camera enterEventCamera { get; }
    }
}
