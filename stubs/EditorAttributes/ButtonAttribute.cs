// Stand-in for EditorAttributes.ButtonAttribute (EditorAttributes): inspector button on a method, no behaviour.
using System;

namespace EditorAttributes
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public partial class ButtonAttribute : Attribute
    {
        public ButtonAttribute(string buttonLabel = "", float buttonHeight = 18f, bool isRepetable = false, bool serializeParameters = true)
        {
        }
    }
}
