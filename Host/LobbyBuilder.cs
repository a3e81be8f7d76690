// The lobby: ReadyScene with its loading pane and ring, the waiting list (PlayerListController and its PlayerItem
// row), the match title, start time and map, the bulletin "BulletIn", and the start and close buttons.
using UnityEngine;
using static Host.Pieces;

namespace Host
{
    static class LobbyBuilder
    {
        public static void Build()
        {
            // The ring comes before the scene's script, so that its Start (which zeroes it) runs first.
            Transform canvas = Canvas();
            RectTransform loading = LoadingPane(canvas);
            ReadyScene lobby = Obj("ReadyScene", null, typeof(ReadyScene)).GetComponent<ReadyScene>();

            RectTransform row = Prefab(UI("PlayerItem", null));
            PlayerItem item = row.gameObject.AddComponent<PlayerItem>();
            item.nameObject = Label("Name", row);
            item.levelObject = Label("Level", row);
            item.avatarObject = Picture("Avatar", row);
            RectTransform list = Grid("PlayerList", canvas);
            list.gameObject.AddComponent<PlayerListController>().itemPrefab = row;

            lobby.playerListPanel = list;
            lobby.matchTitleObj = Label("MatchTitle", canvas);
            lobby.matchBeginObj = Label("MatchBegin", canvas);
            lobby.mapObj = Picture("Map", canvas);
            Label("BulletIn", canvas);
            Btn("StartButton", canvas, "开始比赛", lobby.startGame);
            Btn("CloseButton", canvas, "关闭", lobby.closeMe);
            lobby.loading = loading;
            lobby.loadingBar = loading.Find("ProgressRadialHollow");
            Set(lobby, "clientIP", Settings.DeviceHost, "serverIP", Settings.ServerHost, "webHost", Settings.WebHost);
        }
    }
}
