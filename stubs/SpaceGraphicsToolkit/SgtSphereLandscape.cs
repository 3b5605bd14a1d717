// Stand-in for SpaceGraphicsToolkit.Landscape.SgtSphereLandscape (Space Graphics Toolkit): holds the planet radius; no mesh.
using UnityEngine;

namespace SpaceGraphicsToolkit.Landscape
{
    public partial class SgtSphereLandscape : MonoBehaviour
    {
        public float Radius { get; set; } = 1f;

        public void MarkForRebuild()
        {
        }
    }
}
