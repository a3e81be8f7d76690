/*
 * Sets up a test race scene with ten bikes. Start fixes the match id to 1 in the game data
 * manager, caches the camera script and collects the spawn point transforms. createPlayers then
 * places a bike at each of the first ten spawn points and hands the last one to the camera.
 * createPlayers needs Start to have run first, because it reads m_SPItems and playerList, which
 * Start fills.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using RacingGameKit.Entites;
using EvdeDor.Entites;
using RacingGameKit;
using EvdeDor.Helpers;
using RacingGameKit.Helpers;
using DG.Tweening;

public class MatchTestScene : MonoBehaviour {

   public Transform mainCamera;
   [HideInInspector]
   public BikeCamera mainCameraScript;
   WayPointManager wayPointManagerScript;
   [HideInInspector]
   List<Transform> m_WPItems; //waypoint list
   [HideInInspector]
   public List<Transform> m_SPItems; //spawn point list
   [SerializeField]
   private GameObject bikerPrefab;
   private List<Transform> playerList;
   private ArrayList spawnList = new ArrayList();

   public float playerScale = 1;
   void Start () {
      GameDataManager.getInstance().MatchID = 1;
      mainCameraScript = mainCamera.GetComponent<BikeCamera>();
      playerList = new List<Transform>();
      GetSpawnpoints();
   }

   void GetSpawnpoints()
   {
      // GetComponent is called on the result of GameObject.Find, so a scene without an object
      // named "SpawnPoints" throws a NullReferenceException here.
      RacingGameKit.SpawnPointManager spawnPointManager = GameObject.Find("SpawnPoints").GetComponent<RacingGameKit.SpawnPointManager>();
      m_SPItems = new List<Transform>();
      // Spawn points are kept in the order GetWaypointItems returns them, and that order decides
      // which bike gets which slot in createPlayers.
      foreach (RacingGameKit.SpawnPointItem spItem in spawnPointManager.GetWaypointItems())
      {
         m_SPItems.Add(spItem.transform);
      }
   }

   public void createPlayers() {
      // m_SPItems must hold at least ten entries, or m_SPItems[i] throws
      // ArgumentOutOfRangeException partway through, leaving the bikes made so far.
      var count = 10;
      for (int i = 0; i < count; ++i) {
         var playerObj = GameObject.Instantiate(bikerPrefab, m_SPItems[i].position, m_SPItems[i].rotation);
         Transform player = playerObj.GetComponent<Transform>();
         player.localScale = new Vector3(playerScale, playerScale, playerScale);
         BikeControl playerControl = player.GetComponent<BikeControl>();
         playerControl.activeControl = false;
         playerList.Add(player);
         // Only the bike from the last iteration (i = 9) becomes the camera target. The target is
         // assigned before setPlayerCamera is called.
         if (i == count - 1) {
            mainCameraScript.target = player;
            mainCameraScript.setPlayerCamera();
         }
      }
   }
}
