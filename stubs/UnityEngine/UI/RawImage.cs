// Stand-in for UnityEngine.UI.RawImage (Unity UI): keeps its texture and UV rectangle.
namespace UnityEngine.UI
{
    public partial class RawImage : MaskableGraphic
    {
        private Texture m_Texture;

        public Texture texture
        {
            get => m_Texture;
            set
            {
                m_Texture = value;
                SetAllDirty();
            }
        }

        [field: SerializeField] public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}
