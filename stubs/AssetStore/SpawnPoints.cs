// Stands in for the racing asset package's spawn points: SpawnPointManager holds its
// SpawnPointItems as its children, in child order. Written from the game's calls only.
using System.Collections.Generic;
using UnityEngine;

namespace RacingGameKit
{
    public class SpawnPointManager : MonoBehaviour
    {
        public List<SpawnPointItem> GetWaypointItems()
        {
            List<SpawnPointItem> items = new List<SpawnPointItem>();
            for (int i = 0; i < transform.childCount; i++)
            {
                SpawnPointItem item = transform.GetChild(i).GetComponent<SpawnPointItem>();
                if (item != null)
                {
                    items.Add(item);
                }
            }
            return items;
        }
    }

    public class SpawnPointItem : MonoBehaviour
    {
    }
}
