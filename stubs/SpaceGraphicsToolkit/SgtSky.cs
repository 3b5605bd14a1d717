// Stand-in for SpaceGraphicsToolkit.Sky.SgtSky (Space Graphics Toolkit): holds the atmosphere sizes; no rendering.
using UnityEngine;

namespace SpaceGraphicsToolkit.Sky
{
    public partial class SgtSky : MonoBehaviour
    {
        public float Height { get; set; } = 0.1f;
        public float InnerMeshRadius { get; set; } = 1f;

        public void MarkLutDirty()
        {
        }
    }
}
