// Stand-in for SpaceGraphicsToolkit.Ocean.SgtOcean (Space Graphics Toolkit): holds the ocean radius; no rendering.
using UnityEngine;

namespace SpaceGraphicsToolkit.Ocean
{
    public partial class SgtOcean : MonoBehaviour
    {
        public float Radius { get; set; } = 1f;
    }
}
