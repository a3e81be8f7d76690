// GameManager's scene, with its own device and server links: GameManager on "GameManager", a generated 2 km loop,
// the loading pane and ring, the race HUD, the rider progress bar (RankUserProgress), the character controller and
// the close button.
using UnityEngine;
using static Host.Pieces;

namespace Host
{
    static class GameBuilder
    {
        public static void Build()
        {
            Transform route = Track(2000f);
            // The ring comes before the scene's script, so that its Start (which zeroes it) runs first.
            Transform canvas = Canvas();
            RectTransform loading = LoadingPane(canvas);
            GameManager game = Obj("GameManager", null, typeof(GameManager)).GetComponent<GameManager>();
            Wire(game, RaceHud(canvas));
            game.loading = loading;
            game.loadingBar = loading.Find("ProgressRadialHollow");
            game._wayPointManager = route;
            game.ccTransform = Obj("CharacterController", null, typeof(CharacterController)).transform;
            game.rankUserPositionBar = UI("RankUserPositionBar", canvas, typeof(LineRenderer), typeof(RankUserProgress));
            Btn("CloseButton", canvas, "退出", game.closeMe);
            game.clientIP = Settings.DeviceHost;
            game.serverIP = Settings.ServerHost;
        }
    }
}
