// Stand-in for UnityEngine.UI.RawImage (Unity UI): keeps its texture.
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
    }
}
