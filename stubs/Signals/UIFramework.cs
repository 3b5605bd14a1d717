// Stand-in for the deVoid.UIFramework namespace (deVoid UI Framework): imported by one file that uses none of its types.
namespace deVoid.UIFramework
{
    internal static partial class UIFrameworkNamespace
    {
    }
}
