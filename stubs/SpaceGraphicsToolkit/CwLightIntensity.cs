// Stand-in for CW.Common.CwLightIntensity (CW Common, Space Graphics Toolkit): holds the light intensity used under URP.
using UnityEngine;

namespace CW.Common
{
    public partial class CwLightIntensity : MonoBehaviour
    {
        public float IntensityInURP { get; set; } = 1f;
    }
}
