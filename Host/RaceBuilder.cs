// RaceManager's race scene (opened by the lobby in the older flow): RaceManager and SplineInterpolator on
// "GameManager", a generated 2 km loop, the race HUD, the "heart" and "pasheng" texts and the close button.
using RacingGameKit;
using UnityEngine;
using static Host.Pieces;

namespace Host
{
    static class RaceBuilder
    {
        public static void Build()
        {
            Track(2000f);
            Transform canvas = Canvas();
            RaceManager race = Obj("GameManager", null, typeof(SplineInterpolator), typeof(RaceManager)).GetComponent<RaceManager>();
            Hud hud = RaceHud(canvas);
            Wire(race, hud);
            Label("heart", hud.gameInfoPanel, "0");
            Label("pasheng", hud.gameInfoPanel, "0");
            Btn("CloseButton", canvas, "退出", race.closeMe);
        }
    }
}
