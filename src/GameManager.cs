/*
 * Runs one bike race scene: it takes the local rider's match data and live speed over a client
 * socket, joins the game server, spawns every racer and exchanges position and speed packets.
 * Network handlers mostly queue work into lists (players to add, remote updates, removals) and set
 * flags, and Update and FixedUpdate drain those lists and flags each frame. Start opens the client
 * socket. A client match message opens the server connection, and the server ACK triggers the
 * entry request whose reply spawns the racers. Spawning the local rider starts a countdown, after
 * which RaceTime runs until the finish, when GameOver reports the time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RacingGameKit.Helpers;
using EvdeDor.Entites;
using ProgressBar;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// 游戏管理器
public class GameManager : MonoBehaviour
{
	/// <summary>
	/// Set only when the local rider's bike is spawned; while non-null, addPlayer refuses to spawn
	/// the local player again.
	/// </summary>
	public Transform currentBiker;

	/// <summary>
	/// Created in connectToServer once the client socket delivers match data; until then it is
	/// null.
	/// </summary>
	GameNetwork serverHelper;
	/// <summary>
	/// Obtained in initData from SocketHelper.GetInstance and connected on port 8721 of clientIP.
	/// </summary>
	SocketHelper clientHelper;
	public Transform biker1Prefab, biker2Prefab, biker3Prefab,mainCamera;
	public BikeCamera mainCameraScript;

	/// <summary>
	/// Receives a clone of each other rider announced by the server.
	/// </summary>
	public List<RankUser> playerList = new List<RankUser> ();


	/// <summary>
	/// GamePlayer entries queued by the entry handlers; FixedUpdate spawns each through addPlayer
	/// and then clears the list.
	/// </summary>
	private ArrayList addedPlayerList = new ArrayList ();
	/// <summary>
	/// Maps a user id turned into a string to its spawned GamePlayer; every lookup and removal uses
	/// the same string form.
	/// </summary>
	private Hashtable playerTable = new Hashtable ();
	/// <summary>
	/// Game3DData built from CMD_GM_GAME_DATA packets; updateUserPosition applies and clears them
	/// each frame.
	/// </summary>
	private ArrayList updatePlayerList = new ArrayList ();

	/// <summary>
	/// Replaced by the matchId in the client's type 1 message before the server connection is
	/// opened.
	/// </summary>
	private int matchId = 10;

	public string clientIP = "127.0.0.1";
	public string serverIP = "127.0.0.1";

	public bool newPlayer;
	/// <summary>
	/// Seconds between outgoing state packets; FixedUpdate resets timer to this value after each
	/// send attempt.
	/// </summary>
	private float updateFreq = 1.0f;
	[HideInInspector]
	public float timer = 1.0f;
	/// <summary>
	/// Assigned from the client's type 1 message; the server handlers, addPlayer and the senders
	/// all dereference it.
	/// </summary>
	private RankUser currentPlayer;
	private int sessionId;
	/// <summary>
	/// Becomes true on the server ACK and gates both sendUserData and the finish packet in
	/// GameOver.
	/// </summary>
	private bool networkStatus;

	/// <summary>
	/// User ids queued by the exit, finished and offline handlers; Update removes them and clears
	/// the list.
	/// </summary>
	private ArrayList removePlayers = new ArrayList ();

	[HideInInspector]
	public bool IsRaceStared { get; set; }

	[HideInInspector]
	public bool IsRaceFinished { get; set; }

	/// <summary>
	/// A waypoint counts as reached once it is closer than a random value between this and this
	/// plus 3.
	/// </summary>
	public float nextWPCoef = 10;

	// 排行榜滚动内容
	public RectTransform scrollableContent;

	public Transform rankUserItemPrefab;

	public Transform rankUserPositionBar;
	public RectTransform rankUserPositionBarContent;

	public RectTransform topRankContent;

	public Transform notice, gameOver;

	public Transform rankUserListPanel,noticePanel;

	/// <summary>
	/// Raised by CMD_3D_GAME_FINISHED and cleared by the first showTopRank call that sees it.
	/// </summary>
	private bool IsTopRank { get; set;}

	// 完成比赛榜
	public RectTransform finishedRankGrid;
	private bool WillReCalculate = true;
	public Texture icon;

	private RankUserProgress progress;
	/// <summary>
	/// Counts down to the next once-per-second updateUserBeacon refresh.
	/// </summary>
	float rankTimer = 1f;

	/// <summary>
	/// Appended to by every finished message and never cleared.
	/// </summary>
	private List<FinalRankUser> topRank = new List<FinalRankUser> ();

	/// <summary>
	/// Replaced wholesale by each rank list message.
	/// </summary>
	private List<FinalRankUser> rankList = new List<FinalRankUser> ();


	public Transform loading,loadingBar;
	ProgressRadialBehaviour radiaBehaviour;

	/// <summary>
	/// Throttle value from the previous send. With the current throttle, it lets exactly one
	/// zero-throttle packet out after the rider stops: 0.02 sends, then 0 still sends because the
	/// last was 0.02, then the next 0 is skipped.
	/// </summary>
	private float lastSpeed;

	/// <summary>
	/// BikeControl of the local rider's bike; null until that bike is spawned, which Update's
	/// countdown and sendUserData both check.
	/// </summary>
	private BikeControl bikeScript;

	/// <summary>
	/// Grows by frame time while the race runs; shown by updateNow and sent by GameOver.
	/// </summary>
	private float RaceTime {get;set;}

	// 用户位置标志
	public Transform userBeacon;

	public Transform _wayPointManager;
	private WayPointManager wayPointManagerScript;
	[HideInInspector]
	private List<Transform> m_WPItems;
	/// <summary>
	/// Index of the next waypoint to reach; calRemindDistance sums the route from here.
	/// </summary>
	private int m_CurrentWaypointIndex = 0;

	public Vector3 ProbableWaypointPosition,RelativeWaypointPosition, ProbableWaypointPositionNew, RelativeWaypointPositionNew;
	public float RGKSteerFirst;

	private float RGKSteerCorrectionFactor;
	public bool m_IsSteeringLocked;

	private float m_NextWPDistance;
	private float m_DirectionFactor;

	protected float SteerFactor ;
	/// <summary>
	/// Set to CONNECTING_SERVER by connectToServer; Update turns that into INIT_COMPLETE once and
	/// starts initCompleted.
	/// </summary>
	SceneLoadState loadState;

	private bool IsRankList {get;set;}

	public int IsCircular {get;set;}

	/// <summary>
	/// Computed once, when the local rider spawns, from the spawn point through all waypoints; the
	/// beacon and percentage maths divide by it.
	/// </summary>
	float raceTotalDistance = 0f;
	/// <summary>
	/// Distance covered, refreshed each second by updateUserBeacon and sent in every state packet.
	/// </summary>
	float racerDistance = 0f;

	/// <summary>
	/// Keeps Update from calling GameOver more than once.
	/// </summary>
	private bool gameFinishedShow = false;

	private RankUserControl rankUserController;

	private TopRankControl2 topRankController2;

	public RectTransform myBeacon,myBeacon2;

	public RectTransform gameInfoPanel;

	public RectTransform currentTimeText;
	Text currentTimeTextCmp;

	public RectTransform currentDistance;
	Text currentDistanceTextCmp;

	public RectTransform playersBeaconPanel;


	public RectTransform playerCadence;
	Text playerCadenceTextCmp;

	public RectTransform distancePrecent;

	public RectTransform playerBeaconPrefab;

	public RectTransform startTimer;

	/// <summary>
	/// Moved straight along world forward at the device speed each physics step while racing.
	/// </summary>
	CharacterController cc;
	public Transform ccTransform;

	private List<Vector3> splinePoints = new List<Vector3> ();

	// Use this for initialization
	void Start ()
	{
		// Components are cached before updateNow and initData because both use them.
		timer = updateFreq;
		IsRaceStared = false;
		IsRaceFinished = false;

        mainCameraScript = mainCamera.GetComponent<BikeCamera>();

		radiaBehaviour = loadingBar.GetComponent<ProgressRadialBehaviour> ();

		wayPointManagerScript = _wayPointManager.GetComponent<WayPointManager>();
		// Needs wayPointManagerScript from the previous line; the list it fills feeds every
		// distance and route calculation.
		GetWaypoints ();

		radiaBehaviour.Value = 5;


		rankUserController = scrollableContent.GetComponent<RankUserControl>();

		currentTimeTextCmp = currentTimeText.GetComponent<Text>();
		currentDistanceTextCmp = currentDistance.GetComponent<Text>();
		playerCadenceTextCmp = playerCadence.GetComponent<Text>();

		cc = ccTransform.GetComponent<CharacterController>();

		// ctime starts at 1, so this first call only counts down and writes no text yet.
		updateNow ();
		initData ();

	}

	void OnDestroy ()
	{

		closeSockets ();
	}

	void closeSockets ()
	{

		// Each helper is closed and then unsubscribed, so late events no longer reach this object.
		if (serverHelper != null) {
			serverHelper.Closed ();
			serverHelper.ReciviedEvent -= onReceivedEvent;
		}



		if (clientHelper != null) {
			clientHelper.Closed ();
			clientHelper.ReciviedEvent -= OnClientReceivedEvent;
		}
	}

	// Update is called once per frame
	void Update ()
	{
        updateNow();

		// waitingCounter is -1 once the countdown is over, and bikeScript exists only after the
		// local bike spawned, so the countdown ticks only between those two points.
		if (waitingCounter != -1 && bikeScript != null) {
			startCounter ();
		}
			
		if (IsRaceStared) {
			RaceTime += Time.deltaTime;
		}


		// Queued remote updates are applied before queued removals, so a rider updated and removed
		// in the same frame is still destroyed.
		updateUserPosition ();
		foreach (string userId in removePlayers) {

			removePlayer (userId);

		}
	
		removePlayers.Clear ();

		// Beacon, distance and percentage texts refresh once per second, not every frame.
		rankTimer -= Time.deltaTime;
		if (rankTimer <= 0) {
			rankTimer = 1f;

			updateUserBeacon ();
		}

		// show game scene
		if (loadState == SceneLoadState.CONNECTING_SERVER) {
			// The state is changed at once, so initCompleted starts only once; the bar is set to
			// 80 and then 100 in the same frame.
			loadState = SceneLoadState.INIT_COMPLETE;
			radiaBehaviour.Value = 80;
			StartCoroutine ("initCompleted");
			radiaBehaviour.Value = 100;

		} 
			
		// Both calls act only when a server handler has raised the matching flag.
		showTopRank ();

		showRankList ();

		// Handles a finish flagged outside CalculateRoute, with gameFinishedShow keeping it to one
		// call.
		if (IsRaceStared && IsRaceFinished && !gameFinishedShow) {
			gameFinishedShow = true;
			GameOver (); 
		}
	}


	void FixedUpdate ()
	{


		// addPlayer skips ids already in playerTable, so a rider queued twice is spawned once.
		foreach (GamePlayer player in addedPlayerList) {
			
			addPlayer (player.user, player.steer, player.speed, player.cadence);
		
		}
		addedPlayerList.Clear ();

		timer -= Time.deltaTime;
		if (timer <= 0) {
			timer = updateFreq;
			sendUserData ();
		}

		// SimpleMove takes a speed in units per second and applies gravity itself, so deviceSpeed
		// drives the bike's collider forward.
		if (IsRaceStared && !IsRaceFinished) {
			cc.SimpleMove (Vector3.forward * bikeScript.deviceSpeed);
		}
	}


	public void onReceivedEvent (object sender, GameNetwork.SocketCustomEventArgs args)
	{
		try {
		// Any exception thrown in any case, such as a failed JSON parse or a null currentPlayer,
		// is caught below and the message is dropped after logging.
		switch ((MessageType)args.Data.MessageType) {
			case MessageType.CMD_GM_ACK: 
					// The ACK is answered with a game entry request that echoes the received
					// header and session id and carries the match id with zero speed, cadence and
					// steer.
					NetPackage package = new NetPackage();
					package.Header = args.Data.Header;
					package.SessionId = args.Data.SessionId;
					package.MessageId = DateTime.Now.Millisecond;
					package.MessageType = (int)MessageType.CMD_GM_GAME_ENTRY;
					package.UserId = currentPlayer.userId;
					package.Content =  JsonUtility.ToJson(new Game3DDataReq(){MatchId = matchId,Speed=0, Cadence=0, Steer=0});
					package.populateNetPackage();				
					// MessageId is the millisecond part of the clock, a value from 0 to 999.
					serverHelper.SendMessage( package.netPackageBytes());

					sessionId = args.Data.SessionId;
					networkStatus = true;
				break;
			// Announces a single rider joining; the local user's own announcement is ignored here.
			case MessageType.CMD_GM_GAME_ENTRY:
				{
					Debug.Log("CMD_GM_GAME_ENTRY" + args.Data.Content);
					ResponseData<RankUser> response = JsonUtility.FromJson<ResponseData<RankUser>>(args.Data.Content);

					if (response.data.userId != currentPlayer.userId) {
						
						RankUser newPlayer = response.data.Clone() as RankUser;
						playerList.Add(newPlayer);


						GamePlayer gPlayer = new GamePlayer();
						gPlayer.user = newPlayer;
						gPlayer.speed = 0;
						gPlayer.steer = 0;
						gPlayer.cadence = 0;	
						gPlayer.position = newPlayer.p;
						gPlayer.rotation = newPlayer.rotation;

						// Only queued here; FixedUpdate performs the spawn.
						addedPlayerList.Add(gPlayer);
					} 
				}
					break;

				// Carries the full rider list; a status other than 1 leaves the switch without
				// spawning anyone.
				case MessageType.CMD_3D_GAME_ENTRY:
					{
						Debug.Log("CMD_3D_GAME_ENTRY:" + args.Data.Content);
						ResponseData<List<RankUser>> response = JsonUtility.FromJson<ResponseData<List<RankUser>>>(args.Data.Content);

						if (response != null) {
							if (response.status != 1) {
									break;
							}

							foreach (RankUser element in response.data) {

								if (element.userId != currentPlayer.userId) {

									RankUser newPlayer = element.Clone() as RankUser;
									playerList.Add(newPlayer);

									GamePlayer gPlayer = new GamePlayer();
									gPlayer.user = newPlayer;
									gPlayer.speed = 0;
									gPlayer.steer = 0;
									gPlayer.cadence = 0;	
									gPlayer.position = element.p;
									gPlayer.rotation = element.rotation;

									addedPlayerList.Add(gPlayer);

								} else {
									// The local user's entry only supplies the spawn position and
									// rotation for currentPlayer.
									currentPlayer.p = element.p;
									currentPlayer.rotation = element.rotation;
								}
							}

							// The local rider is queued after the others, using whatever position
							// currentPlayer holds if the list lacked that user.
							GamePlayer player = new GamePlayer();
							player.user = currentPlayer;
							player.speed = 0;
							player.steer = 0;
							player.cadence = 0;	
							player.position = currentPlayer.p;
							player.rotation = currentPlayer.rotation;

							addedPlayerList.Add(player);
						}
					}
					break;

				case MessageType.CMD_GM_GAME_START:
						break;

				// Exit, finished and offline messages all queue the rider's id for removal in the
				// next Update.
				case MessageType.CMD_GM_GAME_EXIT:{
						ResponseData<Game3DData> response = JsonUtility.FromJson<ResponseData<Game3DData>>(args.Data.Content);

						removePlayers.Add(string.Empty + response.data.userId);
						break;
					}
				case MessageType.CMD_GM_GAME_FINISHED: 
					{
						ResponseData<Game3DData> response = JsonUtility.FromJson<ResponseData<Game3DData>>(args.Data.Content);

						removePlayers.Add(string.Empty + response.data.userId);

						break;
					}
				case MessageType.CMD_GM_GAME_OFFLINE: 
					{
						ResponseData<Game3DData> response = JsonUtility.FromJson<ResponseData<Game3DData>>(args.Data.Content);
						
						removePlayers.Add(string.Empty + response.data.userId);

						break;
					}
				// Binary payload with speed as a float at byte offset 0 and cadence at offset 4.
				case MessageType.CMD_GM_GAME_DATA:{
						Game3DData player = new Game3DData();
						int startPos = 0;
						player.speed = NetPackage.readFloat(args.Data.ByteData, startPos);
						startPos += 4;
						player.cadence = NetPackage.readFloat(args.Data.ByteData, startPos);
						startPos += 4;

						player.userId = args.Data.UserId;
						updatePlayerList.Add(player);

					
						break;
					}
				case MessageType.CMD_3D_GAME_PLAYERS:
						
						break;


				// Final results are appended to topRank and shown by showTopRank on the next
				// frame.
				case MessageType.CMD_3D_GAME_FINISHED:
						{
						Debug.Log("CMD_3D_GAME_FINISHED:" + args.Data.Content);
						ResponseData<List<FinalRankUser>> response = JsonUtility.FromJson<ResponseData<List<FinalRankUser>>>(args.Data.Content);

						foreach(FinalRankUser rankUser in response.data) {
							topRank.Add(rankUser);
						}

						 IsTopRank = true;
				
						}
						break;
				
				// A null content leaves the previous rank list in place.
				case MessageType.CMD_3D_GAME_RANK_LIST: {
						if (args.Data.Content != null) {
							Debug.Log("CMD_3D_GAME_RANK_LIST:" + args.Data.Content);
							ResponseData<List<FinalRankUser>> response = JsonUtility.FromJson<ResponseData<List<FinalRankUser>>>(args.Data.Content);
							
							rankList.Clear();
							foreach(FinalRankUser rankUser in response.data) {
								rankList.Add(rankUser);
							}
							IsRankList = true;
						}

						break;

					}
				}
			} catch(Exception e) {
				Debug.Log("json parse error:" + e.Message);
			}
	}

	public void OnClientReceivedEvent (object sender, RacingGameKit.Helpers.SocketHelper.SocketCustomEventArgs args)
	{

		// STATE packets are ignored; only DATA packets are parsed.
		switch (args.DataType) {
            case EvdeDor.Entites.DataType.STATE:
				break;
            case EvdeDor.Entites.DataType.DATA:
				{

				try {
						
						ClientPacket package = args.Data;
						// Type 1 carries the match and user; currentPlayer is set before
						// connectToServer, so it exists before any server message can arrive.
						if (package.type == 1) {

							MessageData md = JsonUtility.FromJson<MessageData>(package.data);

							matchId = md.matchId;
							currentPlayer = md.user;
							radiaBehaviour.Value = 50;
							connectToServer ();

						} else if (package.type == 2) {
							
							// Type 2 carries live speed and cadence and is dropped until the local
							// bike exists.
							if (bikeScript == null) {
								break;
							}
							SPD spdInfo = JsonUtility.FromJson<SPD> (package.data);
							bikeScript.deviceSpeed = spdInfo.speed;
							currentPlayer.cadence = spdInfo.cadence;

							// deviceSpeed is stored even before the start, which is how
							// startCounter detects a false start; throttle and cadence follow the
							// device only during the race.
							if (IsRaceStared && !IsRaceFinished) {
								bikeScript.mythrottle =  convertSpeedToThrottle(spdInfo.speed);
								bikeScript.cad = spdInfo.Cadence;
							}

						}

				} catch (Exception ex) {
					Debug.Log (ex.StackTrace);
				}

				break;
				}

		}

	}

	public void addPlayer (RankUser user, float steer, float  speed, float cadence)
	{

		// Duplicate spawns are refused by the string id key.
		if (playerTable.ContainsKey (user.userId + string.Empty)) {

			return;
		}
			
		if (user.userId == currentPlayer.userId && currentBiker != null) {
			return;
		}

		bool isChoosen = false;

		if (user.userId == currentPlayer.userId) {
			isChoosen = true;
		}
		rankUserController.updateDistance ();

		// Every rider, local or remote, is spawned from biker1Prefab.
		Transform biker = Instantiate (biker1Prefab);
		GamePlayer player = new GamePlayer ();
		player.user = user;
		player.transform = biker;
		player.speed = speed;
		player.steer = steer;
		player.cadence = cadence;
		player.position = user.p;
		player.rotation = user.rotation;


		BikeControl bikeScr = player.transform.GetComponent<BikeControl>();
		// Spawned bikes start uncontrolled; only the local rider's bike is switched to active
		// control below.
		bikeScr.activeControl = false;

		playerTable.Add (user.userId + string.Empty, player);

		biker.position = user.p;
		biker.rotation = user.rotation;


		RouteManager routeMgr = player.transform.GetComponent<RouteManager>();
		// Runs after the bike has been placed at the spawn position, so the route index is found
		// from that position.
		routeMgr.CalCurrentIndex();
		bikeScr.gameStarted = true;

		if (user.userId == currentPlayer.userId) {

			bikeScr.activeControl = true;

			bikeScript = bikeScr;

			currentBiker = biker;

			bikeScr.steer = 0;

			mainCameraScript.target = biker;
			mainCameraScript.setPlayerCamera ();

			// Relies on currentBiker having been set just above, since the total is measured from
			// the bike's spawn point.
			raceTotalDistance = calRaceDistance ();

			bikeScr.gameStarted = true;

			// The countdown begins one second later.
			StartCoroutine(GameStartAction());


		} else {
			
			addUserPosition (player);
		}
	}


	public void sendUserData ()
	{
		// Nothing is sent before the server ACK or before the local bike exists.
		if ( !networkStatus || bikeScript == null) {
			return;
		}

		if (lastSpeed == 0 && bikeScript.mythrottle == 0) {
			return;
		}
	
		if (IsRaceFinished) {
			return;
		}
			
		NetPackage package = new NetPackage ();
		package.Header = 189;
		package.SessionId = sessionId;
		package.MessageId = DateTime.Now.Millisecond;

		package.MessageType = (int)MessageType.CMD_GM_GAME_DATA;
		package.UserId = currentPlayer.userId;
		// One int and eleven floats are written at four bytes each, filling all 48 bytes: match
		// id, speed, a zero, steer, distance, position x, y, z and rotation x, y, z, w.
		byte[] data = new byte[48];
		int pos = 0;
		pos = NetPackage.writeInt32 (matchId, data, pos);
		pos = NetPackage.writeFloat (bikeScript.speed, data, pos);
		pos = NetPackage.writeFloat (0, data, pos);
		pos = NetPackage.writeFloat (bikeScript.steer, data, pos);
		pos = NetPackage.writeFloat (racerDistance, data, pos);
		pos = NetPackage.writeFloat (currentBiker.position.x, data, pos);
		pos = NetPackage.writeFloat (currentBiker.position.y, data, pos);
		pos = NetPackage.writeFloat (currentBiker.position.z, data, pos);
		pos = NetPackage.writeFloat (currentBiker.rotation.x, data, pos);
		pos = NetPackage.writeFloat (currentBiker.rotation.y, data, pos);
		pos = NetPackage.writeFloat (currentBiker.rotation.z, data, pos);
		pos = NetPackage.writeFloat (currentBiker.rotation.w, data, pos);

		// The local rank entry is updated at the send rate, so the rank list refreshes once per
		// second.
		currentPlayer.raceTime = RaceTime;
		currentPlayer.distance = racerDistance;
		rankUserController.updateDistance ();

		// Stores the throttle rather than the speed written into the packet.
		lastSpeed = bikeScript.mythrottle;

		package.ByteData = data;
		package.populateNetPackage ();				
		serverHelper.SendMessage (package.netPackageBytes ());

	}

	public void addUserPosition (GamePlayer user)
	{

		// Each remote rider gets a beacon under playersBeaconPanel, which updatePlayerBeacon moves
		// along the bar.
		RectTransform beacon = Instantiate(playerBeaconPrefab);
	
		beacon.transform.parent = playersBeaconPanel.transform;

		user.beacon = beacon;

	}

	private void updateUserPosition ()
	{

		foreach (Game3DData player in updatePlayerList) {

			// A Hashtable returns null for a missing key, so updates for riders not spawned or
			// already removed are skipped.
			GamePlayer playerInfo = (GamePlayer)playerTable [string.Empty + player.userId];

			if (playerInfo != null) {


				BikeControl bikeScr = playerInfo.transform.GetComponent<BikeControl>();

				bikeScr.mythrottle = convertSpeedToThrottle(player.speed);
				bikeScr.deviceSpeed = player.speed;
				bikeScr.cad = player.cadence;

				playerInfo.speed = player.speed;
				playerInfo.cadence = player.cadence;

				RouteManager routeMgr = playerInfo.transform.GetComponent<RouteManager>();

				// Distance covered is the route length minus what remains from the bike's current
				// position.
				playerInfo.user.distance = routeMgr.totalDistance - routeMgr.calRemindDistance();

				playerInfo.user.raceTime = player.raceTime;

				updatePlayerBeacon(playerInfo);
			}
		}
		// Refreshes the rank list only when at least one update was applied.
		if (updatePlayerList.Count > 0) {
			rankUserController.updateDistance();
		}
		updatePlayerList.Clear ();

	}

	private void removePlayer (string userId)
	{

		// Missing ids are tolerated; the key is removed either way.
		GamePlayer gameUser = (GamePlayer)playerTable [userId];

		if (gameUser != null) {

			Destroy (gameUser.transform.gameObject);

			rankUserController.removeItem(userId);
			gameUser.transform = null;

		}

		playerTable.Remove (userId);
	}

	void initData ()
	{

		clientHelper = SocketHelper.GetInstance ();
		clientHelper.ReciviedEvent += OnClientReceivedEvent;
		// Received client packets then drive the rest of the startup through
		// OnClientReceivedEvent.
		clientHelper.connect (clientIP, 8721);

		radiaBehaviour.Value = 40;

		progress = rankUserPositionBar.GetComponent<RankUserProgress> ();



	}

	void connectToServer ()
	{
		


		// A new connection is made on every call, on port 8080 of serverIP.
		serverHelper = new GameNetwork ();
		serverHelper.ReciviedEvent += onReceivedEvent;
		serverHelper.connect (serverIP, 8080);
		loadState = SceneLoadState.CONNECTING_SERVER;

    }

    IEnumerator initCompleted()
    {
        // Shows the loading bar for three seconds before its animation plays and the bar is
        // destroyed.
        yield return new WaitForSeconds(3f);

        radiaBehaviour.Value = 100;
        Animator anim = loading.GetComponent<Animator>();

        anim.SetBool("anim", true);
        // 完成后的动画
        Destroy(radiaBehaviour.gameObject);
        radiaBehaviour = null;

        // Assigned before loadRankList sends its request, so showRankList has a controller when
        // the reply arrives.
        topRankController2 = topRankContent.GetComponent<TopRankControl2>();

        StartCoroutine(loadRankList());

    }

	void updateUserBeacon(){
		if (IsRaceStared && !IsRaceFinished && currentBiker != null) {
			
			float remindDistance = currentBiker.GetComponent<RouteManager>().calRemindDistance();

			
			// Maps progress from 0 to 1 onto -100 to 100: with a total of 2000 and 500 remaining,
			// (1 - 0.25) * 200 - 100 gives 50.
			float posX = (1 - remindDistance/raceTotalDistance) * 200 - 100;

			iTween.MoveTo(myBeacon.gameObject, iTween.Hash("x", posX, "easeType", "easeInOutExpo", "isLocal", true));
			iTween.MoveTo(myBeacon2.gameObject, iTween.Hash("x", posX, "easeType", "easeInOutExpo", "isLocal", true));
			racerDistance = raceTotalDistance - remindDistance;
			// Shown in kilometres with two decimals, so 1500 covered reads 1.50.
			currentDistanceTextCmp.text = string.Format ("{0:0.00}", racerDistance/1000);

			float precent = 1 - remindDistance/raceTotalDistance;
			// Progress below zero, when the remaining route is longer than the total, is shown as
			// 0.
			precent = precent < 0?0:precent;
			distancePrecent.GetComponent<Text>().text = string.Format("{0:P}",precent);

			playerCadenceTextCmp.text = string.Format ("{0}", currentPlayer.cadence);

		}
	}

	void updatePlayerBeacon(GamePlayer player){
		if (player.user.userId != currentPlayer.userId) {
			
			// Simplifies to distance / total * 200 - 100, so a rider at 1000 of 2000 sits at 0,
			// the bar's centre.
			float posX = (1 -  (raceTotalDistance - player.distance)/raceTotalDistance) * 200 - 100;
			
			iTween.MoveTo(player.beacon.gameObject, iTween.Hash("x", posX, "easeType", "easeInOutExpo", "isLocal", true));
			
		}
	}



	//Calculates the route and the steering stuff
	void CalculateRoute()
	{
		// Position of the target waypoint in world space; the next line reads its allowed width to
		// each side.
		Vector3 pos = _wayPointManager.TransformPoint(m_WPItems[m_CurrentWaypointIndex].localPosition);
		
		WayPointItem wpItem = m_WPItems[m_CurrentWaypointIndex].GetComponent<WayPointItem>();
		float leftWideDistance = wpItem.LeftWide;
		float rightWideDistance = wpItem.RightWide;
		
		//Calculation of possible Waypoints slightly to side from the beginning and end of the Waypoint
		ProbableWaypointPosition = new Vector3(pos.x, currentBiker.transform.position.y, pos.z);
		
		RelativeWaypointPosition = transform.InverseTransformPoint (ProbableWaypointPosition);
		
		m_NextWPDistance = Vector3.Distance(currentBiker.position, ProbableWaypointPosition);
		
		// The waypoint's sideways offset is fed to Sin as degrees and scaled by the distance to
		// give a lateral shift.
		m_DirectionFactor = Mathf.Sin(RelativeWaypointPosition.x * Mathf.Deg2Rad) * m_NextWPDistance;
		
		
		// For waypoints whose yaw is between 180 and 360 degrees the shift is mirrored.
		if (m_WPItems [m_CurrentWaypointIndex].eulerAngles.y > 180f) {
			if (m_WPItems [m_CurrentWaypointIndex].eulerAngles.y < 360f) {
				m_DirectionFactor *= -1;
			}
		}
		
		// Keeps the shift within the waypoint's widths: with RightWide 3 a shift of 5 becomes 3,
		// and with LeftWide 2 a shift of -5 becomes -2.
		if (m_DirectionFactor > 0 && Mathf.Abs (m_DirectionFactor) > rightWideDistance) {
			m_DirectionFactor = rightWideDistance;
		} else if (m_DirectionFactor < 0 && Mathf.Abs (m_DirectionFactor) > leftWideDistance) {
			m_DirectionFactor = leftWideDistance * -1f;
		}
		
		// The clamped shift is applied along world z at the biker's height.
		ProbableWaypointPositionNew = new Vector3 (pos.x, currentBiker.position.y, pos.z + m_DirectionFactor);
		
		RelativeWaypointPositionNew = currentBiker.InverseTransformPoint (ProbableWaypointPositionNew);
		
		
		CalculateSteerSmoothing ();
		
		// Steering moves at most 0.1 toward the target on each call.
		bikeScript.steer =  Mathf.MoveTowards(bikeScript.steer, RGKSteerFirst + SteerFactor, 0.1f);
		
		float nextCoef = UnityEngine.Random.Range (nextWPCoef, nextWPCoef + 3f);
		if ( RelativeWaypointPositionNew.magnitude <= nextCoef) {
			m_CurrentWaypointIndex++;
			
			// Passing the last waypoint ends the race and resets the index to 0.
			if (m_CurrentWaypointIndex >= m_WPItems.Count) {
				IsRaceFinished = true;
				m_CurrentWaypointIndex = 0;
				GameOver ();
			}
			
			WillReCalculate = true;
			
		}
	}
	
	
	//Gets all Waypoints
	void GetWaypoints(){
		m_WPItems = new List<Transform> ();
		
		// Waypoints are kept in the order the manager returns them, which is the route order for
		// all distance sums.
		foreach (WayPointItem item in wayPointManagerScript.GetWaypointItems()) {
			m_WPItems.Add(item.transform);
		}

	}

	
	void CalculateSteerSmoothing () {

		// The sideways component over the length lies between -1 and 1, so any finite value takes
		// this branch; a zero-length vector gives NaN and falls to the else branch.
		if (Mathf.Abs(RelativeWaypointPositionNew.x / RelativeWaypointPositionNew.magnitude) <10) {
			RGKSteerFirst = RelativeWaypointPositionNew.x / RelativeWaypointPositionNew.magnitude;
		}
		else 	
		{
			var steerFirstNew = RelativeWaypointPositionNew.x / RelativeWaypointPositionNew.magnitude;
			
			if ((steerFirstNew < 0 && RGKSteerFirst > 0) || (RGKSteerFirst < 0 && steerFirstNew > 0)) {
				RGKSteerFirst = 0;
			}
			
			RGKSteerFirst = Mathf.Lerp (RGKSteerFirst, steerFirstNew, Time.deltaTime * UnityEngine.Random.Range(0,0));
		}

	}

	public void closeMe(){
		closeSockets ();
		Application.Quit ();
	}



	private float calRemindDistance ()
	{
		// Sums the flat distance from the bike to the current waypoint and then along each later
		// waypoint: 10 to the current one plus legs of 20 and 30 gives 60.
		float distance = 0f;
		
		Vector3 lastPosition = this.transform.InverseTransformPoint(_wayPointManager.TransformPoint(m_WPItems[m_CurrentWaypointIndex].localPosition));

		// Waypoints are lifted to the bike's height so height differences do not add length.
		Vector3 wayPoint = new Vector3(lastPosition.x, currentBiker.transform.position.y, lastPosition.z);
		
		distance += Vector3.Distance (currentBiker.position, wayPoint);

		lastPosition = wayPoint;

		for (int i = m_CurrentWaypointIndex + 1; i < m_WPItems.Count; i++) {

			Vector3 pos = this.transform.InverseTransformPoint (_wayPointManager.TransformPoint(m_WPItems[i].localPosition));
			wayPoint = new Vector3(pos.x, currentBiker.transform.position.y, pos.z);
			
			
			distance += Vector3.Distance (lastPosition, wayPoint);
			
			lastPosition = wayPoint;
			
		}

		return distance;

	}

	/// <summary>
	/// 计算总比赛距离
	/// </summary>
	/// <returns>The race distance.</returns>
	private float calRaceDistance() {
		// Same sum as calRemindDistance but from the bike's position through every waypoint from
		// the first, giving the full race length at spawn time.
		float distance = 0f;
		
		Vector3 lastPosition =  _wayPointManager.TransformPoint(m_WPItems[0].localPosition);
		
		Vector3 wayPoint = new Vector3(lastPosition.x, currentBiker.transform.position.y, lastPosition.z);

		distance += Vector3.Distance (currentBiker.position, wayPoint);
		
		lastPosition = wayPoint;
		
		for (int i = 1; i < m_WPItems.Count; i++) {
			Vector3 pos = _wayPointManager.TransformPoint (m_WPItems[i].localPosition);
			
			wayPoint = new Vector3(pos.x, currentBiker.transform.position.y, pos.z);
			
			
			distance += Vector3.Distance (lastPosition, wayPoint);
			
			lastPosition = wayPoint;
			
		}
		return distance;
	}


	void GameOver() {
		// The bike is stopped and the race panels are swapped for the animated game over panel
		// before anything is sent.
		bikeScript.speed = 0;
		bikeScript.steer = 0;
		bikeScript.stoped = true;
		bikeScript.gameStarted = false;
		rankUserListPanel.gameObject.SetActive(false);
		gameInfoPanel.gameObject.SetActive(false);
		gameOver.gameObject.SetActive(true);
		Animator anim = gameOver.GetComponent<Animator>();
		anim.SetBool("show", true);

		// send game over request
		if (!networkStatus) {
			// Without a server ACK only the local finish screen is shown.
			return; 
		}
		NetPackage package = new NetPackage ();
		package.Header = 189;
		package.SessionId = sessionId;
		package.MessageId = DateTime.Now.Millisecond;
		
		package.MessageType = (int)MessageType.CMD_GM_GAME_FINISHED;
		package.UserId = currentPlayer.userId;

		Game3DDataReq game3DDataInfo = new Game3DDataReq ();
		game3DDataInfo.MatchId = matchId;
		game3DDataInfo.Speed = 0;
		game3DDataInfo.Cadence = 11;
		game3DDataInfo.Steer = 0;
		game3DDataInfo.raceTime = 0;

		// Eight-byte payload: the match id and then the race time.
		byte[] data = new byte[8];
		int pos = 0;
		pos = NetPackage.writeInt32 (matchId, data, pos);
		pos = NetPackage.writeFloat (RaceTime, data, pos);

		package.ByteData = data;
		package.populateNetPackage ();				
		serverHelper.SendMessage (package.netPackageBytes ());

	}

	void showTopRank ()
	{

		// The flag is cleared first, and since topRank is never cleared, each pass adds every
		// entry received so far, indexed from 0.
		if (IsTopRank) {

			IsTopRank = false;
			TopRankControl topRankController = finishedRankGrid.GetComponent<TopRankControl>();

			int index = 0;

			foreach (FinalRankUser user in topRank) {

				topRankController.addItem(user, index);
				index++;
			}

		}
	}

		
	float convertSpeedToThrottle(float speed) {
		// Each speed band adds 0.01 and the speed modulo 5 adds 0.001 steps: speed 12 gives 0.02 +
		// 2 * 0.001 = 0.022, and speed 27 gives 0.052. Speeds of 50 or more, and negative speeds,
		// fall to the last branch and return 0.1.
		if (speed == 0) {
			return 0;
		} else if (speed > 0 && speed < 5) {
			return( (speed % 5) * 0.001f);
		} else if (speed >= 5 && speed < 9) {
			return( 0.01f + (speed % 5) * 0.001f);
		} else if (speed >= 9 && speed < 14) {
			return( 0.02f + (speed % 5) * 0.001f);
		} else if (speed >= 14 && speed < 19) {
			return( 0.03f + (speed % 5) * 0.001f);
		} else if (speed >= 19 && speed < 24) {
			return( 0.04f + (speed % 5) * 0.001f);
		} else if (speed >= 24 && speed < 34) {
			return( 0.05f + (speed % 5) * 0.001f);
		} else if (speed >= 34 && speed < 39) {
			return( 0.06f + (speed % 5) * 0.001f);
		} else if (speed >= 39 && speed < 44) {
			return( 0.07f + (speed % 5) * 0.001f);
		} else if (speed >= 44 && speed < 49) {
			return( 0.08f + (speed % 5) * 0.001f);
		} else if (speed >= 49 && speed < 50) {
			return( 0.09f + (speed % 5) * 0.001f);
		} else {
			return( 0.1f);
		}
	}


	public IEnumerator loadRankList() {
		// Waits a second after loading, then requests the rank list with a four-byte payload
		// holding the match id.
		yield return new WaitForSeconds(1f);

		NetPackage package = new NetPackage ();
		package.Header = 189;
		package.SessionId = sessionId;
		package.MessageId = DateTime.Now.Millisecond;
		package.MessageType = (int)MessageType.CMD_3D_GAME_RANK_LIST;
		package.UserId = currentPlayer.userId;

		byte[] content = new byte[4];
		NetPackage.writeInt32(matchId, content, 0);
		package.ByteData = content;

		package.populateNetPackage ();				
		serverHelper.SendMessage (package.netPackageBytes ());
	}

	public void showRankList() {

		// Runs once per rank list message; the flag is cleared before the list is passed on.
		if (IsRankList) {
			IsRankList = false;
			topRankController2.addItems(rankList);
		}
	}
	# region  当前比赛时间
	float ctime = 1.0f;
	void updateNow(){
		// Refreshes the clock text once per second: RaceTime 125.7 gives 2 minutes and 5 seconds,
		// shown as 02:05.
		ctime -= Time.deltaTime;
		if (ctime <= 0) {
			int min = (int)(RaceTime / 60);
			int sec = (int)(RaceTime) % 60;	
			currentTimeTextCmp.text = string.Format("{0:00}:{1:00}", min, sec);
	     	ctime = 1f;
		}
	}
	#endregion

	#region 比赛开始计时

	/// <summary>
	/// Counts down from 5; -1 marks the countdown as finished, which stops Update from calling
	/// startCounter.
	/// </summary>
	int	waitingCounter = 5;
	float counterTime = 1.0f;

	IEnumerator GameStartAction() {
		yield return new WaitForSeconds(1f);
		// Update also calls startCounter every frame once the local bike exists, so this call only
		// adds one more tick.
		startCounter();
	}

	void startCounter(){
		// Fires once per second, showing the current number, or the false-start text when the
		// device already reports speed.
		counterTime -= Time.deltaTime;
		if (counterTime <= 0) {
			counterTime = 1.0f;

			Text timerText= startTimer.GetComponent<Text>();
			timerText.text = string.Empty + waitingCounter;

		
			if (bikeScript.deviceSpeed > 0) {
				timerText.text = "抢跑";
			}
			// The counter stops at 0, so a rider who keeps pedalling holds the countdown there and
			// sees a number or the false-start text each second.
			waitingCounter--;
			if (waitingCounter <= 0) {
				waitingCounter = 0;
			}
			
            // With the rider still, showing 5 to 1 leads straight to the start text; the number 0
            // is never displayed.
            if (waitingCounter == 0 && bikeScript.deviceSpeed <= 0) {
				waitingCounter = -1;
				timerText.text = "开始";


				 StartCoroutine(counterFinished());
			}
		} 
	}

	 IEnumerator counterFinished() {
        yield return new WaitForSeconds(1f);
        // The race clock and the bike start one second after the start text, and the countdown
        // text is then hidden.
        IsRaceStared = true;
		bikeScript.stoped = false;

		Text timerText= startTimer.GetComponent<Text>();
		timerText.gameObject.SetActive(false);

	}
	#endregion
}
