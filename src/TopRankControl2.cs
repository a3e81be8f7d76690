/*
 * Builds a vertical leaderboard inside a GridLayoutGroup. addItems lays out a whole list of users
 * and resizes this RectTransform to fit them, while addItem appends one row that uses the user's
 * own rank. Rows come from rankItemPrefab and are tracked in objs, so that removeAllObj can
 * destroy them. The showType and totalMiles fields decide whether rows show race time or distance
 * against the total.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using EvdeDor.Entites;

public class TopRankControl2 : MonoBehaviour {

	public Transform rankItemPrefab;

   /// <summary>
   /// Holds the Transform of every created row, including rows whose user was null, for
   /// removeAllObj.
   /// </summary>
   private ArrayList objs = new ArrayList();

    private GridLayoutGroup grid;

    /// <summary>
    /// The starting value is replaced in Awake by the grid's cell height plus 5.
    /// </summary>
    private float cellHeight = 34;

    private RectTransform rectTransform;

    [HideInInspector]
   public int showType = 1;

   [HideInInspector]
    public float totalMiles;

    public void Awake()
    {
        grid = gameObject.GetComponent<GridLayoutGroup>();

        rectTransform = gameObject.GetComponent<RectTransform>();

        // The extra 5 units per row are added to the height of the grid cells when addItems sizes
        // the panel.
        cellHeight = grid.cellSize.y + 5;
    }

    public void addItems(List<FinalRankUser> userList)
    {
        int index = 0;
        // device is set again for every user, so a label never carries over from the previous row.
        string device = string.Empty;
        int h;
        int m;
        int s;
        for (index=0;index< userList.Count; index++)
        {
            FinalRankUser user = userList[index];
            Transform itemTransform = Instantiate(rankItemPrefab);

            itemTransform.transform.localPosition = Vector3.zero;
            itemTransform.transform.localScale = Vector3.one;
            itemTransform.SetParent(this.transform, false);
            if (user != null)
            {
                TopRankItem2 item = itemTransform.GetComponent<TopRankItem2>();

                // deviceZq 1, 2 and 3 map to X3, X5 and X7; any other value leaves the label
                // empty.
                if(user.deviceZq == 1)
                {
                    device = "X3";
                }else if (user.deviceZq == 2)
                {
                    device = "X5";
                }
                else if (user.deviceZq == 3)
                {
                    device = "X7";
                }
                else
                {
                    device = string.Empty;
                }

                item.nameText.text = string.Format("{0} ", user.nickname);
                // Unity rich-text tags show the device label in blue at size 16.
                item.deviceText.text = string.Format("<color=#0000ff><size=16>{0}</size></color>", device);

                item.rankText.gameObject.SetActive(false);
                item.rankIcon.gameObject.SetActive(false);
                // With showType 1, the time is shown as hh:mm:ss. Otherwise, distance and total
                // are both divided by 1000; for example, 3000 of 10000 gives "3.00 / 10.00km". A
                // race time of zero or less shows zeros but still shows the total.
                if (user.raceTime > 0)
                {
                    if (showType == 1)
                    {
                        Utils.CalculateTime(user.raceTime, out h, out m, out s);
                        item.raceTimeTextCmp.text = string.Format("{0:00}:{1:00}:{2:00}", h, m, s);
                    }
                    else
                    {
                        item.raceTimeTextCmp.text = string.Format("{0:0.00} / {1:0.00}km", user.distance / 1000, totalMiles / 1000);
                    }
                }
                else
                {
                    if (showType == 1)
                        item.raceTimeTextCmp.text = "00:00:00";
                    else
                        item.raceTimeTextCmp.text = string.Format("0.00 / {0:0.00}km", totalMiles / 1000);
                }
                
                // Medals follow the position in the list, not the user's rank field, so the
                // caller's order decides who is shown first.
                if (index == 0)
                {
                    item.rankIconCmp.sprite = Resources.Load<Sprite>("image_jinpai");
                    item.rankIcon.gameObject.SetActive(true);
                }
                else if (index == 1)
                {
                    item.rankIconCmp.sprite = Resources.Load<Sprite>("image_yinpai");
                    item.rankIcon.gameObject.SetActive(true);
                }
                else if (index == 2)
                {
                    item.rankIconCmp.sprite = Resources.Load<Sprite>("image_tongpai");
                    item.rankIcon.gameObject.SetActive(true);
                }
                else
                {
                    item.rankTextCmp.text = "No." + (index + 1);
                    item.rankText.gameObject.SetActive(true);
                }

                // Even and odd rows alternate between two background sprites.
                if(index%2 == 0)
                {
                    item.backgroundImage.sprite = Resources.Load<Sprite>("image_left3");
                }
                else
                {
                    item.backgroundImage.sprite = Resources.Load<Sprite>("image_left4");
                }
                
            }
            // The row is tracked even when the user is null, so removeAllObj still removes the
            // empty row.
            objs.Add(itemTransform);

        }
        // The height covers only this batch; for example, 5 users with a cell height of 40 give 5
        // × 45 = 225.
        float height = userList.Count * cellHeight;
        rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }
    
    /// <summary>
    /// This method takes the marker from user.rank instead of position. It does not set the device
    /// label, the background or the panel height.
    /// </summary>
    public void addItem(FinalRankUser user)
    {
        Transform itemTransform = Instantiate(rankItemPrefab);

        itemTransform.transform.localPosition = Vector3.zero;
        itemTransform.transform.localScale = Vector3.one;
        itemTransform.SetParent(this.transform, false);
        if (user != null)
        {
            TopRankItem2 item = itemTransform.GetComponent<TopRankItem2>();

            item.nameText.text = user.nickname;


            item.rankText.gameObject.SetActive(false);
            item.rankIcon.gameObject.SetActive(false);

            int h;
            int m;
            int s;
            // The time is always formatted here, without the check for zero that addItems makes.
            Utils.CalculateTime(user.raceTime, out h, out m, out s);
            item.raceTimeTextCmp.text = string.Format("{0:00}:{1:00}:{2:00}", h, m, s);

            if (user.rank == 1)
            {
                item.rankIconCmp.sprite = Resources.Load<Sprite>("image_jinpai");
                item.rankIcon.gameObject.SetActive(true);
            }
            else if (user.rank == 2)
            {
                item.rankIconCmp.sprite = Resources.Load<Sprite>("image_yinpai");
                item.rankIcon.gameObject.SetActive(true);
            }
            else if (user.rank == 3)
            {
                item.rankIconCmp.sprite = Resources.Load<Sprite>("image_tongpai");
                item.rankIcon.gameObject.SetActive(true);
            }
            else
            {
                item.rankTextCmp.text = "No." + user.rank;
                item.rankText.gameObject.SetActive(true);
            }
        }
        objs.Add(itemTransform);
    }

    /// <summary>
    /// Destroys all tracked rows and clears the list. The panel height stays as the last addItems
    /// set it.
    /// </summary>
    public void removeAllObj()
    {
        foreach(Transform item in objs)
        {
            Destroy(item.gameObject);
        }
        objs.Clear();
    }
}
