// Stand-in for SpaceGraphicsToolkit.Cloud.SgtCloud (Space Graphics Toolkit): holds the cloud layer radii; no rendering.
using UnityEngine;

namespace SpaceGraphicsToolkit.Cloud
{
    public partial class SgtCloud : MonoBehaviour
    {
        public float InnerRadius { get; set; } = 1f;
        public float OuterRadius { get; set; } = 1.1f;
    }
}
