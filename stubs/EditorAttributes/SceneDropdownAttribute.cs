// Stand-in for EditorAttributes.SceneDropdownAttribute (EditorAttributes): inspector scene picker on a field, no behaviour.
using System;

namespace EditorAttributes
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public partial class SceneDropdownAttribute : Attribute
    {
    }
}
