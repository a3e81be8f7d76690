// A course (Course1, Course2, ...): MatchScene and SplineInterpolator on "GameManager", a generated loop (Course<n> is
// 1000 + 1000 n metres long), the race HUD, the dashboard, the miles graph, the role selector, the start and restart
// buttons, the network, close and info dialogs, the loading pane and the result dialog template.
using System.Text.RegularExpressions;
using RacingGameKit;
using UnityEngine;
using static Host.Pieces;

namespace Host
{
    static class CourseBuilder
    {
        public static void Build(string name)
        {
            Match number = Regex.Match(name, "[0-9]+$");
            Transform route = Track(1000f + 1000f * (number.Success ? int.Parse(number.Value) : 1));
            Transform start = GameObject.Find("SpawnPoints").transform.GetChild(0);

            // The ring comes before the scene's script, so that its Start (which zeroes it) runs first.
            Transform canvas = Canvas();
            RectTransform loading = LoadingPane(canvas);
            MatchScene scene = Obj("GameManager", null, typeof(SplineInterpolator), typeof(MatchScene)).GetComponent<MatchScene>();
            Hud hud = RaceHud(canvas);
            Wire(scene, hud);

            RectTransform info = (RectTransform)hud.gameInfoPanel;
            RectTransform timeRemind = Label("MatchTimeRemind", info);
            Label("RankTitleText", info);
            RectTransform power = Label("Power", info, "0");
            RectTransform graph = UI("MilesGraph", info, typeof(WMG_Axis_Graph));
            Picture("CurrentPlayerBeacon", graph);
            Picture("Background", graph);

            RectTransform roleSelector = Hidden(Picture("RoleSelector", canvas));
            Btn("RacerButton", roleSelector, "骑手", scene.EntryWithRacer);
            Btn("ObserverButton", roleSelector, "观众", scene.EntryWithOb);
            RectTransform startButton = Hidden(Btn("StartGameButton", canvas, "开始比赛", scene.StartGameAction));
            RectTransform restartButton = Hidden(Btn("RestartGameButton", canvas, "重新开始", scene.RestartGame));
            RectTransform network = Hidden(Picture("NetworkDialog", canvas));
            Label("Text", network, "网络连接已断开");
            Btn("ReconnectButton", network, "重新连接", scene.reconnect);
            Btn("QuitButton", network, "退出", scene.closeAppWithoutNetwork);
            RectTransform close = Hidden(Picture("CloseDialog", canvas));
            Label("Text", close, "确定退出比赛吗？");
            Btn("CancelButton", close, "取消", scene.cancleCloseApp);
            Btn("ExitButton", close, "退出", scene.CloseAppAction);

            Set(scene, "playersContainer", Obj("Players", null),
                "powerObj", power, "MatchTimeRemind", timeRemind, "StartTimer", hud.startTimer,
                "LoadingPane", loading, "infoDialog", InfoDialog(canvas), "roleSelector", roleSelector,
                "startGameBtn", startButton, "reStartGameBtn", restartButton,
                "networkDialog", network.gameObject, "closeDialog", close.gameObject,
                "dashboardTransform", Dashboard(canvas), "gameOverPrefab", ResultDialog().gameObject,
                "StartPoint", route.GetChild(0).gameObject, "FinishPoint", Obj("FinishPoint", null, route.GetChild(0).position),
                "singlePlayerPosition", start.position, "singlePlayerRotation", start.rotation,
                "clientIP", Settings.DeviceHost, "serverIP", Settings.ServerHost, "webHost", Settings.WebHost);
        }

        // The head dashboard: power, heart, cadence, speed, altitude, slope, distance, time and the exit button.
        static Transform Dashboard(Transform canvas)
        {
            RectTransform board = Picture("Dashboard", canvas);
            HeadDashboard script = board.gameObject.AddComponent<HeadDashboard>();
            Set(script, "powerGO", Label("Power", board, "0").gameObject, "heartRateGO", Label("HeartRate", board, "0").gameObject,
                "cadGO", Label("Cadence", board, "0").gameObject, "speedGO", Label("Speed", board, "0").gameObject,
                "altitudeGO", Label("Altitude", board, "0").gameObject, "slopeGO", Label("Slope", board, "0%").gameObject,
                "distanceGO", Label("Distance", board, "0.00km").gameObject, "timerGO", Label("Timer", board, "00:00:00").gameObject,
                "exitBtnGO", Btn("ExitButton", board, "退出", null).gameObject);
            return board;
        }

        // The result dialog template: name, rank, time and distance (each a text under a title), the eight figures,
        // exit, restart and cancel, the rank list and the speed, cadence, power and heart charts.
        static RectTransform ResultDialog()
        {
            RectTransform dialog = Prefab(Picture("GameResultDialog", null));
            GameResultDialog script = dialog.gameObject.AddComponent<GameResultDialog>();
            RectTransform time = Label("RaceTimeTitle", dialog, "用时");
            Label("RaceTime", time);
            RectTransform distance = Label("DistanceTitle", dialog, "距离");
            Label("Distance", distance);
            RectTransform list = Grid("RankList", dialog);
            list.gameObject.AddComponent<TopRankControl>().rankItemPrefab = TopRankItem();
            Set(script, "titleTransform", Label("Title", dialog), "listTitleTransform", Label("ListTitle", dialog),
                "usernameTransform", Label("UserName", dialog), "rankTransform", Label("Rank", dialog),
                "raceTimeTransform", time, "distanceTransform", distance,
                "maxSpeedTransform", Label("MaxSpeed", dialog), "avgSpeedTransform", Label("AvgSpeed", dialog),
                "maxCadTransform", Label("MaxCad", dialog), "avgCadTransform", Label("AvgCad", dialog),
                "maxPowerTransform", Label("MaxPower", dialog), "avgPowerTransform", Label("AvgPower", dialog),
                "maxHeartRatingTransform", Label("MaxHeart", dialog), "avgHeartRatingTransform", Label("AvgHeart", dialog),
                "exitBtnTransform", Btn("ExitButton", dialog, "离开比赛", null),
                "restartGameTransform", Btn("RestartButton", dialog, "重新开始", null),
                "cancelTransform", Btn("CancelButton", dialog, "取消", null),
                "rankListTransform", list,
                "speedChartTransform", Chart("SpeedChart", dialog), "cadChartTransform", Chart("CadChart", dialog),
                "powerChartTransform", Chart("PowerChart", dialog), "heartChartTransform", Chart("HeartChart", dialog));
            return dialog;
        }

        static RectTransform Chart(string name, Transform parent)
        {
            RectTransform chart = UI(name, parent, typeof(WMG_Axis_Graph));
            Picture("Background", chart);
            return chart;
        }
    }
}
