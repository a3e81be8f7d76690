/*
 * Connects one bike to a local input client and to a race server through a single NetworkManager,
 * and both links report to OnNetworkManagerEvent. An init message from the client gives the match
 * id and user and opens the server link. The server's ack then starts a handshake of three time
 * syncs and an entry request. A successful entry reply places the bike at a spawn point and sets
 * IsRaceStared. While the race runs, FixedUpdate rebuilds the outgoing state packet every 0.6 s, a
 * background thread resends the latest packet every 200 ms, and this user's incoming game-data
 * record is applied to the bike; actions that touch the scene are queued to run in FixedUpdate.
 */
using UnityEngine;
using System.Collections.Generic;
using RacingGameKit;
using System;
using System.Net.Sockets;
using System.Threading;
using EvdeDor.Entites;
using UnityEngine.UI;
using DG.Tweening;
using SSAA;

public class NetworkPlayer : MonoBehaviour
{
    /// <summary>
    /// Signature of the actions the network handlers queue and FixedUpdate runs later.
    /// </summary>
    private delegate void MyHandler();

    private NetworkManager network;

    /// <summary>
    /// SpwanPosition and startMatch wait here until FixedUpdate drains the queue. The queue object
    /// is also the lock that guards updateData and updatedGameData.
    /// </summary>
    private readonly Queue<MyHandler> handlerQueue = new Queue<MyHandler>();

    //client params
    [SerializeField]
    private String clientIP = "127.0.0.1";

    private int clientPort = 8721;

    private PlayType playType;

    //server params
    [SerializeField]
    private String serverIP = "192.168.1.106";

    /// <summary>
    /// serverIP and serverPort are used only by connectToServer, which runs once, on the client's
    /// first init message.
    /// </summary>
    private int serverPort = 8080;

    private bool doInit = false;

    private BikeControl bikeScript;

    /// <summary>
    /// Counts time-sync replies; the third reply triggers the entry request instead of another
    /// sync.
    /// </summary>
    private int syncTimes = 0;

    /// <summary>
    /// Holds t3 - t1 from the latest sync reply; each reply overwrites it.
    /// </summary>
    private int fixedSeconds = 0;

    [HideInInspector]
    public GamePlayer player;

    /// <summary>
    /// Taken from the server's ack and stamped on every package built afterwards; it stays zero
    /// until the ack arrives.
    /// </summary>
    private int sessionId = 0;

    /// <summary>
    /// This user's zero-based position in the server's player list, used as the index into
    /// m_SPItems.
    /// </summary>
    private int spawnIndex;

    private List<Transform> m_SPItems;

    MatchTestScene scene;

	/// <summary>
	/// Countdown to the next sendUserData. It starts at zero, so the first FixedUpdate builds a
	/// packet at once.
	/// </summary>
	float timer;

	public float RaceTime { get; set; }

	public int CurrentLoop { get; set; }
	[HideInInspector]
	public bool IsRaceStared = false;
	[HideInInspector]
	public bool IsRaceFinished = false;

    /// <summary>
    /// speed and cadence hold the latest reading from the client's speed message and go out in
    /// every game-data packet.
    /// </summary>
    float speed;

    float cadence;

    float serverSpeed;

    float serverCadence;

    bool serverConnected = false;

	private float updateFreq = 0.6f;

	void Start()
    {
        // Reusable body for sendUserData, which writes 2 ints and 15 floats into it; at four bytes
        // each that fills exactly 68 bytes.
        gameDataPackage.ByteData = new byte[68];
		CurrentLoop = 0;
		network = new NetworkManager ();
        network.ReceiviedEvent += OnNetworkManagerEvent;

        IsRaceStared = false;
        IsRaceFinished = false;

		bikeScript = GetComponent<BikeControl>();
		// Direct control is switched off; updatePosition sets the throttle and speed from server
		// records instead.
		bikeScript.activeControl = false;

        // The thread starts before any link exists, but it sends nothing until IsRaceStared
        // becomes true.
        sendThread = new Thread(new ThreadStart(SendGameThread));
        sendThread.Start();
        // Spawn points are gathered before either link opens, so m_SPItems is filled before any
        // reply can queue SpwanPosition.
        GetSpawnpoints();

        connectToClient();

    }

    void OnDestroy()
    {
        // Unsubscribing keeps later events from reaching this component. Clearing
        // sendThreadRunning ends the send loop after its current 200 ms sleep at most.
        network.ReceiviedEvent -= OnNetworkManagerEvent;
        sendThreadRunning = false;
        network.Close();
    }

    void Update()
    {
        
    }

    void FixedUpdate()
    {
        //To fix update interval
        timer = timer - Time.deltaTime;
        if (timer <= 0f)
        {
            timer = updateFreq;

            sendUserData();
        }
        // Applies any server record that arrived since the last step, before the queued actions
        // run.
        updatePosition();

		// Queued actions run in the order the handlers added them, while the lock is held.
		lock (handlerQueue) {
			while (handlerQueue.Count != 0) {
				MyHandler func = handlerQueue.Dequeue ();
				func ();
			}
		}
    }

    public void OnNetworkManagerEvent(object sender, NetworkManager.NetworkManagerEventArgs args)
    {
        // Client events carry a ClientPacket and server events carry a ServerPacket, so the event
        // is routed by its source.
        switch (args.DataFrom)
        {
            case DataFrom.CLIENT:
                handleClient(args);
                break;
            case DataFrom.SERVER:
                handleServer(args);
                break;
        }
    }

    public void handleClient(NetworkManager.NetworkManagerEventArgs args)
    {
        switch (args.DataType)
        {
            // State changes on the client link are ignored.
            case EvdeDor.Entites.DataType.STATE:
                break;
            case EvdeDor.Entites.DataType.DATA:
                try
                {
                    EvdeDor.Entites.ClientPacket packet = args.ClientPacket;
					// Only the first init message sets the match id and user and opens the server
					// link; later init messages only set playType again.
					if (packet.type == (int)ClientDataType.MSG_INIT)
                    {
						MessageData msgData = JsonUtility.FromJson<EvdeDor.Entites.MessageData>(packet.data);
                        Debug.Log("userid: "+packet.data);
                        playType = PlayType.Network;

                        if (!serverConnected)
                        {
                            GameDataManager.getInstance().MatchID = msgData.matchId;
                            player.user = msgData.user;
                            connectToServer();
                            serverConnected = true;
                        }
                    }
					else if(packet.type == (int)ClientDataType.MSG_SPD)
					{
						// The reading is stored for the next outgoing packet and does not move the
						// bike directly; the server's game-data record for this user drives the
						// throttle.
						if (bikeScript != null)
						{
                            EvdeDor.Entites.SPD tempData = (EvdeDor.Entites.SPD)JsonUtility.FromJson(packet.data, typeof(EvdeDor.Entites.SPD));
                            speed = tempData.speed;
                            cadence = tempData.cadence;
                        }
                    }
                }
				catch(Exception e) {
					Debug.Log(e.StackTrace);
				}
                break;
            default:
                break;
        }
    }

    public void handleServer(NetworkManager.NetworkManagerEventArgs args)
    {
        switch (args.DataType)
        {
            case EvdeDor.Entites.DataType.STATE:
                Debug.Log("Server NetworkState:" + args.NetworkState);
                break;
            case EvdeDor.Entites.DataType.DATA:
                try
                {
                    switch (args.ServerPacket.MessageType)
                    {
                        // The ack starts the handshake: it stores the session id, then sends the
                        // first time sync.
                        case (int)MessageType.CMD_GM_ACK:
                            sessionId = args.ServerPacket.SessionId;
                            syncTimeCMD();
                            break;
                        case (int)MessageType.CMD_GM_GAME_DATA:
                            // Each record: userId, speed, cadence, steer, distance, position, forward, wayPointIndex, wayManagerIndex.
                            int fixSize = 52;
                            // Integer division drops a partial record; for example, 110 bytes give
                            // 2 records and the last 6 bytes are ignored.
                            int size = args.ServerPacket.ByteData.Length / fixSize;
                            int userid = 0;
                            int offset = 0;
                            lock (handlerQueue) // updatePosition reads updateData under the same lock
                            for (int i = 0; i < size; i++)
                            {
                                offset = i * fixSize;
                                userid = EvdeDor.Entites.NetPackage.readInt32(args.ServerPacket.ByteData, offset);
                                // Records for other users are skipped. The loop stops at this
                                // user's record and sets the flag that tells updatePosition new
                                // data is waiting.
                                if (userid == player.user.userId)
								{
                                    updateData.userId = userid;
                                    offset += NetByteArray.INT_SIZE;
                                    updateData.speed = EvdeDor.Entites.NetPackage.readFloat(args.ServerPacket.ByteData, offset);
                                    offset += NetByteArray.FLOAT_SIZE;
                                    updateData.cadence = EvdeDor.Entites.NetPackage.readFloat(args.ServerPacket.ByteData, offset);
                                    offset += NetByteArray.FLOAT_SIZE;
                                    updateData.steer = EvdeDor.Entites.NetPackage.readFloat(args.ServerPacket.ByteData, offset);
                                    offset += NetByteArray.FLOAT_SIZE;
                                    updateData.distance = EvdeDor.Entites.NetPackage.readFloat(args.ServerPacket.ByteData, offset);
                                    offset += NetByteArray.FLOAT_SIZE;
                                    Vector3 position = new Vector3(EvdeDor.Entites.NetPackage.readFloat(args.ServerPacket.ByteData, offset), EvdeDor.Entites.NetPackage.readFloat(args.ServerPacket.ByteData, (offset + NetByteArray.FLOAT_SIZE)), EvdeDor.Entites.NetPackage.readFloat(args.ServerPacket.ByteData, (offset + NetByteArray.FLOAT_SIZE * 2)));
                                    updateData.position = position;
                                    // The literal 12 steps past the three floats just read at
                                    // offset, offset + FLOAT_SIZE and offset + 2 * FLOAT_SIZE.
                                    offset += 12;
                                    Vector3 forward = new Vector3(EvdeDor.Entites.NetPackage.readFloat(args.ServerPacket.ByteData, offset), EvdeDor.Entites.NetPackage.readFloat(args.ServerPacket.ByteData, (offset + NetByteArray.FLOAT_SIZE)), EvdeDor.Entites.NetPackage.readFloat(args.ServerPacket.ByteData, (offset + NetByteArray.FLOAT_SIZE * 2)));
                                    updateData.forward = forward;
                                    offset += 12;
                                    updateData.wayPointIndex = EvdeDor.Entites.NetPackage.readInt32(args.ServerPacket.ByteData, offset);
                                    offset += NetByteArray.INT_SIZE;
                                    updateData.wayManagerIndex = EvdeDor.Entites.NetPackage.readInt32(args.ServerPacket.ByteData, offset);
                                    offset += NetByteArray.INT_SIZE;

                                    updatedGameData = true;
									break;
								}
							}
							break;
						case (int)MessageType.CMD_GM_GAME_START:
							// startMatch changes the bike, so it is queued for FixedUpdate rather
							// than run here.
							lock (handlerQueue) handlerQueue.Enqueue(startMatch);
							Debug.Log("CMD_GM_GAME_START");
							break;
						case (int)MessageType.CMD_GM_GAME_STOP:
							Debug.Log("CMD_GM_GAME_STOP");
							break;
						case (int)MessageType.CMD_3D_GAME_EXIT:
							Debug.Log("CMD_3D_GAME_EXIT");
							break;
						case (int)MessageType.CMD_GM_GAME_EXIT:
							// When the player leaving is someone other than the current player,
							// that player is removed from the shared PlayerList. If no entry
							// matches, Remove is called with null.
							ResponseData<RankUser> dt = (ResponseData<RankUser> )JsonUtility.FromJson(args.ServerPacket.Content, typeof(ResponseData<RankUser>));
                            Debug.Log("remove player: " + dt.data.userId);
                            if (dt.data.userId == GameDataManager.getInstance().CurrentPlayer.userId)
							{
                                Debug.Log("Player " + player.user.nickname + " exited");
                            }
							else
							{
								RankUser removedPlayer = null;
								foreach(RankUser i in GameDataManager.getInstance().PlayerList)
								{
									if(i.userId == dt.data.userId)
									{
										removedPlayer = i;
										break;
									}	
								}
								
								GameDataManager.getInstance().PlayerList.Remove(removedPlayer);
							}
						
							break;
						case (int)MessageType.CMD_GM_GAME_OFFLINE:
							Debug.Log("CMD_GM_GAME_OFFLINE");

							break;
						case (int)MessageType.CMD_3D_GAME_FINISHED:
							Debug.Log("CMD_3D_GAME_FINISHED");
							break;
						case (int)MessageType.CMD_3D_GAME_ENTRY:
							ResponseData<EntryGameData> entryGameDt = (ResponseData<EntryGameData> )JsonUtility.FromJson(args.ServerPacket.Content, typeof(ResponseData<EntryGameData>));
							if (entryGameDt != null)
							{
                                // MatchInfo is stored before the status check, so a failed entry
                                // still leaves it updated.
                                GameDataManager.getInstance().MatchInfo = entryGameDt.data.matchInfo;

								// Any status other than 1 closes the link, and the break leaves
								// the switch, so no spawn or start is queued.
								if (entryGameDt.status != 1)
								{
									network.Close();
                                    Debug.Log("Player " + player.user.nickname + " entry failed");
									break;
								}

								doInit = true;
                                IsRaceStared = true;

								int index = 0;
								// The loop variable hides the player field, which is why the
								// comparison uses this.player. For example, being third in
								// playerList sets spawnIndex to 2 and places the bike at
								// m_SPItems[2].
								foreach (RankUser player in entryGameDt.data.playerList)
								{
									if (player.userId == this.player.user.userId)
									{
										spawnIndex = index;
										lock (handlerQueue) handlerQueue.Enqueue(SpwanPosition);
										break;
									}

									index++;
								}

								// A non-zero gameStatus at entry queues startMatch right away
								// instead of waiting for CMD_GM_GAME_START.
								if (GameDataManager.getInstance().MatchInfo.gameStatus != 0)
								{
									lock (handlerQueue) handlerQueue.Enqueue(startMatch);
								}
							}
							break;
						case (int)MessageType.CMD_GM_GAME_READY:
							ResponseData<RankUser> readyDt = (ResponseData<RankUser> )JsonUtility.FromJson(args.ServerPacket.Content, typeof(ResponseData<RankUser>));
							if (readyDt != null)
							{
								// A ready reply with any status other than 1 closes the link.
								if (readyDt.status != 1)
								{
									network.Close();
                                    Debug.Log("close network on CMD_GM_GAME_READY");
									break;
								}
							}
							break;
						case (int)MessageType.CMD_3D_GAME_READY:
							// Picks the spawn point the same way as the entry reply, but from the
							// list in this message.
							ResponseData<List<RankUser>> readyLstDt = (ResponseData<List<RankUser>> )JsonUtility.FromJson(args.ServerPacket.Content, typeof(ResponseData<List<RankUser>>));
							if (readyLstDt != null)
							{
								if (readyLstDt.status != 1)
								{
									network.Close();
                                    Debug.Log("close network on CMD_3D_GAME_READY");
									break;
								}
                                int readyIndex = 0;
                                foreach (RankUser player in readyLstDt.data)
                                {
                                    if (player.userId == this.player.user.userId)
                                    {
                                        spawnIndex = readyIndex;
                                        lock (handlerQueue) handlerQueue.Enqueue(SpwanPosition);
                                        break;
                                    }

                                    readyIndex++;
                                }

                            }
							break;
						case (int)MessageType.CMD_3D_GAME_SYNC_TIME:
							ResponseData<SyncTime> dataTime = (EvdeDor.Entites.ResponseData<EvdeDor.Entites.SyncTime> )JsonUtility.FromJson(args.ServerPacket.Content, typeof(EvdeDor.Entites.ResponseData<EvdeDor.Entites.SyncTime>));
							syncTimes++;
							fixedSeconds = (dataTime.data.t3 - dataTime.data.t1);
							// Trace from the ack: reply 1 sets syncTimes to 1 and sends another
							// sync, reply 2 sets it to 2 and sends another, reply 3 sets it to 3
							// and sends the entry request.
							if (syncTimes >= 3)   // get sync time 3 times
							{
								entryGameCMD();
							}
							else
							{
								syncTimeCMD();
							}

							break;


					}

					
					
                }
				catch(Exception e) {
					// Any exception while handling a server message, not only a JSON error, is
					// logged here and the message is dropped.
					Debug.Log("json parse error:" + e.Message);
					Debug.Log("Failed to serverSocket error." + e.StackTrace);
				}
               
                break;
            default:
                break;
        }
    }

	/// <summary>
	/// Sends a time-sync request whose body is the current UTC Unix time in milliseconds, written
	/// into 8 bytes.
	/// </summary>
	void syncTimeCMD()
	{
		NetPackage syncTimePackage = new NetPackage ();
		syncTimePackage.Header = 0xBD;
		syncTimePackage.SessionId = sessionId;
		// Millisecond is only the millisecond part of the clock, so this id ranges from 0 to 999.
		syncTimePackage.MessageId = DateTime.Now.Millisecond;
		syncTimePackage.MessageType = (int)MessageType.CMD_3D_GAME_SYNC_TIME;
		syncTimePackage.UserId = player.user.userId;
		SyncTime data = new SyncTime ();
		data.t1 = DateTime.Now.Millisecond;
		byte[] sendBytes = new byte[8];
		NetPackage.writeInt64 (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds (), sendBytes, 0);
		syncTimePackage.ByteData = sendBytes;
		syncTimePackage.populateNetPackage ();

		network.SendServerMessage (syncTimePackage.netPackageBytes ());
	}

	/// <summary>
	/// Sends the entry request as JSON: the match id, zero speed, cadence and steer, and playType
	/// 1. The reply is handled in the CMD_3D_GAME_ENTRY case.
	/// </summary>
	void entryGameCMD()
	{
		NetPackage entryGamePackage = new NetPackage ();
		entryGamePackage.Header = 0xBD;
		entryGamePackage.SessionId = sessionId;
		entryGamePackage.MessageId = DateTime.Now.Millisecond;
		entryGamePackage.MessageType = (int)MessageType.CMD_3D_GAME_ENTRY;
		entryGamePackage.UserId = player.user.userId;

		Game3DDataReq data = new Game3DDataReq ();
		data.MatchId = GameDataManager.getInstance().MatchID;
		data.Speed = 0f;
		data.Cadence = 0f;
		data.Steer = 0f;
        data.playType = 1;
		entryGamePackage.Content = JsonUtility.ToJson (data);
		entryGamePackage.populateNetPackage ();
		network.SendServerMessage (entryGamePackage.netPackageBytes ());
	}

	/// <summary>
	/// Needs spawnIndex to be below m_SPItems.Count. It updates both the user's stored pose and
	/// this object's transform from the chosen point.
	/// </summary>
	void SpwanPosition()
	{
		Transform t = m_SPItems [spawnIndex];
		player.user.p = t.position;
		player.user.rotation = t.rotation;
		player.user.forward = t.forward;
		player.user.currentWaypointIndex = 0;

        transform.position = t.position;
        transform.rotation = t.rotation;
        transform.forward = t.forward;
    }

    private void connectToClient()
    {
        network.ClientConnect(clientIP, clientPort);
    }

    private void connectToServer()
    {
        network.ServerConnect(serverIP, serverPort);
    }

	/// <summary>
	/// Runs only from the queue drained in FixedUpdate.
	/// </summary>
	void startMatch()
	{
         bikeScript.stoped = false;
    }

    NetPackage gameDataPackage = new NetPackage();
    /// <summary>
    /// Builds a CMD_GM_GAME_DATA packet from the current bike state and publishes it in dataPackage
    /// for the send thread; it does nothing before the race starts, after it finishes, or when
    /// there is no bikeScript.
    /// </summary>
    public void sendUserData() {
        if (!IsRaceStared || bikeScript == null)
            return;

        if (IsRaceFinished)
        {
            return;
        }

        gameDataPackage.Header = 0xBD;
        gameDataPackage.SessionId = sessionId;
        gameDataPackage.MessageId = DateTime.Now.Millisecond;
        gameDataPackage.MessageType = (int)MessageType.CMD_GM_GAME_DATA;
        gameDataPackage.UserId = player.user.userId;

        byte[] tempData = gameDataPackage.ByteData;

        // Each write returns the offset just past its value, which the next write uses. The first
        // slot holds the constant 1 and the fifth slot holds 0f.
        int offset = EvdeDor.Entites.NetPackage.writeInt32(1, tempData, 0);
        offset = EvdeDor.Entites.NetPackage.writeFloat(speed, tempData, offset);
        offset = EvdeDor.Entites.NetPackage.writeFloat(cadence, tempData, offset);
        offset = EvdeDor.Entites.NetPackage.writeFloat(bikeScript.steer, tempData, offset);
        offset = EvdeDor.Entites.NetPackage.writeFloat(0f, tempData, offset);
        offset = EvdeDor.Entites.NetPackage.writeFloat(transform.position.x, tempData, offset);
        offset = EvdeDor.Entites.NetPackage.writeFloat(transform.position.y, tempData, offset);
        offset = EvdeDor.Entites.NetPackage.writeFloat(transform.position.z, tempData, offset);
        // Unlike the 52-byte incoming record, this layout carries the rotation as four quaternion
        // floats between the position and the forward vector.
        offset = EvdeDor.Entites.NetPackage.writeFloat(transform.rotation.x, tempData, offset);
        offset = EvdeDor.Entites.NetPackage.writeFloat(transform.rotation.y, tempData, offset);
        offset = EvdeDor.Entites.NetPackage.writeFloat(transform.rotation.z, tempData, offset);
        offset = EvdeDor.Entites.NetPackage.writeFloat(transform.rotation.w, tempData, offset);
        offset = EvdeDor.Entites.NetPackage.writeFloat(transform.forward.x, tempData, offset);
        offset = EvdeDor.Entites.NetPackage.writeFloat(transform.forward.y, tempData, offset);
        offset = EvdeDor.Entites.NetPackage.writeFloat(transform.forward.z, tempData, offset);
        // The waypoint index comes from player, and the last slot holds the constant 1.
        offset = EvdeDor.Entites.NetPackage.writeInt32(player.currentWaypointIndex, tempData, offset);
        offset = EvdeDor.Entites.NetPackage.writeInt32(1, tempData, offset);

        gameDataPackage.populateNetPackage();
        
        // A new array each time: the send thread sends a whole packet, never one half rewritten.
        dataPackage = gameDataPackage.netPackageBytes();
    }

    /// <summary>
    /// Sends a ready request with the same JSON body as entryGameCMD but no playType; the reply is
    /// handled in the CMD_GM_GAME_READY case.
    /// </summary>
    void GameReadyAction()
	{
		NetPackage gameReadyPackage = new NetPackage ();
		gameReadyPackage.Header = 0xBD;
		gameReadyPackage.SessionId = sessionId;
		gameReadyPackage.MessageId = DateTime.Now.Millisecond;
		gameReadyPackage.MessageType = (int)MessageType.CMD_GM_GAME_READY;
		gameReadyPackage.UserId = player.user.userId;

		Game3DDataReq data = new Game3DDataReq ();
		data.MatchId = GameDataManager.getInstance().MatchID;
		data.Speed = 0f;
		data.Cadence = 0f;
		data.Steer = 0f;
		gameReadyPackage.Content = JsonUtility.ToJson (data);
		gameReadyPackage.populateNetPackage ();
		network.SendServerMessage (gameReadyPackage.netPackageBytes ());
	}

    /// <summary>
    /// The latest complete packet for the send thread. sendUserData replaces it as a whole and
    /// never edits it in place.
    /// </summary>
    byte[] dataPackage = new byte[87];
    EvdeDor.Entites.Game3DData updateData = new EvdeDor.Entites.Game3DData();
    bool updatedGameData = false;
    /// <summary>
    /// Applies each received record at most once: the flag is cleared after use, and the lock keeps
    /// the handler from changing updateData halfway through.
    /// </summary>
    private void updatePosition()
    {
        lock (handlerQueue)
        if(updatedGameData)
        {
            // The throttle comes from the server-reported speed through the banded mapping below.
            bikeScript.Mythrottle = convertSpeedToThrottle(updateData.speed * 1f);

            bikeScript.deviceSpeed = updateData.speed;
            bikeScript.cad = updateData.cadence;

            updatedGameData = false;
        }
    }

	/// <summary>
	/// Maps a speed to a throttle: each band adds 0.01 and the speed modulo 5 adds a fine part of
	/// 0.001 per unit. Example: 12 falls in [9, 14), giving 0.02 + 2 * 0.001 = 0.022. Speed 3 gives
	/// 0.003. Speeds of 50 or more, negative speeds and NaN all reach the final else and give 0.1.
	/// </summary>
	float convertSpeedToThrottle(float speed)
	{
        if (speed == 0) {
            return 0;
        } else if (speed > 0 && speed < 5) {
            return speed % 5 * 0.001f;
        } else if (speed >= 5 && speed < 9) {
            return 0.01f + speed % 5 * 0.001f;
        } else if (speed >= 9 && speed < 14) {
            return 0.02f + speed % 5 * 0.001f;
        } else if (speed >= 14 && speed < 19) {
            return 0.03f + speed % 5 * 0.001f;
        } else if (speed >= 19 && speed < 24) {
            return 0.04f + speed % 5 * 0.001f;
        } else if (speed >= 24 && speed < 34) {
            return 0.05f + speed % 5 * 0.001f;
        } else if (speed >= 34 && speed < 39) {
            return 0.06f + speed % 5 * 0.001f;
        } else if (speed >= 39 && speed < 44) {
            return 0.07f + speed % 5 * 0.001f;
        } else if (speed >= 44 && speed < 49) {
            return 0.08f + speed % 5 * 0.001f;
        } else if (speed >= 49 && speed < 50) {
            return 0.09f + speed % 5 * 0.001f;
        } else {
            return 0.1f;
        }
    }
    /// <summary>
    /// Needs a GameObject named "SpawnPoints" with a SpawnPointManager; without it, Find returns
    /// null and this throws. The list keeps the manager's item order, which sets which index each
    /// player gets.
    /// </summary>
    void GetSpawnpoints()
    {
        var sp = GameObject.Find("SpawnPoints").GetComponent<SpawnPointManager>();
        m_SPItems = new List<Transform>();
        foreach (var item in sp.GetWaypointItems())
        {
            m_SPItems.Add(item.transform);
        }
    }

    bool sendThreadRunning = true;
    /// <summary>
    /// Resends the latest packet every 200 ms while the race runs. Because the packet is rebuilt
    /// every 0.6 s, each packet goes out about three times.
    /// </summary>
    private void SendGameThread()
    {
        while (sendThreadRunning)
        {
            if (IsRaceStared)
            {
                network.SendServerMessage(dataPackage);
            }
            Thread.Sleep(200);
        }
    }
    Thread sendThread;
}
