// Stand-in for UnityEngine.CanvasGroup (Unity UI module): alpha and the interactable / raycast switches of a UI subtree.
namespace UnityEngine
{
    public sealed partial class CanvasGroup : Behaviour
    {
        private float _alpha = 1f;

        public float alpha
        {
            get => _alpha;
            set => _alpha = value < 0f ? 0f : value > 1f ? 1f : value;
        }

        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; }
    }
}
