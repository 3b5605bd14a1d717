// Stand-in for EditorAttributes.ReadOnlyAttribute (EditorAttributes): inspector-only marker, no behaviour.
using System;

namespace EditorAttributes
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public partial class ReadOnlyAttribute : Attribute
    {
    }
}
