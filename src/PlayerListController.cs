/*
 * Builds rows of PlayerItem prefabs under this object, one per RankUser, and removes them all at
 * once or one user at a time. Each row is named after its user's id, the only key removeObj uses
 * to find it again.
 */
using System.Collections.Generic;
using EvdeDor.Entites;
using UnityEngine;

public class PlayerListController : MonoBehaviour
{
    public Transform itemPrefab;

    public List<RankUser> userList = new List<RankUser>();
    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    public void addItems(List<RankUser> userList)
    {
        foreach (RankUser user in userList)
        {
            addItem(user);
        }
    }

    public void addItem(RankUser user)
    {
        Transform item = Instantiate(itemPrefab);
        item.transform.localPosition = Vector3.zero;
        item.transform.localScale = Vector3.one;
        // Passing false keeps the local position and scale set above, now relative to this parent.
        item.SetParent(transform, false);

        // A null user still gets a row, left unnamed and unfilled.
        if (user != null)
        {
            PlayerItem itemComp = item.GetComponent<PlayerItem>();
            itemComp.popComps();
            itemComp.setUser(user);
            item.name = user.userId + string.Empty;
        }
    }

    public void removeAllObj()
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            // Destroy only takes effect at frame end, so childCount and the indexes stay stable
            // and every child is reached.
            Destroy(child.gameObject);
        }
    }

    public void removeObj(User user)
    {
        string key = user.userId + string.Empty;
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            if (child.name == key)
            {
                Destroy(child.gameObject);
                // Stops at the first match, so only one row is removed even if several share an
                // id.
                break;
            }
        }
    }

}
