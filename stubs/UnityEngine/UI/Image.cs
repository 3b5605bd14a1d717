// Stand-in for UnityEngine.UI.Image (Unity UI): keeps its sprite, fill and display settings.
namespace UnityEngine.UI
{
    public partial class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        private Sprite m_Sprite;
        [SerializeField] private float m_FillAmount = 1f;

        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                m_Sprite = value;
                SetAllDirty();
            }
        }

        public float fillAmount
        {
            get => m_FillAmount;
            // Clamps to 0..1 as Unity does, but unlike Unity marks nothing dirty.
            set => m_FillAmount = value < 0f ? 0f : value > 1f ? 1f : value;
        }
    }
}
