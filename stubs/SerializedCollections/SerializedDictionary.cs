// Stand-in for AYellowpaper.SerializedCollections.SerializedDictionary<K,V> (Serialized Dictionary): a Dictionary<K,V>.
using System;
using System.Collections.Generic;

namespace AYellowpaper.SerializedCollections
{
    [Serializable]
    public partial class SerializedDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}
