// Stand-in for UnityEngine.SceneManagement.Scene (Unity engine).
namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public string name { get; set; }
    }
}
