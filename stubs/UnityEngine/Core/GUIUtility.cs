// Stand-in for UnityEngine.GUIUtility and UnityEngine.Caching (Unity engine): a clipboard held in memory; no asset-bundle cache.
namespace UnityEngine
{
    public partial class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static partial class Caching
    {
        public static bool ClearCache() => true;
    }
}
