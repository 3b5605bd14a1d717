// Stand-in for TMPro.TextMeshProUGUI (TextMesh Pro): a UI text component.
namespace TMPro
{
    public partial class TextMeshProUGUI : TMP_Text
    {
    }
}
