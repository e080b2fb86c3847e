// Stand-in for Unity's scene management. The code names the namespace and calls nothing in it;
// the stand-in has one scene, which is never unloaded.
namespace UnityEngine.SceneManagement
{
    internal class SceneManager
    {
    }
}
