// Stands in for the engine's SceneManager and Scene: scenes by build index or name from the start's build list or
// from a loaded AssetBundle (another name loads nothing and logs an error); a load happens at the end of the frame.
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() { return new Scene { buildIndex = Player.sceneIndex, name = Player.sceneName }; }

        public static void LoadScene(int sceneBuildIndex) { Player.RequestScene(Player.buildList[sceneBuildIndex], null); }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) { return LoadSceneAsync(Player.buildList[sceneBuildIndex]); }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            if (!Player.buildList.Contains(sceneName) && !AssetBundle.GetAllLoadedAssetBundles().Any(b => b.GetAllScenePaths().Contains(sceneName))) {
                Debug.Log("Error: scene '" + sceneName + "' is neither in the build list nor in a loaded AssetBundle.");
                return null;
            }
            AsyncOperation op = new AsyncOperation();
            Player.RequestScene(sceneName, op);
            return op;
        }
    }
}
