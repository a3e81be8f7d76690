/*
 * Builds a leaderboard by adding one row per call from rankItemPrefab under this transform, and
 * keeps each row so that removeAllObj can destroy them all. With showType 1, a row shows distance
 * and a gold, silver or bronze icon or a "No." label by position. Any other value shows the race
 * time and no rank marker.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using EvdeDor.Entites;

public class TopRankControl : MonoBehaviour {

	public Transform rankItemPrefab;

    /// <summary>
    /// Tracks the rows this control created, so that removeAllObj destroys only those rows.
    /// </summary>
    List<Transform> objs = new List<Transform>();

    public int showType = 1;

	void Update () {

	}

    /// <summary>
    /// index is the zero-based position. It picks the rank marker and the background shade, so
    /// callers pass users in rank order.
    /// </summary>
    public void addItem(RankUser user, int index)
    {
        Transform itemTransform = Instantiate(rankItemPrefab);

        itemTransform.transform.localPosition = Vector3.zero;
        itemTransform.transform.localScale = Vector3.one;
        itemTransform.SetParent(this.transform, false);
       

        objs.Add(itemTransform);
        if (user != null)
        {
            TopRankItem item = itemTransform.GetComponent<TopRankItem>();
            // TopRankItem does not fill its component fields on its own, so popComps must run
            // before any Text or Image is used.
            item.popComps();

            item.nameText.text = user.nickname;


            item.rankText.gameObject.SetActive(false);
            item.rankIcon.gameObject.SetActive(false);

            // A race time of zero or less shows zeros in both modes. Otherwise, mode 1 shows
            // distance in kilometres; for example, 3000 gives "3.00km".
            if (user.raceTime > 0)
            {
                if(showType == 1)
                {
                    item.raceTimeTextCmp.text = string.Format("{0:0.00}km", user.distance / 1000);
                }
                else
                {
                    int h;
                    int m;
                    int s;
                    Utils.CalculateTime(user.raceTime, out h, out m, out s);
                    item.raceTimeTextCmp.text = string.Format("用时：{0:00}:{1:00}:{2:00}", h, m, s);
                }
                
            }
            else
            {
                item.raceTimeTextCmp.text = "用时：00:00:00";
            }

            if(showType == 1)
            {
                // Positions 0, 1 and 2 get the medal icons; from position 3 onward the text shows
                // index + 1, such as "No.4".
                if (index == 0)
                {
                    item.rankIconCmp.sprite = Resources.Load<Sprite>("gameover/icon_gold");
                    item.rankIcon.gameObject.SetActive(true);
                }
                else if (index == 1)
                {
                    item.rankIconCmp.sprite = Resources.Load<Sprite>("gameover/icon_silver");
                    item.rankIcon.gameObject.SetActive(true);
                }
                else if (index == 2)
                {
                    item.rankIconCmp.sprite = Resources.Load<Sprite>("gameover/icon_bronze");
                    item.rankIcon.gameObject.SetActive(true);
                }
                else
                {
                    item.rankTextCmp.text = "No." + (index + 1);
                    item.rankText.gameObject.SetActive(true);
                }
            }
            else
            {

            }
            

            // Even positions get a light grey background and odd positions get white, so the rows
            // alternate.
            if (index % 2 == 0)
            {
                Image bg = itemTransform.GetComponent<Image>();
                bg.color = new Color(243f / 255, 243f / 255, 243f / 255);
            }
            else
            {
                Image bg = itemTransform.GetComponent<Image>();
                bg.color = Color.white;
            }
        }
    }

    IEnumerator loadImage(TopRankItem item, FinalRankUser user)
    {
        WWW www = new WWW(user.headimg);
        yield return www;
        if (www.isDone)
        {
            Texture2D texture = www.texture;
            if (texture != null)
            {
                Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                item.avatarImage.sprite = sprite;
            }
        }
        www.Dispose();
    }

    /// <summary>
    /// Destroys every tracked row and empties the list, ready for a fresh set of addItem calls.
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
