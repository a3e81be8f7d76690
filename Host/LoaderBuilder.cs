// The course loader: CMDReadScene with its download ring, its looping loading ring and text, and an exit button.
using ProgressBar;
using UnityEngine;
using UnityEngine.UI;
using static Host.Pieces;

namespace Host
{
    static class LoaderBuilder
    {
        public static void Build()
        {
            Transform canvas = Canvas();
            CMDReadScene loader = Obj("CMDReadScene", null, typeof(CMDReadScene)).GetComponent<CMDReadScene>();
            Btn("ExitButton", canvas, "退出", loader.ExitGame);
            Set(loader, "progressRadialBehaviour", Ring("DownloadProgress", canvas),
                "sceneLoadingRadialBehaviour", Ring("SceneLoadingProgress", canvas),
                "sceneLoadingText", Label("SceneLoadingText", canvas, "正在加载场景...").GetComponent<Text>(),
                "webHost", Settings.WebHost);
        }
    }
}
