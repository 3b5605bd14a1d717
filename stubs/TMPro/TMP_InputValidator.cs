// Stand-in for TMPro.TMP_InputValidator (TextMesh Pro): a custom check for each character typed into a TMP_InputField.
using UnityEngine;

namespace TMPro
{
    public abstract partial class TMP_InputValidator : ScriptableObject
    {
        public abstract char Validate(ref string text, ref int pos, char ch);
    }
}
