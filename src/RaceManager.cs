/*
 * Runs one networked bike race scene on the client: it tells the server it is ready, spawns a bike
 * for each racer the server reports, counts down the start, uploads the local rider's speed, pose
 * and distance about once per second, and shows progress beacons, timers and rank lists. Network
 * callbacks only parse packets and queue the results in lists and flags (addedPlayerList,
 * updatePlayerList, removePlayers, isTopRank, isRankList). FixedUpdate and Update then apply those
 * queues, so bikes and UI objects are created, moved and destroyed only from Unity's frame
 * callbacks. The local rider's device readings arrive as client packets and become throttle
 * through a speed table. At startup a spline through the numbered waypoints is sampled into
 * distance points, and the gaps between them add up to RaceLength.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using EvdeDor.Entites;
using RacingGameKit;
using RacingGameKit.Helpers;

public class RaceManager : MonoBehaviour
{
	public Transform currentBiker;
	public Transform biker1Prefab;
	public Transform biker2Prefab;
	public Transform biker3Prefab;
	public Transform mainCamera;
	public BikeCamera mainCameraScript;
	public bool  newPlayer;
	bool networkStatus;
	public Texture icon;
	public RectTransform scrollableContent;
	public Transform rankUserItemPrefab;
	public Transform rankUserPositionBar;
	public RectTransform rankUserPositionBarContent;
	public RectTransform topRankContent;
	public Transform notice;
	public Transform gameOver;
	public Transform rankUserListPanel;
	public Transform noticePanel;
	public RectTransform finishedRankGrid;
	RankUserProgress progress;
	/// <summary>
	/// Players waiting to be spawned; the server handlers fill it and FixedUpdate empties it
	/// through addPlayer.
	/// </summary>
	ArrayList addedPlayerList = new ArrayList ();
	/// <summary>
	/// Spawned players keyed by the string form of userId (userId + ""); every lookup and removal
	/// must build the key the same way or it will miss.
	/// </summary>
	Hashtable playerTable = new Hashtable ();
	/// <summary>
	/// Speed and cadence updates for remote players, queued by handleServer and applied, then
	/// cleared, each frame by updateUserBeaconPosition.
	/// </summary>
	ArrayList updatePlayerList = new ArrayList ();
	/// <summary>
	/// Seconds between state uploads; timer counts it down in FixedUpdate and sendUserData runs
	/// each time it reaches zero.
	/// </summary>
	float updateFreq = 1f;
	[HideInInspector]
	public float timer = 1f;
	/// <summary>
	/// User id strings queued for removal; Update removes each one through removePlayer and then
	/// clears the list.
	/// </summary>
	ArrayList removePlayers = new ArrayList ();
	/// <summary>
	/// Throttle at the previous upload; when it and the current throttle are both zero,
	/// sendUserData skips the send, so a standing rider is not reported again.
	/// </summary>
	float lastSpeed;
	BikeControl bikeScript;
	public Transform userBeacon;
	public Transform _wayPointManager;
	public float nextWPCoef = 10f;
	bool WillReCalculate = true;
	[HideInInspector]
	public bool IsRaceStared { get; set; }
	[HideInInspector]
	public bool IsRaceFinished { get; set; }
	/// <summary>
	/// Counts down the one second between updateUserBeacon calls from Update.
	/// </summary>
	float rankTimer = 1f;
	/// <summary>
	/// Set by the final rank message and consumed once by showTopRank on a following frame.
	/// </summary>
	bool isTopRank;
	List<FinalRankUser> topRank = new List<FinalRankUser>();
	/// <summary>
	/// Full route length from the local bike's RouteManager, set when that bike is spawned; beacon
	/// positions and the progress percentage divide by it.
	/// </summary>
	float raceTotalDistance;
	/// <summary>
	/// Distance covered by the local rider, refreshed by updateUserBeacon and uploaded by
	/// sendUserData.
	/// </summary>
	float racerDistance;
	/// <summary>
	/// Makes GameOver run once, even though Update checks the finished state every frame.
	/// </summary>
	bool gameFinishedShow;

	RankUserControl rankUserController;
	TopRankControl2 topRankController2;

	public RectTransform myBeacon;
	public RectTransform myBeacon2;

	public RectTransform gameInfoPanel;
	public RectTransform currentTimeText;
	Text currentTimeTextCmp;
	public RectTransform currentDistance;
	Text currentDistanceTextCmp;
	[HideInInspector]
	public float RaceTime { get; set; }
	public RectTransform playersBeaconPanel;
	public RectTransform playerCadence;
	Text playerCadenceTextCmp;
	public RectTransform distancePrecent;

	public RectTransform playerBeaconPrefab;
	public RectTransform startTimer;

	/// <summary>
	/// Set when a rank list arrives; showRankList hands rankList to the UI and clears the flag.
	/// </summary>
	bool isRankList;
	List<FinalRankUser> rankList = new List<FinalRankUser> ();
	/// <summary>
	/// One-second countdown that limits how often updateNow refreshes the clock text.
	/// </summary>
	float ctime = 1f;

	/// <summary>
	/// interpolation points.
	/// </summary>
	List<Vector3> splinePoints = new List<Vector3>();

	/// <summary>
	/// Start countdown value shown each second; startCounter sets it to -1 once the start has been
	/// shown, and that stops Update from calling it.
	/// </summary>
	int waitingCounter = 5;
	/// <summary>
	/// Seconds left until the countdown shows its next number.
	/// </summary>
	float counterTime = 1f;
	/// <summary>
	/// Becomes true once the ready response has queued the racers, which lets Update drive the
	/// countdown.
	/// </summary>
	bool playerInited;
	private Text heartText;
	private Text slopeText;

	public GameObject startPoint;
	public GameObject finishPoint;
	
	private WayPointManager wayPointManagerScript;

	
	[HideInInspector]
	public GameObject Waypoints;
	
	[HideInInspector]
	public GameObject StartPoint;
	
	[HideInInspector]
	public GameObject FinishPoint = null;
	
	[HideInInspector]
	private List<Transform> m_WPItems;
	
	private int m_CurrentWaypointIndex = 0;
	
	public Vector3 ProbableWaypointPosition;
	public Vector3 RelativeWaypointPosition;
	public Vector3 ProbableWaypointPositionNew;
	public Vector3 RelativeWaypointPositionNew;
	
	public float RGKSteerFirst;
	private float RGKSteerCorrectionFactor;
	public bool m_IsSteeringLocked = false;
	
	[HideInInspector]
	public float RaceLength;
	
	[HideInInspector]
	public GameObject DistanceTransformContainer;
	
	private Transform[] DistanceMeasurementObjects;
	
	private float m_NextWPDistance;
	private float m_DirectionFactor;
	protected float SteerFactor = 0.0f;
	
	public enum eOrientationMode
	{
		NODE,
		TANGENT
	}

	/// <summary>
	/// Number of sample points along the spline, raised to the waypoint count when lower. Its
	/// string form also names the finish point, and that name must parse as a whole number when the
	/// point rotations are fixed.
	/// </summary>
	public float DistancePointDensity = 5.0F;
	
	// Use this for initialization
	void Start ()
	{		
		// Runs once. The network subscription comes before GameReadyAction and loadTopRank so
		// their replies reach OnNetworkManagerEvent. Objects named "heart" and "pasheng" must
		// exist in the scene, because calling GetComponent on a null result from GameObject.Find
		// throws.
		timer = updateFreq;
		IsRaceStared = false;
		IsRaceFinished = false;
		mainCameraScript = mainCamera.GetComponent<BikeCamera> ();
		NetworkManager.getInstance ().ReceiviedEvent += OnNetworkManagerEvent;
		rankUserController = scrollableContent.GetComponent<RankUserControl> ();
		currentTimeTextCmp = currentTimeText.GetComponent<Text> ();
		currentDistanceTextCmp = currentDistance.GetComponent<Text> ();
		playerCadenceTextCmp = playerCadence.GetComponent<Text> ();
		RectTransform heart = GameObject.Find ("heart").GetComponent<RectTransform> ();
		heartText = heart.GetComponent<Text> ();
		
		RectTransform slope = GameObject.Find ("pasheng").GetComponent<RectTransform> ();
		slopeText = slope.GetComponent<Text> ();
		
		// Builds the distance points and RaceLength before any bike is spawned.
		CreateDistanceMeasurementTransforms();
		updateNow ();
		GameReadyAction ();
		loadTopRank ();
	}
	void OnDestroy ()
	{
		// Destroys the distance point container, detaches the event handler so the network
		// singleton no longer calls into this destroyed object, then closes the connection.
		DestroyObject(DistanceTransformContainer);
		NetworkManager.getInstance ().ReceiviedEvent -= OnNetworkManagerEvent;
		NetworkManager.getInstance ().Close ();
	}
	
	// Update is called once per frame
	void Update ()
	{
		// Per frame, in this order: clock text, countdown once players are in, race time, queued
		// remote updates, queued removals, the once-per-second beacon refresh, pending rank UI,
		// and last the one-time game over.
		updateNow ();

		// waitingCounter is -1 after the start text was shown, so from then on the countdown is no
		// longer driven from here.
		if(waitingCounter != -1 && playerInited){
			startCounter ();
		}

		if (IsRaceStared) {
			RaceTime += Time.deltaTime;
		}

		updateUserBeaconPosition ();
		// Removals run after remote updates, so an update queued for a player removed in the same
		// frame is still applied first.
		foreach (string userId in removePlayers) {
			removePlayer (userId);
		}
		removePlayers.Clear ();
		rankTimer -= Time.deltaTime;
		if (rankTimer <= 0) {
			rankTimer = 1f;
			updateUserBeacon ();
		}
		showTopRank ();
		showRankList ();
		if (IsRaceStared && IsRaceFinished && !gameFinishedShow) {
			gameFinishedShow = true;
			GameOver ();
		}
	}

	void FixedUpdate ()
	{
		// Spawns every player queued by the network handlers, then clears the queue; after the
		// ready response the local player is among them.
		foreach (GamePlayer gp in addedPlayerList) {
			addPlayer (gp.user, gp.steer, gp.speed, gp.cadence);
		}
		addedPlayerList.Clear ();

		// Upload timing: timer counts down in physics steps and resets to updateFreq, so with the
		// default of 1 second the state goes out about once a second.
		timer -= Time.deltaTime;
		if (timer <= 0) {
			timer = updateFreq;
			sendUserData ();
		}

		UpdateHeart ();
	}

	public void addPlayer (RankUser user, float steer, float speed, float cadence)
	{
		//if login user then do nothing
		RankUser logonUser = GameDataManager.getInstance ().CurrentPlayer;
		// Ids already in playerTable are skipped, so a racer reported by both the ready and the
		// entry or refresh messages is spawned only once.
		if (playerTable.ContainsKey (user.userId + "")) {
			return;
		}
		// The local rider is spawned once; later entries with its id are ignored while
		// currentBiker exists.
		if (user.userId == logonUser.userId && currentBiker != null) {
			return;
		}

		rankUserController.updateDistance ();
		// Every racer, local or remote, uses biker1Prefab; remote bikes get activeControl false,
		// so only network data drives them.
		Transform player = Instantiate(biker1Prefab);
		GamePlayer gp = new GamePlayer();
		gp.user = user;
		gp.transform = player;
		gp.speed=speed;
		gp.steer=steer;
		gp.cadence = cadence;
		gp.position = user.p;
		gp.rotation = user.rotation;
		
		BikeControl pc = gp.transform.GetComponent<BikeControl>();
		pc.activeControl = false;

		playerTable.Add(user.userId+"", gp);
		player.position = user.p;
		player.rotation = user.rotation;
		player.forward = user.forward;
		pc.calCurrentIndex ();
		// The local rider gets input control, the camera and raceTotalDistance, then
		// GameStartAction begins; a remote rider gets a progress beacon on the slider instead.
		if (user.userId == GameDataManager.getInstance ().CurrentPlayer.userId) {
			pc.activeControl = true;
			bikeScript = pc;
			currentBiker = player;
			pc.steer = 0;
			mainCameraScript.target = player;
			mainCameraScript.setPlayerCamera ();
			raceTotalDistance = player.GetComponent<RouteManager>().calRaceDistance();
			StartCoroutine(GameStartAction());
		}else{
			pc.Stopped = false;
			addUserPosition (gp);
		}
	}
	
	void GameOver ()
	{
		// Freezes the local bike, swaps the race panels for the game over panel and plays its show
		// animation; the finish report is sent only when networkStatus is true.
		bikeScript.speed = 0;
		bikeScript.steer = 0;
		bikeScript.stoped = true;
		bikeScript.gameStarted = false;
		rankUserListPanel.gameObject.SetActive (false);
		gameInfoPanel.gameObject.SetActive (false);
		gameOver.gameObject.SetActive (true);
		Animator animator = gameOver.GetComponent<Animator> ();
		animator.SetBool ("show",true);
		if(!networkStatus){
			return;
		}
		NetPackage np = new NetPackage ();
		np.Header = 0xBD;
		np.SessionId = GameDataManager.getInstance ().SessionID;
		np.MessageId = DateTime.Now.Millisecond;
		np.MessageType = (int)MessageType.CMD_GM_GAME_FINISHED;
		np.UserId = GameDataManager.getInstance ().CurrentPlayer.userId;
		// The payload is 8 bytes: the match id as a 4-byte int, then the race time as a 4-byte
		// float.
		byte[] data = new byte[8];
		int length = 0;		
		length = NetPackage.writeInt32 (GameDataManager.getInstance ().MatchID, data, length);
		length = NetPackage.writeFloat (RaceTime, data, length);
		np.ByteData = data;
		
		np.populateNetPackage ();
		NetworkManager.getInstance ().SendServerMessage (np.netPackageBytes());
	}
	/// <summary>
	/// Up user status from player to server at some time while time up.
	/// </summary>
	public void sendUserData ()
	{
		// Three guards: nothing is sent before the start or without a local bike, nothing while
		// both the last sent throttle and the current one are zero, and nothing after the finish.
		if (!IsRaceStared || bikeScript == null) {
			return;
		}
		if (lastSpeed == 0 && bikeScript.mythrottle == 0) {
			return;
		}
		if (IsRaceFinished) {
			return;
		}
		NetPackage np;
		np = new NetPackage();
		np.Header = 0xBD;
		np.SessionId = GameDataManager.getInstance ().SessionID;
		np.MessageId = DateTime.Now.Millisecond;
		np.MessageType = (int)MessageType.CMD_GM_GAME_DATA;
		np.UserId = GameDataManager.getInstance ().CurrentPlayer.userId;
		
		// Payload order is match id, speed, a zero float, steer, covered distance, position x y z,
		// rotation x y z w and forward x y z; at 4 bytes each that is 56 bytes in the 60-byte
		// buffer.
		byte[] data = new byte[60];
		int length = 0;		
		length = NetPackage.writeInt32 (GameDataManager.getInstance ().MatchID, data, length);
		length = NetPackage.writeFloat (bikeScript.speed, data, length);
		length = NetPackage.writeFloat (0, data, length);
		length = NetPackage.writeFloat (bikeScript.steer, data, length);
		length = NetPackage.writeFloat (racerDistance, data, length);

		length = NetPackage.writeFloat (currentBiker.position.x, data, length);
		length = NetPackage.writeFloat (currentBiker.position.y, data, length);
		length = NetPackage.writeFloat (currentBiker.position.z, data, length);
		length = NetPackage.writeFloat (currentBiker.rotation.x, data, length);
		length = NetPackage.writeFloat (currentBiker.rotation.y, data, length);
		length = NetPackage.writeFloat (currentBiker.rotation.z, data, length);
		length = NetPackage.writeFloat (currentBiker.rotation.w, data, length);
		length = NetPackage.writeFloat (currentBiker.forward.x, data, length);
		length = NetPackage.writeFloat (currentBiker.forward.y, data, length);
		length = NetPackage.writeFloat (currentBiker.forward.z, data, length);

		//update current player data
		GameDataManager.getInstance ().CurrentPlayer.raceTime = RaceTime;
		GameDataManager.getInstance ().CurrentPlayer.distance = racerDistance;
		rankUserController.updateDistance ();
		lastSpeed = bikeScript.mythrottle;
		np.ByteData = data;
		
		np.populateNetPackage ();
		NetworkManager.getInstance().SendServerMessage (np.netPackageBytes());
	}
	/// <summary>
	/// Load top rank list info. 
	/// From server.
	/// </summary>
	void loadTopRank(){
		topRankController2 = topRankContent.GetComponent<TopRankControl2>();
		loadRankList ();
	}

	/// <summary>
	/// Update user beacon slider on the middle of screen.
	/// </summary>
	void updateUserBeacon ()
	{
		if(IsRaceStared && !IsRaceFinished && currentBiker != null){

			// Example: with raceTotalDistance 2000 and 500 remaining, the beacon goes to (1 -
			// 0.25) * 200 - 100 = 50 on a slider that runs from -100 at the start to 100 at the
			// finish, racerDistance becomes 1500, the distance text shows 1.50, and the percentage
			// is 0.75.
			float remindDistance = currentBiker.GetComponent<RouteManager>().calRemindDistance();
			float position = (1 - remindDistance/raceTotalDistance)*200-100;
			iTween.MoveTo(myBeacon.gameObject,iTween.Hash("x",position,"easeType","easeInOutExpo","isLocal",true));
			iTween.MoveTo(myBeacon2.gameObject,iTween.Hash("x",position,"easeType","easeInOutExpo","isLocal",true));
			racerDistance = raceTotalDistance - remindDistance;
			currentDistanceTextCmp.text = string.Format("{0:0.00}",racerDistance/1000);

			float distancePrecentVal = (1-remindDistance/raceTotalDistance);
			// Negative progress, which happens when the remaining distance exceeds the total,
			// shows as zero percent.
			distancePrecentVal = distancePrecentVal<0?0:distancePrecentVal;
			distancePrecent.GetComponent<Text>().text = string.Format("{0:P}",distancePrecentVal);

			playerCadenceTextCmp.text = string.Format("{0}",GameDataManager.getInstance().CurrentPlayer.cadence);
		}
	}
	/// <summary>
	/// Raises the network manager event event.
	/// </summary>
	/// <param name="sender">Sender.</param>
	/// <param name="args">Parameters send to server.</param>
	public void OnNetworkManagerEvent(object sender, NetworkManager.NetworkManagerEventArgs args)
	{
		// Dispatches by origin: client packets carry the local device readings, and server packets
		// carry race messages.
		switch(	args.DataFrom)
		{
		case DataFrom.CLIENT:
			handleClient(args);
			break;
		case DataFrom.SERVER:
			handleServer(args);
			break;
		default:
			break;
		}
	}
	public void handleClient (NetworkManager.NetworkManagerEventArgs args)
	{
		switch(args.DataType)
		{
		case DataType.STATE:
			break;
		case DataType.DATA:
			try {
				ClientPacket clientPacket = args.ClientPacket;
				//1:HEART 2:SPD
				if( clientPacket.type == 1){
				}else if(clientPacket.type == 2){
					// Heart, device speed and cadence are stored whenever a bike exists, even
					// during the countdown, so startCounter can see movement before the start; the
					// bike's throttle and cadence change only during the race.
					if(bikeScript != null){
						SPD spd  = JsonUtility.FromJson<SPD>(clientPacket.data);
						GameDataManager.getInstance().Heart = spd.heart;
						bikeScript.deviceSpeed = spd.speed;
						GameDataManager.getInstance().CurrentPlayer.cadence = spd.cadence;
						if(IsRaceStared && !IsRaceFinished){
							// The device speed is multiplied by 3.6 before the table lookup, while
							// remote speeds in updateUserBeaconPosition go into the table
							// unscaled.
							bikeScript.mythrottle = convertSpeedToThrottle(spd.speed*3.6f);
							bikeScript.cad = spd.Cadence;
							if(spd.cadence == 0){
								Debug.Log("cad is 0");
							}
							
						}

					}
				}
			}
			catch(Exception e) {
				// A packet that fails to parse is logged and dropped, and later packets are still
				// handled.
				Debug.Log(e.StackTrace);
			}
			break;
		default:
			break;
		}
	}
	
	/// <summary>
	/// Convert speed to throttle
	/// </summary>
	/// <returns>The speed to throttle.</returns>
	float convertSpeedToThrottle (float speed)
	{
		// Rounds up to a whole number before the lookup, so 4.2 becomes 5 and maps to 0.3139021; 2
		// and 3 share one value, and anything above 11 gives full throttle 1.
		speed = Mathf.CeilToInt (speed);
		if (speed == 0) {
			return 0;
		} else if (speed == 1) {
			return 0.08582407f;
		} else if (speed <= 3) {
			return 0.159291f;
		} else if (speed == 4) {
			return 0.27717f;
		} else if (speed == 5) {
			return 0.3139021f;
		} else if (speed == 6) {
			return 0.40017f;
		} else if (speed == 7) {
			return 0.519813f;
		} else if (speed == 8) {
			return 0.552345f;
		} else if (speed == 9) {
			return 0.6963721f;
		} else if (speed == 10) {
			return 0.819057f;
		} else if (speed == 11) {
			return 0.8893951f;
		}
		return 1.0f;
	}

	public void handleServer (NetworkManager.NetworkManagerEventArgs args)
	{
		switch(args.DataType)
		{
		case DataType.STATE:
			break;
		case DataType.DATA:
			try {
				switch((MessageType)args.ServerPacket.MessageType){
					//get data from other players, then update ui
					case MessageType.CMD_GM_GAME_DATA:
						// Only speed and cadence are read from the byte payload, at offsets 0 and
						// 4; the sender id comes from the packet's UserId.
						Game3DData game3dData = new Game3DData();
						int readlength = 0;
						game3dData.speed = NetPackage.readFloat(args.ServerPacket.ByteData,readlength);
						readlength += 4;
						game3dData.cadence =  NetPackage.readFloat(args.ServerPacket.ByteData,readlength);//cadence
						readlength += 4;
						game3dData.userId = args.ServerPacket.UserId;
						//add data to list then up date in fixedupdate function 
						updatePlayerList.Add(game3dData);
						break;
					case MessageType.CMD_GM_GAME_EXIT:
					case MessageType.CMD_GM_GAME_OFFLINE:
						ResponseData<Game3DData> leaveResponse = null;
						leaveResponse =JsonUtility.FromJson<ResponseData<Game3DData>>(args.ServerPacket.Content);
						
						RankUser removedUser = null; 
						// The leaving id is queued for removal in Update, while its RankUser is
						// dropped from PlayerList right away.
						removePlayers.Add(leaveResponse.data.userId +"");
						foreach(RankUser ud in GameDataManager.getInstance().PlayerList){
							if(ud.userId == leaveResponse.data.userId){
								removedUser = ud;
								break;
							}
						}
						GameDataManager.getInstance().PlayerList.Remove(removedUser);
						
						break;
					case MessageType.CMD_3D_GAME_FINISHED:
						//final rank list
						ResponseData<List<FinalRankUser>> frus = JsonUtility.FromJson<ResponseData<List<FinalRankUser>>> (args.ServerPacket.Content);
						// Final ranks are appended to topRank, and showTopRank draws them on a
						// following frame.
						foreach (FinalRankUser fu in frus.data) {
							topRank.Add(fu);
						}
						isTopRank = true;
						break;
					case MessageType.CMD_3D_GAME_RANK_LIST:
						// A null Content leaves the previous list in place; otherwise the list is
						// replaced, not merged.
						if (args.ServerPacket.Content != null) {
							ResponseData<List<FinalRankUser>> rlfrus = JsonUtility.FromJson<ResponseData<List<FinalRankUser>>> (args.ServerPacket.Content);
							rankList.Clear ();
							foreach (FinalRankUser fu in rlfrus.data) {
								rankList.Add (fu);
							}
							isRankList = true;
						}
						break;      
					case MessageType.CMD_GM_GAME_ENTRY:
						Debug.Log("CMD_GM_GAME_ENTRY"+ args.ServerPacket.Content);
						ResponseData<RankUser>  rp =JsonUtility.FromJson<ResponseData<RankUser>>(args.ServerPacket.Content); 
						// The local user is never added here; other racers are cloned into
						// PlayerList and queued for spawning at zero speed.
						if(rp.data.userId != GameDataManager.getInstance().CurrentPlayer.userId){
							RankUser ru = rp.data.Clone() as RankUser;
							GameDataManager.getInstance().PlayerList.Add(ru);
							GamePlayer gp = new GamePlayer();
							gp.user = ru;
							gp.speed=0;
							gp.steer=0;
							gp.cadence=0;
							gp.position=gp.user.p;
							gp.rotation=gp.user.rotation;
							addedPlayerList.Add(gp);
						}
						break;      
					case MessageType.CMD_3D_GAME_READY:
						ResponseData<List<RankUser>> readyResponse =JsonUtility.FromJson<ResponseData<List<RankUser>>>(args.ServerPacket.Content); 
						if(readyResponse != null){
							// With any status other than 1 the whole handler returns, so this
							// response queues no player and does not set playerInited.
							if(readyResponse.status != 1){
								return;
							}
							RankUser logonUser = GameDataManager.getInstance ().CurrentPlayer;
							foreach (RankUser u in readyResponse.data) {
								if(u.userId != logonUser.userId){
									RankUser ru = u.Clone() as RankUser;
									GameDataManager.getInstance ().PlayerList.Add(ru);
									GamePlayer gp = new GamePlayer();
									gp.user = ru;
									gp.speed=0;
									gp.steer=0;
									gp.cadence=0;
									gp.position=u.p;
									gp.rotation=u.rotation;
									addedPlayerList.Add(gp);
								}else{
									// The local user's own entry only supplies its start pose.
									logonUser.p = u.p;
									logonUser.rotation = u.rotation;
									logonUser.forward = u.forward;
								}
							}

							// The local player is queued after everyone else, so within the same
							// FixedUpdate addPlayer spawns the remote bikes first.
							GamePlayer logonPlayer = new GamePlayer();
							logonPlayer.user = logonUser;
							logonPlayer.speed=0;
							logonPlayer.steer=0;
							logonPlayer.cadence=0;
							logonPlayer.position=logonUser.p;
							logonPlayer.rotation=logonUser.rotation;
							addedPlayerList.Add(logonPlayer);
							playerInited = true;
						}
						break;      
					case MessageType.CMD_GM_GAME_REFRESH_PLAYERS:
						ResponseData<RefreshData> refreshResponse =JsonUtility.FromJson<ResponseData<RefreshData>>(args.ServerPacket.Content); 
						if(refreshResponse != null){
							RankUser logonUser = GameDataManager.getInstance ().CurrentPlayer;
							// Appended racers are handled like entries, removed racers are only
							// queued by id, and the local user is skipped in both lists.
							foreach (RankUser u in refreshResponse.data.appened) {
								if(u.userId != logonUser.userId){
									RankUser ru = u.Clone() as RankUser;
									GameDataManager.getInstance ().PlayerList.Add(ru);
									GamePlayer gp = new GamePlayer();
									gp.user = ru;
									gp.speed=0;
									gp.steer=0;
									gp.cadence=0;
									gp.position=u.p;
									gp.rotation=u.rotation;
									addedPlayerList.Add(gp);
								}
							}
							foreach (RankUser u in refreshResponse.data.removed) {
								if(u.userId != logonUser.userId){
									RankUser ru = u.Clone() as RankUser;
									removePlayers.Add(ru.userId + "");
								}
							}
						}
						break;      
				}
			}catch(Exception e) {
				// Any parse failure drops the rest of the message, while entries already handled
				// before the error stay applied.
				Debug.Log ("json parse error:" + e.Message);
			}
			break;
		default:
			break;
		}
	}

	/// <summary>
	/// game ready action.
	/// send packet ready signal to server
	/// </summary>
	private void GameReadyAction(){
		// Unlike the other requests, the ready message carries JSON content with the match id and
		// zeroed speed, cadence and steer; the racers themselves are queued in handleServer's
		// CMD_3D_GAME_READY case.
		NetPackage np;
		np = new NetPackage();
		np.Header = 0xBD;
		np.SessionId = GameDataManager.getInstance ().SessionID;
		np.MessageId = DateTime.Now.Millisecond;
		np.MessageType = (int)MessageType.CMD_GM_GAME_READY;
		np.UserId = GameDataManager.getInstance ().CurrentPlayer.userId;
		Game3DDataReq gd = new Game3DDataReq ();
		gd.MatchId = GameDataManager.getInstance ().MatchID;
		gd.Speed = 0;
		gd.Cadence = 0;
		gd.Steer = 0;
		np.Content = JsonUtility.ToJson (gd);
		np.populateNetPackage ();
		NetworkManager.getInstance ().SendServerMessage (np.netPackageBytes ());
	}

	/// <summary>
	/// Loads the rank list from server.
	/// </summary>
	public void loadRankList(){
		NetPackage np;
		np = new NetPackage();
		np.Header = 0xBD;
		np.SessionId = GameDataManager.getInstance ().SessionID;
		np.MessageId = DateTime.Now.Millisecond;
		np.MessageType = (int)MessageType.CMD_3D_GAME_RANK_LIST;
		np.UserId = GameDataManager.getInstance ().CurrentPlayer.userId;
		
		// The payload is only the 4-byte match id; handleServer's CMD_3D_GAME_RANK_LIST case fills
		// rankList.
		byte[] data = new byte[4];
		int length = 0;		
		length = NetPackage.writeInt32 (GameDataManager.getInstance ().MatchID, data, length);
		np.ByteData = data;
		
		np.populateNetPackage ();
		NetworkManager.getInstance ().SendServerMessage (np.netPackageBytes());
	}

	/// <summary>
	/// Shows the rank list.
	/// </summary>
	public void showRankList ()
	{
		// The flag is cleared first, so each received list is added to the UI only once.
		if (isRankList) {
			isRankList = false;
			TopRankControl2 trct = topRankContent.GetComponent<TopRankControl2> ();
			trct.addItems(rankList);
		}
	}

	/// <summary>
	/// Shows the top rank.
	/// </summary>
	void showTopRank ()
	{
		if(isTopRank){
			isTopRank = false;
			TopRankControl trct = finishedRankGrid.GetComponent<TopRankControl>();
			// Each entry is passed along with its zero-based order in topRank.
			int i = 0;
			foreach(FinalRankUser sfu in topRank){
				trct.addItem(sfu,i);
				i++;
			}
		}
	}

	/// <summary>
	/// Updates the distance with raceTime on top of screen.
	/// </summary>
	void updateNow(){
		// The clock text refreshes once per second: a RaceTime of 125.7 gives minutes 2 and
		// seconds 5, shown as 02:05.
		ctime -= Time.deltaTime;
		if (ctime <= 0) {
			int minutes = (int)(RaceTime / 60);
			int seconds = (int)RaceTime % 60;
			currentTimeTextCmp.text = string.Format("{0:00}:{1:00}",minutes,seconds);
			ctime = 1f;
		}
	}

	/// <summary>
	/// Adds the user position to screen.
	/// </summary>
	/// <param name="user">User.</param>
	public void addUserPosition (GamePlayer user)
	{
		// The beacon starts at local x 0 in playersBeaconPanel, the middle of the -100 to 100
		// slider, until the first update moves it.
		RectTransform item = Instantiate (playerBeaconPrefab);
		item.SetParent (playersBeaconPanel);
		item.localPosition = Vector3.zero;
		user.beacon = item;
	}
	
	/// <summary>
	/// Updates the users position which are in updatePlayerList.
	/// </summary>
	void updateUserBeaconPosition ()
	{
		foreach (Game3DData gd in updatePlayerList) {
			// The key is built as string.Empty + userId, the same form addPlayer stores; an id
			// with no spawned bike gives null and is skipped.
			GamePlayer gp = (GamePlayer)playerTable [string.Empty + gd.userId];
			if (gp != null && gp.user.userId != GameDataManager.getInstance ().CurrentPlayer.userId) {
				BikeControl bikeControl = gp.transform.GetComponent<BikeControl> ();
				bikeControl.mythrottle = convertSpeedToThrottle (gd.speed);
				bikeControl.deviceSpeed = gd.speed;
				bikeControl.cad=gd.cadence;
				gp.speed = gd.speed;
				gp.cadence = gd.cadence;
				RouteManager rm = gp.transform.GetComponent<RouteManager> ();
				// A remote rider's distance comes from the RouteManager on its bike here, not from
				// the packet.
				gp.distance = rm.totalDistance - rm.calRemindDistance ();
				gp.user.distance = gp.distance;
				gp.user.raceTime = gd.raceTime;
				updatePlayerBeacon (gp);
			}
		}
		// The rank list is refreshed only when at least one update arrived this frame.
		if (updatePlayerList.Count > 0) {
			rankUserController.updateDistance (); 
		}
		updatePlayerList.Clear ();
	}

	/// <summary>
	/// Removes the player from screen by useId.
	/// </summary>
	/// <param name="userId">User identifier.</param>
	void removePlayer (string userId)
	{
		// Unknown ids are handled: the lookup gives null, and Hashtable.Remove of an absent key
		// does nothing.
		GamePlayer gp = (GamePlayer)playerTable [userId];
		if (gp != null) {
			Destroy(gp.transform.gameObject);
			if (gp.beacon != null) {
				Destroy(gp.beacon.gameObject);
			}
			rankUserController.removeItem (userId);
			gp.transform = null;
		}
		playerTable.Remove (userId);
	}

	/// <summary>
	/// Updates the player beacon with user info.
	/// </summary>
	/// <param name="player">Player.</param>
	void updatePlayerBeacon (GamePlayer player)
	{
		if (player.user.userId == GameDataManager.getInstance ().CurrentPlayer.userId) {
			return;
		}
		// This reduces to distance / raceTotalDistance * 200 - 100; for 1000 of 2000 the beacon
		// goes to x 0, the slider's midpoint.
		float position = (1 - (raceTotalDistance - player.distance) / raceTotalDistance) * 200 - 100;
		iTween.MoveTo (player.beacon.gameObject, iTween.Hash ("x", position, "easeType", "easeInOutExpo", "isLocal", true));
	}

	public void closeMe ()
	{
		NetworkManager.getInstance ().Close ();
		Application.Quit ();
	}

	/// <summary>
	/// Game start action for advance.
	/// </summary>
	/// <returns>The start action.</returns>
	IEnumerator GameStartAction ()
	{
		// This single extra call subtracts one frame's time from counterTime; Update keeps calling
		// startCounter each frame while playerInited is true.
		yield return new WaitForSeconds (1f);
		startCounter ();
	}

	/// <summary>
	/// Starts counter.
	/// </summary>
	void startCounter ()
	{
		// Ticks once per second, so from 5 it shows 5, 4, 3, 2, 1. On the tick that reaches 0 the
		// race clock starts, and if the device reports no speed the counter becomes -1, the start
		// text shows and counterFinished releases the bike.
		counterTime -= Time.deltaTime;
		if (counterTime <= 0) {
			Text st = startTimer.GetComponent<Text> ();
			counterTime = 1f;
			st.text = string.Empty + waitingCounter;
			// While the device speed is above zero, the number is replaced by a fixed text.
			if(bikeScript.deviceSpeed > 0){
				st.text = "抢跑";
			}
			waitingCounter--;
			if (waitingCounter <= 0) {
				waitingCounter = 0;
				IsRaceStared = true;
			}
			// If the rider is still moving when the count reaches 0, waitingCounter stays at 0 and
			// each following second repeats the tick; the race clock is already running, but
			// counterFinished does not start until the device speed drops to zero.
			if (waitingCounter == 0 && bikeScript.deviceSpeed <= 0) {
				waitingCounter = -1;
				st.text = "开始";
					StartCoroutine(counterFinished());
			
			}
		}
	}

	/// <summary>
	/// Counters the finished.
	/// </summary>
	/// <returns>The finished.</returns>
	IEnumerator counterFinished(){
		// Waits one second so the start text stays visible, then clears Stopped on the local bike
		// and hides the timer text.
		yield return new WaitForSeconds(1f);
		if(bikeScript!= null){
			bikeScript.Stopped = false;
		}
		Text st = startTimer.GetComponent<Text> ();
		st.gameObject.SetActive(false);
	}

	/// <summary>
	/// Updates the heart by heart in gamedatamanager.
	/// </summary>
	private void UpdateHeart() {
		// Runs each physics step from FixedUpdate; a text is left untouched when its object or the
		// bike is missing.
		if (heartText != null){
			heartText.text = "" + GameDataManager.getInstance().Heart;
		}
		if(slopeText != null && bikeScript != null) {
			slopeText.text = ""+ bikeScript.slope;
		}
	}

	/// <summary>
	/// Builds evenly spaced distance points along the waypoint spline and sums up the race length.
	/// </summary>
	private void CreateDistanceMeasurementTransforms()
	{
		// Without Waypoints nothing is built and RaceLength stays unchanged. The container is
		// created before the waypoint count check, so with fewer than two waypoints an empty
		// container remains for OnDestroy to remove.
		if (Waypoints == null) {
			return;
		}
		DistanceTransformContainer = new GameObject();
		DistanceTransformContainer.name = "_DistanceContainer";
		Transform[] waypointTransforms = GetChildTransforms(Waypoints.transform);
		if (waypointTransforms.Length < 2) {
			return;
		}
		// There is at least one sample per waypoint: with 8 waypoints and the default of 5, the
		// density becomes 8.
		if (DistancePointDensity < waypointTransforms.Length) {
			DistancePointDensity = waypointTransforms.Length;
		}
		SplineInterpolator interpolator = GetComponent<SplineInterpolator>();
		SetupSplineInterpolator(interpolator, waypointTransforms);
		interpolator.StartInterpolation(null, false, eWrapMode.ONCE);

		// The spline spans 5 time units (see SetupSplineInterpolator), so sample times are i * 5 /
		// DistancePointDensity; with density 5 they are 0, 1, 2, 3 and 4, and the last waypoint,
		// at time 5, is not sampled.
		for (int i = 0; i <= DistancePointDensity - 1f; i++) {
			float time = i * 5 / DistancePointDensity;
			Vector3 point = interpolator.GetHermiteAtTime(time);
			GameObject distancePoint = new GameObject();
			// Names below 10 get a leading zero; the later sorting parses names as integers, so
			// the order is numeric either way.
			distancePoint.name = i < 10 ? "0" + i.ToString() : i.ToString();
			distancePoint.transform.parent = DistanceTransformContainer.transform;
			distancePoint.transform.localPosition = point;
		}

		if (FinishPoint == null) {
			Debug.LogWarning("RGK WARNING\r\nFinishPoint is missing");
			return;
		}
		// The finish point is named after DistancePointDensity, one past the last sample index
		// when the density is whole, so it sorts last.
		GameObject finishDistancePoint = new GameObject();
		finishDistancePoint.name = DistancePointDensity.ToString();
		finishDistancePoint.transform.parent = DistanceTransformContainer.transform;
		// The container has no parent and sits at the origin, so local positions here equal world
		// positions.
		finishDistancePoint.transform.localPosition = FinishPoint.transform.position;
		finishDistancePoint.transform.localRotation = FinishPoint.transform.rotation;

		DistanceMeasurementObjects = GetChildTransforms(DistanceTransformContainer.transform);
		// RaceLength is the sum of the straight segments between consecutive points, from the
		// first sample to the finish point.
		for (int i = 0; i < DistanceMeasurementObjects.Length - 1; i++) {
			RaceLength += Vector3.Distance(DistanceMeasurementObjects[i].position, DistanceMeasurementObjects[i + 1].position);
		}
		FixDistancePointRotations(DistanceTransformContainer);
	}

	/// <summary>
	/// Turns every distance point towards the next one.
	/// </summary>
	/// <param name="DistancePointContainer">Container of the distance points.</param>
	public static void FixDistancePointRotations(GameObject DistancePointContainer)
	{
		// GetComponentsInChildren includes the container itself, so it is removed before sorting;
		// every name must parse as an Int16 or Convert throws.
		List<Transform> points = new List<Transform>();
		foreach (Component child in DistancePointContainer.GetComponentsInChildren(typeof(Transform))) {
			points.Add((Transform)child);
		}
		points.Remove(DistancePointContainer.transform);
		points.Sort((first, second) => Convert.ToInt16(first.name).CompareTo(Convert.ToInt16(second.name)));

		Transform[] sortedPoints = points.ToArray();
		// Each point looks at the next one; the last keeps the finish rotation it was given.
		for (int i = 0; i < sortedPoints.Length - 1; i++) {
			if (sortedPoints[i + 1] != null) {
				sortedPoints[i].LookAt(sortedPoints[i + 1]);
			}
		}
	}

	/// <summary>
	/// Fills the spline interpolator with the waypoint transforms.
	/// </summary>
	private void SetupSplineInterpolator(SplineInterpolator interp, Transform[] trans)
	{
		// With autoClose false, the 5-unit duration is split over trans.Length - 1 gaps: 6
		// waypoints give a step of 1 and times 0 to 5.
		bool autoClose = false;
		float duration = 5f;
		eOrientationMode orientationMode = eOrientationMode.NODE;

		interp.Reset();
		float step = autoClose ? duration / trans.Length : duration / (trans.Length - 1);

		int i;
		for (i = 0; i < trans.Length; i++) {
			// With the mode fixed to NODE, each point keeps the rotation of its waypoint.
			if (orientationMode == eOrientationMode.NODE) {
				interp.AddPoint(trans[i].position, trans[i].rotation, step * i, new Vector2(0, 1));
			} else if (orientationMode == eOrientationMode.TANGENT) {
				Quaternion rotation;
				if (i != trans.Length - 1) {
					rotation = Quaternion.LookRotation(trans[i + 1].position - trans[i].position, trans[i].up);
				} else if (autoClose) {
					rotation = Quaternion.LookRotation(trans[0].position - trans[i].position, trans[i].up);
				} else {
					rotation = trans[i].rotation;
				}
				interp.AddPoint(trans[i].position, rotation, step * i, new Vector2(0, 1));
			}
		}

		if (autoClose) {
			interp.SetAutoCloseMode(step * i);
		}
	}

	/// <summary>
	/// Gets the children of a transform sorted by their numeric names.
	/// </summary>
	private Transform[] GetChildTransforms(Transform RootTransform)
	{
		if (RootTransform == null) {
			return new Transform[0];
		}
		// Collects every descendant, not only direct children, drops the root and sorts by names
		// parsed as Int32; any non-numeric name makes Convert throw a FormatException.
		List<Transform> children = new List<Transform>();
		foreach (Component child in RootTransform.GetComponentsInChildren(typeof(Transform))) {
			children.Add((Transform)child);
		}
		children.Remove(RootTransform.transform);
		children.Sort((first, second) => Convert.ToInt32(first.name).CompareTo(Convert.ToInt32(second.name)));
		return children.ToArray();
	}
}
