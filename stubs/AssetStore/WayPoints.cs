// Stands in for the racing asset package's waypoint route: WayPointManager holds the route's
// WayPointItems as its children, in child order. Written from the game's calls only.
using System.Collections.Generic;
using UnityEngine;

public class WayPointManager : MonoBehaviour
{
    public List<WayPointItem> GetWaypointItems()
    {
        List<WayPointItem> items = new List<WayPointItem>();
        for (int i = 0; i < transform.childCount; i++)
        {
            WayPointItem item = transform.GetChild(i).GetComponent<WayPointItem>();
            if (item != null)
            {
                items.Add(item);
            }
        }
        return items;
    }

    // The route's length along its waypoints, first to last (world units, metres in the game).
    public float TotalMiles()
    {
        float total = 0f;
        List<WayPointItem> items = GetWaypointItems();
        for (int i = 1; i < items.Count; i++)
        {
            total += Vector3.Distance(items[i - 1].transform.position, items[i].transform.position);
        }
        return total;
    }
}

public class WayPointItem : MonoBehaviour
{
    public float LeftWide;
    public float RightWide;
    public float SoftBrakeSpeed;
}
