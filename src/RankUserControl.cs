/*
 * Keeps a ranking list of player rows under this RectTransform. addItem creates a row from the
 * prefab, fills in its name, device tags and distance, and appends it to playerList.
 * updateDistance sorts the list by descending distance and sets updateRank. The next FixedUpdate
 * then rewrites each row's distance text and background and stacks the rows top-down, cellHeight
 * apart. CurrentPlayer only moves the isMe flag, which shows on the next layout pass.
 */
using System;
using System.Collections.Generic;
using EvdeDor.Entites;
using DataSerialization;
using UnityEngine.UI;
using EvdeDor.API;
using UnityEngine;
using UnityEngine.EventSystems;

public class RankUserControl : MonoBehaviour
{
    /// <summary>
    /// The list order is the display order: FixedUpdate places index 0 at the top.
    /// </summary>
    public List<GamePlayer> playerList = new List<GamePlayer>();

    /// <summary>
    /// 左侧滚动框内容（栅格样式负责上下滚动）
    /// </summary>
    public RectTransform rankUserItemPrefab;

    /// <summary>
    /// Set by updateDistance and cleared by FixedUpdate after one layout pass.
    /// </summary>
    public bool updateRank = false;

    /// <summary>
    /// Set when some player has a smaller distance than a player after it. It stays true until
    /// FixedUpdate clears it, so repeated updateDistance calls before then sort again.
    /// </summary>
    bool resort;

    GridLayoutGroup grid;
    RectTransform rectTransform;

    private float timer = 1.0f;
    private float cellHeight = 34.0f;
	
	void Awake(){
        grid = this.gameObject.GetComponent<GridLayoutGroup>();
        rectTransform = this.gameObject.GetComponent<RectTransform>();
        // The row pitch is the grid cell height plus 5. For example, a 30-unit cell gives 35,
        // which puts the third row at y = -70.
        cellHeight = grid.cellSize.y + 5.0f;

    }

    void Update()
    {
    }

    void FixedUpdate()
    {
        if (updateRank)
        {
            float py = 0.0f;
            int index = 0;
            foreach (var a in playerList)
            {
                var item = a.transform.GetComponent<RankUserItem>();
                // Distances below 1000 are shown in metres, otherwise in km. For example, 1534.2
                // becomes 1.5342, and "{0:###.##}" renders it as "1.53km"; 250.456 renders as
                // "250.46m".
                if(item.user.distance < 1000.0f)
                {
                    float md = item.user.distance;
                    // Handled on its own because "###.##" renders zero as an empty string.
                    if (md <= 0.0f)
                    {
                        item.kmText.text = String.Format("0m");
                    }
                    else
                        item.kmText.text = String.Format("{0:###.##}m", md);
                }
                else
                {
                    float km = item.user.distance / 1000.0f;
                    item.kmText.text = String.Format("{0:###.##}km", km);
                }
                
                if (a.isMe == false)
                {
                    // Backgrounds alternate by index, and the index counts every row, including
                    // the player's own.
                    if (index % 2 == 0)
                    {
                        item.backgroundImage.sprite = UnityEngine.Resources.Load<Sprite>("image_right2");
                    }
                    else
                    {
                        item.backgroundImage.sprite = UnityEngine.Resources.Load<Sprite>("image_right3");
                    }
                }
                else
                {
                    item.backgroundImage.sprite
                    = UnityEngine.Resources.Load<Sprite>("image_player");
                }
                ((RectTransform)a.transform).anchoredPosition = new Vector2(0, -py);
                py += cellHeight;
                index++;

            }
            updateRank = false;
            resort = false;
        }
    }

    public void addItem(RankUser user, bool isMe, MatchScene scene)
    {
        if (user == null) return;
        RectTransform itemTransform = Instantiate(rankUserItemPrefab);
        itemTransform.SetParent(this.transform, false);
        // Vector2.up is (0,1), the top-left corner, so anchoredPosition is measured from the
        // content's top edge.
        itemTransform.anchorMax = Vector2.up;
        itemTransform.anchorMin = Vector2.up;
        itemTransform.pivot = Vector2.up;
        itemTransform.localScale = Vector3.one;
        itemTransform.localPosition = Vector3.zero;
        GamePlayer player = new GamePlayer();
        player.transform = itemTransform;
        player.user = user;
        player.isMe = isMe;
        playerList.Add(player);

        if (user != null)
        {
            var item = itemTransform.GetComponent<RankUserItem>();

            item.popComps();

            string bikeType = string.Empty;
            string linkType = string.Empty;
            // For each of bikeType and linkType, the last matching device in the array wins.
            if (user.devices != null)
            {
                for (int j = 0; j < user.devices.Length; j++)
                {
                    if (user.devices[j] == (sbyte)DataSerialization.Machinery.DLMachinery)
                    {
                        bikeType = "X3";
                    }
                    else if (user.devices[j] == (sbyte)DataSerialization.Machinery.FBMachinery)
                    {
                        bikeType = "X5";
                    }
                    else if (user.devices[j] == (sbyte)DataSerialization.Machinery.FCMachinery)
                    {
                        bikeType = "X7";
                    }
                    if (user.devices[j] == (sbyte)DataSerialization.Machinery.CFEMachinery)
                    {
                        linkType = "MTS";
                    }
                    if (user.devices[j] == (sbyte)DataSerialization.Machinery.ANTMachinery)
                    {
                        linkType = "ANT+";
                    }
                }
            }
            // The device tags are joined with no separator inside a rich-text size tag, for
            // example "X5ANT+".
            item.nameText.text = string.Format("{0} <size=14>{1}{2}</size>", user.nickname, bikeType, linkType);
            // This raw value with a "km" suffix stays until the next layout pass replaces it with
            // the metre/km text.
            item.kmText.text = user.distance + "km";
            item.user = user;
            if (isMe)
            {
                item.backgroundImage.sprite
                          = UnityEngine.Resources.Load<Sprite>("image_player");
            }
            item.scene = scene;
            // The content height grows with the row count, so the scroll area fits. For example, 5
            // rows × 39 = 195.
            float contentHeight = playerList.Count * cellHeight;
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);
        }

    }
    /// <summary>
    /// Unlike the MatchScene overload, this sets no anchors or pivot, assigns no scene and leaves
    /// the content height unchanged.
    /// </summary>
    public void addItem(RankUser user, bool isMe, MatchTestScene scene)
    {
        if (user == null) return;
        RectTransform itemTransform = Instantiate(rankUserItemPrefab);

        itemTransform.transform.localPosition = Vector3.zero;
        itemTransform.transform.localScale = Vector3.one;

        itemTransform.SetParent(this.transform, false);
        GamePlayer player = new GamePlayer();
        player.transform = itemTransform;
        player.user = user;
        player.isMe = isMe;

        playerList.Add(player);

        if (user != null)
        {
            var item = itemTransform.GetComponent<RankUserItem>();

            item.popComps();

            string bikeType = string.Empty;
            string linkType = string.Empty;
            if (user.devices != null)
            {
                for (int j = 0; j < user.devices.Length; j++)
                {
                    if (user.devices[j] == (sbyte)DataSerialization.Machinery.DLMachinery)
                    {
                        bikeType = "X3";
                    }
                    else if (user.devices[j] == (sbyte)DataSerialization.Machinery.FBMachinery)
                    {
                        bikeType = "X5";
                    }
                    else if (user.devices[j] == (sbyte)DataSerialization.Machinery.FCMachinery)
                    {
                        bikeType = "X7";
                    }
                    if (user.devices[j] == (sbyte)DataSerialization.Machinery.CFEMachinery)
                    {
                        linkType = "MTS";
                    }
                    if (user.devices[j] == (sbyte)DataSerialization.Machinery.ANTMachinery)
                    {
                        linkType = "ANT+";
                    }
                }
            }
            item.nameText.text = string.Format("{0} <size=14>{1}{2}</size>", user.nickname, bikeType, linkType);
            item.kmText.text = user.distance + "km";
            item.user = user;
            if (isMe)
            {
                item.backgroundImage.sprite
                          = UnityEngine.Resources.Load<Sprite>("image_player");
            }
        }
    }
    public void removeItem(String userId)
    {
        // long.Parse throws FormatException on a non-numeric id.
        long userid = long.Parse(userId);
        foreach (var a in playerList)
        {
            if (a.user.userId == userid)
            {
                GameObject.Destroy(a.transform.gameObject);
                a.transform = null;
                a.user = null;
                // The break right after Remove is needed, because changing the list makes the
                // foreach throw on its next step. updateDistance then closes the gap on the next
                // layout pass.
                playerList.Remove(a);
                updateDistance();
                break;
            }
        }
    }

    /// <summary>
    /// The pair check is O(n²). The comparator returns 1 when a is smaller, so larger distances
    /// come first. For example, [3, 7, 5] finds 3 &lt; 7 and sorts to [7, 5, 3]. List.Sort may swap
    /// equal distances.
    /// </summary>
    public void updateDistance()
    {
        for (int i = 0; i < playerList.Count; i++)
        {
            var u = playerList[i];
            for (int j = i + 1; j < playerList.Count; j++)
            {
                if (u.user.distance < playerList[j].user.distance)
                {
                    resort = true;
                    break;
                }
            }
        }
        if (resort)
            playerList.Sort((a, b) =>
            {
                if (a.user.distance < b.user.distance) return 1;
                else if (a.user.distance > b.user.distance) return -1;
                else return 0;
            }); //排序 
        updateRank = true;
    }

    public void Clear()
    {

        // Only the row objects and the list are cleared; the content height and flags stay as they
        // are.
        for (int j = 0; j < playerList.Count; j++)
        {
            GameObject.Destroy(playerList[j].transform.gameObject);
        }
        playerList.Clear();
    }

    /// <summary>
    /// Marks the rows whose userId matches. Backgrounds change only after a layout pass is
    /// requested through updateRank.
    /// </summary>
    public void CurrentPlayer(long userId)
    {
        for(int i=0;i<playerList.Count;i++)
        {
            var player = playerList[i];
            if(player.user.userId == userId)
            {
                player.isMe = true;
            }
            else
            {
                player.isMe = false;
            }
        }
    }
}
