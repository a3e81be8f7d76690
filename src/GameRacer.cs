/*
 * Drives one racer's bike from incoming speed and cadence data and records that rider's
 * statistics. Network callbacks write into the shared updateData and queue updatePosition under a
 * lock on handlerQueue. Update drains the queue, so the bike and Rigidbody calls run from Update.
 * updatePosition fixes up cadence, caps speed, snaps non-controlled bikes that drift too far, and
 * feeds BikeControl. While the race runs, FixedUpdate fires about once per updateFreq seconds: it
 * records samples for the controlled bike and moves the beacon of a non-controlled one.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using RacingGameKit;
using EvdeDor;
using EvdeDor.Entites;
using UnityEngine;
using UnityEngine.UI;





public class GameRacer : MonoBehaviour
{
    delegate void MyHandler();
    /// <summary>
    /// Serves as both the work queue and its lock. Network handlers enqueue and Update dequeues.
    /// </summary>
    Queue<MyHandler> handlerQueue = new Queue<MyHandler>();

    BikeControl bikeScript;
    int spawnIndex;                             //Which std:.list item to spawn the bike at.
    List<Transform> m_SPItems;
    public MatchScene scene;

    [HideInInspector]
    public float RaceTime {get;set;}
    [HideInInspector]
    public int CurrentLoop {get;set;}

    public GamePlayer Player {get;set;}

    float timer;
    float speed;
    float cadence;

	public float RaceTotalDistance { get; set;}
//cached data from server
    float serverSpeed;
    float serverCadence;
    bool serverConnected;
    bool updatedGameData;
    Thread sendThread;

    RouteManager route;
    Vector3 startPosition;

    struct PositionData{
        public float maxtime;
        public float moveSpeed;
        public Vector3 position;
        public float distance;
    }

    MatchScene gameManager;

    // 手机client秒数

    float updateFreq = 1;
    /// <summary>
    /// Shared latest sample. OnGameServerEvent and OnClientServerEvent overwrite its fields in
    /// place; HandleGameData and dataHandler replace it with the received object.
    /// </summary>
    EvdeDor.Entites.Game3DData updateData = new EvdeDor.Entites.Game3DData();

    float moveSpeed;

    float escapeTime; //逃逸时间

    float escapedDistance;

    // 逃逸距离
    bool sendThreadRunning = true;

    float oneSecond = 1;


    float maxDistance = 0.1f;
    // 位置改变的最大距离
    float maxtime = 1;
    // 位置同步的最大时间定义

    EvdeDor.Entites.GameDataHandlerDelegate dataHandler;

    PositionData currentPositionData;
    MatchScene.HandlePlayerGameData handleGameData;
    Queue<PositionData> positionQueue = new Queue<PositionData>();
    bool nextPositionDataFlg = true;

    // Use this for initialization
    void Start ()
    {    
        CurrentLoop = 0;

        bikeScript = GetComponent<BikeControl>();
        route = GetComponent<RouteManager>();
        // Requires a scene object named "GameManager"; it is used only for the beacon's waypoint
        // lookup.
        gameManager = GameObject.Find("GameManager").transform.GetComponent<MatchScene> ();

        // Kept in a field so OnDestroy can remove this same delegate. Unlike the other handlers,
        // it calls updatePosition directly instead of queuing it.
        dataHandler = (Game3DData data) => {
            if(data.userId == Player.user.userId){
                
                updatedGameData = true;
                updateData = data;
                Player.user.distance = updateData.distance;
                Player.user.raceTime = updateData.raceTime;
                Player.distance = updateData.distance;                
                Player.raceTime = scene.RaceTime;
                updatePosition();
            }
        };
        // scene must be assigned in the Inspector before Start runs.
        scene.agent.GameDataHandler += dataHandler;

        scene.ClientServerEvent += new EventHandler<NetworkManager.NetworkManagerEventArgs>(OnClientServerEvent);

		RaceTotalDistance = route.calRaceDistance ();
        GetSpawnpoints();
        startPosition = transform.position;
    }

    void OnDestroy(){
        // Removing with a fresh EventHandler works because delegate equality compares target and
        // method.
        scene.ClientServerEvent -= new EventHandler<NetworkManager.NetworkManagerEventArgs>(OnClientServerEvent);
        scene.agent.GameDataHandler -= dataHandler;

        if (this.Player.beacon != null)
        {
            GameObject.Destroy(Player.beacon.gameObject);
        }
    }

    //主线程干活
    void Update(){
        // Drains all queued work each frame, in arrival order, under the lock the network callbacks enqueue with.
        lock(handlerQueue){
            // The lock is held while handlers run, so enqueuing callers wait. Several queued
            // updatePosition calls all read the same latest updateData.
            while(handlerQueue.Count != 0){
                MyHandler handler = handlerQueue.Dequeue();
                handler();
            }
        }
    }

    void FixedUpdate() {
        if(scene.IsRaceStared && !scene.IsRaceFinished){
            // oneSecond counts down by the fixed timestep. With a 0.02 s step and updateFreq 1,
            // recording happens about every 50 steps, the first after roughly one second.
            if(oneSecond <=0){
                oneSecond = updateFreq;

                RecordGameData();
                updatePlayerBeacon();
            }
            
            oneSecond -= Time.deltaTime;
        }
    }
    //spwan
    void SpwanPosition(){
        // Writes the same spawn pose to the user record and the transform, and restarts the
        // waypoint index at 0.
        Transform trSpawnTransform = m_SPItems[spawnIndex];
        Player.user.p = trSpawnTransform.position;
        Player.user.rotation = trSpawnTransform.rotation;
        Player.user.forward = trSpawnTransform.forward;
        Player.user.currentWaypointIndex = 0;
               
        transform.position = trSpawnTransform.position;
        transform.rotation = trSpawnTransform.rotation;
        transform.forward = trSpawnTransform.forward;
    }

    void updatePosition(){

        if(updatedGameData){
            startPosition = transform.position;
            //判断车正在运动前进才进行更改速度操作
            if(bikeScript.activeControl){
                if(scene.IsRaceStared && !scene.IsRaceFinished){
                    if(updateData.speed >0 && GameDataManager.getInstance().Devices != null){
                        bool hasSpeedAndCadence = false;

                        for (int i = 0; i < GameDataManager.getInstance().Devices.Length; i++) {
                            if (GameDataManager.getInstance().Devices[i] == 11 || GameDataManager.getInstance().Devices[i] == 22) {
                                hasSpeedAndCadence = true;
                                break;
                            }
                        }
                        if (!hasSpeedAndCadence) {
                            // For example, a speed of 20 gives a cadence of 50.
                            updateData.cadence = updateData.speed * 2.5f;
                        }
                    }
                }else{
                    updateData.speed = 0;
                    updateData.cadence = 0;
                }
                
            }else if(updateData.cadence == 0 && updateData.speed >0){
                updateData.cadence = updateData.speed * 2.5f;
            } 
            

            // Any speed above 70 becomes 69; exactly 70 passes unchanged.
            if(updateData.speed > 70){
                updateData.speed = 69;
            }

            
            // Non-controlled bikes are moved through physics to the received position once they
            // drift more than 10 units. Their waypoint index is then reset and recalculated so
            // route progress matches.
            if(!bikeScript.activeControl){
                float distance = Vector3.Distance(updateData.position,bikeScript.transform.position);


                //进行同步
                if(Mathf.Abs(distance) > 10){
                    GetComponent<Rigidbody>().MovePosition(updateData.position);
                    route.gamePlayer.currentWaypointIndex = updateData.wayPointIndex;
                    route.CalCurrentIndex();
                }
                
            }

            bikeScript.ChangeBikeData(convertSpeedToThrottle(updateData.speed), updateData.speed, updateData.cadence);
        }
        
    }
    float convertSpeedToThrottle(float speed){
        // Works out to 0.00144 times speed, so the 69 cap gives a throttle of about 0.099.
        return (0.4f * speed) *0.0036f /1f ;
    }
    //Get Waypoints on scene.
    void GetSpawnpoints()
    {
        // Requires a scene object named "SpawnPoints"; points keep the order the manager returns.
        SpawnPointManager spm = GameObject.Find("SpawnPoints").GetComponent<SpawnPointManager>();
        m_SPItems = new List<Transform>();
        foreach (SpawnPointItem wp in spm.GetWaypointItems())
        {
            m_SPItems.Add(wp.transform);
        }

    }

    void updatePlayerBeacon(){
        if(!bikeScript.activeControl){
            // Places the beacon 10.5 units above the racer's current waypoint; the index must be
            // within totalSeries' points.
            var playerPosition = gameManager.totalSeries.getPoints()[route.m_CurrentWaypointIndex];
            Player.beacon.position = new Vector3(playerPosition.transform.position.x,playerPosition.transform.position.y+10.5f,playerPosition.transform.position.z);
        }  
    }
    /// <summary>
    /// Binary layout: userId int32 at 0; speed, cadence, steer and distance floats at 4, 8, 12 and
    /// 16; position at 20–31; forward at 32–43; waypoint int32 at 44; way manager int32 at 48;
    /// sendTime int64 at 52; 60 bytes in total. Packets for other users are skipped. Read errors
    /// are caught and logged.
    /// </summary>
    public void OnGameServerEvent(object sender, NetworkManager.NetworkManagerEventArgs args)
    {
        switch (args.DataType) {
            case EvdeDor.Entites.DataType.STATE:
                Debug.Log("Server NetworkState:" + args.NetworkState);
                break;
            case EvdeDor.Entites.DataType.DATA:
                try 
                {  
                    EvdeDor.Entites.MessageType messageType = (EvdeDor.Entites.MessageType)args.ServerPacket.MessageType ;
                    if(messageType == EvdeDor.Entites.MessageType.CMD_GM_GAME_DATA){
                        if(args.ServerPacket.ByteData !=null){
                            int userId = 0;
                            int offset = 0;
                            userId = NetPackage.readInt32(args.ServerPacket.ByteData,offset);

                            if(userId == Player.user.userId){
                                updateData.userId = userId;
                                offset +=4;
                                updateData.speed = NetPackage.readFloat(args.ServerPacket.ByteData,offset);

                                offset +=4;
                                updateData.cadence = NetPackage.readFloat(args.ServerPacket.ByteData,offset);
                                offset +=4;
                                updateData.steer = NetPackage.readFloat(args.ServerPacket.ByteData,offset);
                                
                                offset +=4;
                                updateData.distance = NetPackage.readFloat(args.ServerPacket.ByteData,offset);
                                offset +=4;
                                float px = NetPackage.readFloat(args.ServerPacket.ByteData,offset);
                                float py = NetPackage.readFloat(args.ServerPacket.ByteData,offset + 4);
                                 float pz = NetPackage.readFloat(args.ServerPacket.ByteData,offset + 8);
                                 Vector3 p = new Vector3(px,py,pz);
                                updateData.position = p;
                                offset +=12;
                                
                                float fx = NetPackage.readFloat(args.ServerPacket.ByteData,offset);
                                float fy = NetPackage.readFloat(args.ServerPacket.ByteData,offset + 4);
                                 float fz = NetPackage.readFloat(args.ServerPacket.ByteData,offset + 8);
                                 Vector3 forward = new Vector3(fx,fy,fz);
                                updateData.forward = forward;
                                offset +=12;
                                
                                updateData.wayPointIndex = NetPackage.readInt32(args.ServerPacket.ByteData,offset);
                                offset +=4;
                                updateData.wayManagerIndex = NetPackage.readInt32(args.ServerPacket.ByteData,offset);
                                offset +=4;
                                updateData.sendTime = NetPackage.readInt64(args.ServerPacket.ByteData,offset);
                                offset +=8;
                                updatedGameData = true;

                                Player.user.distance = updateData.distance;
                                // The packet carries no race time, so this copies whatever
                                // raceTime updateData already held.
                                Player.user.raceTime = updateData.raceTime;
                                Player.distance = updateData.distance;                                
                                Player.raceTime = scene.RaceTime;

                                //send call
                                lock(handlerQueue) handlerQueue.Enqueue(updatePosition);
                                
                            }
                        }
                    }

                   
                } catch (Exception e) {
                    Debug.Log("json parse error:" + e.Message);
                    Debug.Log("Failed to serverSocket error." + e.StackTrace);
                }
                break;
        }
    }

    

    /// <summary>
    /// Only the controlled bike records. Each tick appends one sample per list and adds to running
    /// totals. Cadence is truncated, so 87.9 adds 87. The maximum cadence comes from
    /// bikeScript.cad, while the list uses the manager's Cadence.
    /// </summary>
    void RecordGameData(){
        if(!bikeScript.activeControl) return;
        Player.speedRecords.Add(bikeScript.deviceSpeed);
        Player.cadRecords.Add(GameDataManager.getInstance().Cadence);
        Player.powerRecords.Add(GameDataManager.getInstance().Power);
        Player.heartRatingRecords.Add(GameDataManager.getInstance().Heart);

        Player.cadCount +=(int)GameDataManager.getInstance().Cadence;
        Player.powerCount +=GameDataManager.getInstance().Power;
        Player.heartCount +=GameDataManager.getInstance().Heart;

        if(bikeScript.deviceSpeed > Player.maxSpeed){
            Player.maxSpeed = bikeScript.deviceSpeed; 
        }
        if(bikeScript.cad > Player.maxCad){
            Player.maxCad = (int)bikeScript.cad;
        }
        if(GameDataManager.getInstance().Power > Player.maxPower){
            Player.maxPower = GameDataManager.getInstance().Power;  
        }
        if(GameDataManager.getInstance().Heart > Player.maxHeart){
            Player.maxHeart = GameDataManager.getInstance().Heart;  
        }
    }

    public void OnClientServerEvent(object sender, NetworkManager.NetworkManagerEventArgs args)
    {   
        // Only the controlled bike reacts to client data; other racers are fed by server data.
        if(!bikeScript.activeControl) {
            return;
        }
        switch (args.DataType) {
            case EvdeDor.Entites.DataType.STATE:
                break;
            case EvdeDor.Entites.DataType.DATA:
                try 
                {
                    ClientPacket gamePacket = args.ClientPacket;
                    // MSG_INIT needs no action. MSG_SPD carries JSON speed and cadence, while
                    // distance and time come from the scene, not the packet.
                    if(gamePacket.type == (int)ClientDataType.MSG_INIT)
                    {
                    }else if(gamePacket.type == (int)ClientDataType.MSG_SPD)
                    {
                        if(bikeScript!=null)
                        {
                            SPD data = JsonUtility.FromJson<SPD>(gamePacket.data);
                            updateData.speed = data.speed;
                            updateData.cadence = data.cadence;
                            Player.user.distance = scene.racerDistance;
                            Player.user.raceTime = scene.RaceTime;
                            
                            Player.distance = scene.racerDistance;
                            Player.raceTime = scene.RaceTime;

                            updatedGameData = true;

                            lock(handlerQueue) handlerQueue.Enqueue(updatePosition);
                        }

                    }
                } catch(Exception e){
                    Debug.Log(e.StackTrace);
                }
                break;
        }
    }

    /// <summary>
    /// Replaces updateData with the caller's object, so later in-place writes by other handlers
    /// change that same object.
    /// </summary>
    public void HandleGameData(Game3DData data)
    {
        if (data.userId == Player.user.userId) {
            updateData = data;

            updatedGameData = true;

            Player.user.distance = updateData.distance;
            Player.user.raceTime = updateData.raceTime;
            
            Player.distance = updateData.distance;
            Player.raceTime = scene.RaceTime;

            lock(handlerQueue) handlerQueue.Enqueue(updatePosition);
        }
    }     
}
