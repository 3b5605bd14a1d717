// Stand-in for UnityEngine.LayerMask (Unity engine): a bit mask of layers, convertible to and from int.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
    }
}
