/*
 * Runs a cycling race scene, either networked or single-player. It first connects to a local
 * device link, which reports the rider, the match and live speed, cadence, power and heart
 * readings. For a networked match it then connects to a game server through NetworkAgent. The
 * server handshake is an ACK, then three time-sync round trips that set the clock offset
 * fixedSeconds, then an entry request; the entry reply spawns or places each rider's bike, fills
 * the shared GameDataManager player list and starts the HUD. During the race FixedUpdate drives
 * the start countdown, race time, about ten packed data sends a second and once-a-second
 * dashboard, beacon and graph refreshes, while server messages add, move or remove remote riders
 * by userId through playerTable. Callbacks either act at once or queue scene work in handlerQueue
 * for Update, and the race ends in a result dialog, rank polling and an app exit.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using RacingGameKit;
using EvdeDor.Entites; 
using RacingGameKit.Helpers;
using System.Security.Cryptography;

using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.VR;
using VRStandardAssets.Utils;

/// <summary>
/// Start must run before any network traffic, because it creates agent, wires every callback and
/// looks up the UI components those callbacks touch.
/// </summary>
public class MatchScene : MonoBehaviour { 
	/// <summary>
	/// Set by addPlayer only for the local user; addPlayer also treats a non-null value as proof
	/// that the local rider is already spawned and refuses a second bike.
	/// </summary>
	public Transform currentBiker;  // 骑手自己

    /// <summary>
    /// Staging list of GamePlayer records built from server messages; AddNewPlayers and
    /// AddNewLoopPlayers take the lock, spawn every entry and then clear it.
    /// </summary>
    private ArrayList addedPlayerList = new ArrayList();
    /// <summary>
    /// Maps userId turned into a string (userId + "") to the GamePlayer whose bike is in the scene;
    /// addPlayer returns early for a key already present, and DeletePlayer and RestartGameProcess
    /// remove keys.
    /// </summary>
    private Hashtable playerTable = new Hashtable();
    private ArrayList updatePlayerList = new ArrayList();

    /// <summary>
    /// addPlayer instantiates biker1Prefab for every rider, local or remote.
    /// </summary>
    public GameObject biker1Prefab; // 预制防止骑手
    public GameObject biker2Prefab;
    public Transform biker3Prefab;

    public Transform mainCamera;  // 摄像机
    public BikeCamera mainCameraScript;
    public GameObject playersContainer;

    /// <summary>
    /// Set true by StartCountDown when the counter reaches zero and cleared by RestartGameProcess;
    /// together with IsRaceFinished it gates race time, data sends, beacon updates and the
    /// game-over check.
    /// </summary>
    public Boolean IsRaceStared { get; set; }

    /// <summary>
    /// Set by the server stop message; FixedUpdate then sees it together with IsRaceStared and
    /// calls GameOver once.
    /// </summary>
    public Boolean IsRaceFinished { get; set; }

    private Boolean IsTopRank { get; set; }

    /// <summary>
    /// Text chosen by NetworkErrHandler from a status code; ShowInfoDialog displays whatever is
    /// stored here, so the handler must run first.
    /// </summary>
    private string NetworkErr { get; set; }

    [HideInInspector]
    public float gameTimer;

    public bool newPlayer;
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

    private Boolean IsRankList { get; set; }

    private BikeControl bikeScript;

    /// <summary>
    /// Seconds ridden; FixedUpdate advances it only while started and not finished, addPlayer
    /// restores it from user.raceTime when the local rider rejoins, and RestartGameProcess sets it
    /// back to zero.
    /// </summary>
    public float RaceTime { get; set; }
    /// <summary>
    /// Send interval in seconds; FixedUpdate resets timer to this value after each send, so a racer
    /// sends about ten data packets per second.
    /// </summary>
    private float updateFreq = 0.1f;

    public Transform userBeacon;
    public Transform _wayPointManager;
    private WayPointManager wayPointManagerScript;

    [HideInInspector]
    public float timer = 1;
    [HideInInspector]
    public float racerDistance;
    /// <summary>
    /// Taken from the server ACK and stamped on every outgoing packet; packets built before the ACK
    /// carry zero.
    /// </summary>
    private int SessionId { get; set; } 

    /// <summary>
    /// UserIds, as strings, waiting to be deleted; RemovePlayers takes the lock, calls DeletePlayer
    /// for each and clears the list.
    /// </summary>
    private ArrayList removePlayers = new ArrayList();

    [HideInInspector]
    private List<Transform> m_WPItems;
    /// <summary>
    /// Spawn point transforms filled by GetSpawnpoints in Start; spawnPlayers picks entry i % 15,
    /// so the 17th rider (i = 16) shares entry 1 with the second, while AppendSpawnPlayer indexes
    /// entries directly.
    /// </summary>
    private List<Transform> m_SPItems;
    public float nextWPCoef = 10.0f;
    public Vector3 ProbableWaypointPosition;
    public Vector3 RelativeWaypointPosition;
    public Vector3 ProbableWaypointPositionNew;
    public Vector3 RelativeWaypointPositionNew;
    public float RGKSteerFirst;
    public Boolean m_IsSteeringLocked;
    protected float SteerFactor;
    /// <summary>
    /// Full route length of the local or observed rider from RouteManager.calRaceDistance;
    /// updatePlayerBeacon divides by it, so it must be set before any remote beacon moves.
    /// </summary>
    private float raceTotalDistance;

    /// <summary>
    /// One-second countdown that triggers updateUserBeacon from FixedUpdate.
    /// </summary>
    private float rankTimer = 1;

    /// <summary>
    /// Filled from the finished message and emptied by RestartGameProcess.
    /// </summary>
    private List<FinalRankUser> topRank = new List<FinalRankUser>();
    /// <summary>
    /// Replaced by each rank-list message and shown by showRankList when IsRankList is set.
    /// </summary>
    private List<FinalRankUser> rankList = new List<FinalRankUser>();
    [HideInInspector]
    public RectTransform myBeacon;
    public RectTransform myBeacon2;
    public RectTransform gameInfoPanel;
    public RectTransform currentTimeText;
    private Text currentTimeTextCmp;
    public RectTransform currentDistance;
    private Text currentDistanceTextCmp;
    public RectTransform playersBeaconPanel;
    public RectTransform playerCadence;
    private Text playerCadenceTextCmp;
    public RectTransform distancePrecent;

    public RectTransform playerBeaconPrefab;

    public RectTransform startTimer;
    private bool playerInited;

    private Text heartText;
    private Text slopeText;
    private Text powerText;

    private bool gameStarted;
    private ProgressBar.ProgressRadialBehaviour radiaBehaviour;

    private Text matchTimeText;
    private bool matchDataInited;
    
    private bool doInit;

    /// <summary>
    /// One-second countdown for updateNow's dashboard refresh and the speed-zero check.
    /// </summary>
    private float ctime = 1;
    /// <summary>
    /// Digit shown by StartCountDown; counts down from 5, is reset to 5 by RestartGameProcess, and
    /// is set to -1 once the start text has been shown.
    /// </summary>
    private int waitingCounter = 5;

    [SerializeField]
    private string clientIP = "127.0.0.1";
    private int clientPort = 8721;
    [SerializeField]
    private string serverIP = "203.0.113.10";
    public string webHost = "203.0.113.10";
    private int serverPort = 8084;
    /// <summary>
    /// serverPort is switched to matchPort or parkPort when the device link reports the match type.
    /// </summary>
    private int matchPort = 8084;
    private int parkPort = 8085;

    /// <summary>
    /// Polled by FixedUpdate; true while waiting for a scheduled start so updateMatchTime refreshes
    /// the waiting text.
    /// </summary>
    private bool showMatchTime;
    /// <summary>
    /// Polled by FixedUpdate; true once the match is running so StartCountDown advances every
    /// physics step.
    /// </summary>
    private bool showCountDownTime;

    /// <summary>
    /// Actions deferred by network callbacks; Update runs them in arrival order before pumping the
    /// agent.
    /// </summary>
    private Queue<MyHandler> handlerQueue = new Queue<MyHandler>();
    public RectTransform powerObj;

	public float speedRatio = 1f;  // 速度比率

    /// <summary>
    /// Switched to Single when the device link reports matchId 0; Single skips data sends and
    /// keep-alives and starts the race without a server.
    /// </summary>
    private PlayType playType = PlayType.Network;
    public Vector3 singlePlayerPosition;
    public Quaternion singlePlayerRotation;

    private bool gameFinishedShow;

    private RankUserControl rankUserController;
    private TopRankControl2 topRankController2;
    private delegate void MyHandler();

    public delegate void HandlePlayerGameData(Game3DData data);

    /// <summary>
    /// Bikes whose Stopped flag counterFinished clears when the countdown ends; Start creates it
    /// empty.
    /// </summary>
    private List<BikeControl> aiPlayers;

    /// <summary>
    /// RankUser copies waiting for a spawn point; spawnPlayers walks the whole list each call, and
    /// addPlayer skips riders already in playerTable.
    /// </summary>
    private ArrayList spawnList = new ArrayList();
	public float playerScale = 1f;

	/// <summary>
	/// Reused for every data and position send; Start gives it an 88-byte body, the exact size
	/// SendUserData writes.
	/// </summary>
	private NetPackage gameDataPackage = new NetPackage();
	/// <summary>
	/// Output buffer for the reused data packet: 88 body bytes plus 19, the size of the body-less
	/// keep-alive buffer.
	/// </summary>
	private byte[] dataPackage = new byte[107];
	/// <summary>
	/// 1 means racer and 2 means observer, set by EntryWithRacer or EntryWithOb before the server
	/// connection; only racers send data and report results.
	/// </summary>
	private int roleType = 1;
    private List<GamePlayer> visiblePlayers = new List<GamePlayer>();

    /// <summary>
    /// Update2Seconds counts this down; the first distance refresh comes after 2 seconds, and later
    /// ones every second because it is reset to 1.
    /// </summary>
    private float twoSeconds = 2;

    /// <summary>
    /// Single instance overwritten by each incoming data packet, so handlePlayerGameData must copy
    /// any values it wants to keep.
    /// </summary>
    private Game3DData recievedGameData = new Game3DData();
    /// <summary>
    /// Ranking or loop records shown in the result dialog; several message types clear and refill
    /// it.
    /// </summary>
    private List<RankUser> matchFinalRank = new List<RankUser>();
    /// <summary>
    /// One-second countdown between StartCountDown ticks.
    /// </summary>
    private float counterTime = 1;

    public GameObject closeDialog;
    [SerializeField]
    private Transform roleSelector;
    [SerializeField]
    private Transform infoDialog;
    private InfoDialog infoDialogObj;

    [SerializeField]
    private Transform startGameBtn;

    [SerializeField]
    private Transform reStartGameBtn;

    [SerializeField]
    private Transform MatchTimeRemind;

    [SerializeField]
    private Transform StartTimer;

    [SerializeField]
    private Transform LoadingPane;

    /// <summary>
    /// Rank list item highlighted for the observed rider; ChangeOb clears its sprite before
    /// highlighting the next one.
    /// </summary>
    private RankUserItem lastSelectedObPlayer;

    [SerializeField]
    private GameObject gameOverPrefab;

    /// <summary>
    /// Set by addPlayer for the local rider; SendUserData reads its loop time and ReportGameResult
    /// reads its totals.
    /// </summary>
    private GamePlayer currentGamePlayer;
    private GamePlayer selectedObPlayer;
    private Transform gameResultData;
    private Transform selectedObTransform;
    /// <summary>
    /// Today's date joined with the match start time from the entry reply; updateMatchTime counts
    /// down to it.
    /// </summary>
    private DateTime matchTime;
    /// <summary>
    /// Offset from the last time-sync reply (t3 - t1); it is used as milliseconds, added to
    /// GetUnixTimestamp's millisecond value and to DateTime.Now through AddMilliseconds.
    /// </summary>
    private int fixedSeconds = 0;

    /// <summary>
    /// Counts time-sync replies; the third one triggers the entry request.
    /// </summary>
    private int syncTimes = 0;

    public NetworkAgent agent;
    public bool IsCircular = false;
    public int baseHeight;
    /// <summary>
    /// Handlers are kept in fields so they can be unsubscribed later, as the entry handler does
    /// with networkStateHandler.
    /// </summary>
    private ACKDataHandlerDelegate ackDataHandler;
    private GameSyncTimeHandlerDelegate gameSyncTimeHandler;
    private GameLoopRankHandlerDelegate gameLoopRankHandler;
    private GameEntryHandlerDelegate gameEntryHandler;
    private GameExitHandlerDelegate gameExitHandler;
    private GameGMExitHandlerDelegate gameGMExitHandler;
    private GameStartHandlerDelegate gameStartHandler;
    private GameStopHandlerDelegate gameStopHandler;
    private GameRestartHandlerDelegate gameRestartHandler;
    private NetworkStateHandlerDelegate networkStateHandler;
    private GameFinishedHandlerDelegate gameFinishedHandler;
    private PlayerRankListHandlerDelegate playerRankListHandler;
    private GameLoopFinishedHandlerDelegate gameLoopFinishedHandler;
    private PlayerOfflineHandlerDelegate playerOfflineHandler;
    private GameEntryHandlerDelegate gameGMEntryHandler;
    private SpawnPlayerHandlerDelegate spawnPlayerHandler;
    private MatchRealtimeRankHandlerDelegate matchRealtimeRankHandler;
    private GameRecordsHandlerDelegate gameRecordsHandler;

    /// <summary>
    /// Called with every parsed data packet; Start assigns an empty delegate so the call never hits
    /// null, and other code may replace it.
    /// </summary>
    public HandlePlayerGameData handlePlayerGameData;

    public event EventHandler<NetworkManager.NetworkManagerEventArgs> GameServerEvent;
    public event EventHandler<NetworkManager.NetworkManagerEventArgs> ClientServerEvent;

    private HeadDashboard dashboard;

    [SerializeField]
    private Transform dashboardTransform;

    [SerializeField]
    private bool VREnabled;

    [SerializeField]
    private VRInput vrInput;
    [HideInInspector]
    public GameObject Waypoints;
    public GameObject StartPoint;
    public GameObject FinishPoint;
    [HideInInspector]
    public float RaceLength;
    public float DistancePointDensity = 5f;
    [HideInInspector]
    public GameObject DistanceTransformContainer;
    /// <summary>
    /// Generated distance points sorted by numeric name; used to sum RaceLength.
    /// </summary>
    private Transform[] DistanceMeasurementObjects;
    public GameObject networkDialog;

    private WMG_Axis_Graph milesGraph;
    private WMG_Series currentPlayerSeries;
    [HideInInspector]
    public WMG_Series totalSeries;

    /// <summary>
    /// Native iOS exit entry point, called after scene 0 starts loading.
    /// </summary>
    [DllImport("__Internal",EntryPoint="_iosExit")]
    private static extern void _iosExit(); 

    /// <summary>
    /// VRSettings.LoadDeviceByName takes effect on the following frame, so the yields let the
    /// device switch complete before VR is enabled.
    /// </summary>
    private IEnumerator LoadDevice(string newDevice)
    {
        yield return null;
        VRSettings.LoadDeviceByName(newDevice);
        yield return null;
        VRSettings.enabled = true;
    }

	void Awake() {
        Screen.fullScreen = true;
	}

    /// <summary>
    /// Wires every agent callback before any connection opens, then caches UI components and scene
    /// objects, builds the distance points and spawn list, and finally connects to the device link.
    /// </summary>
    void Start()
    {
        // Mobile builds load the cardboard device and other platforms load OpenVR; both happen in
        // a coroutine across frames.
        if (VREnabled)
        {
            if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
            {
                StartCoroutine(LoadDevice("cardboard"));
            }
            else
            {
                StartCoroutine(LoadDevice("OpenVR"));
            }
        }

        if (vrInput != null)
        {
            vrInput.OnClick += VrInput_OnClick;
        }

        // A new agent per scene; all server callbacks below are attached to it.
        agent = new NetworkAgent();

        // The ACK gives the session id, stored here and in GameDataManager, and starts the first
        // time-sync round.
        ackDataHandler = delegate(NetPackage packet) {
            SessionId = packet.SessionId;
            GameDataManager.getInstance().SessionID = SessionId;
            SyncTimeCMD();
        };
        agent.ACKDataHandler += ackDataHandler;

        // Each reply overwrites fixedSeconds with t3 - t1, so only the last round counts. After
        // replies 1 and 2 another sync request goes out; the third sends the entry request and
        // starts the five-second keep-alive.
        gameSyncTimeHandler = delegate(NetPackage packet) {
            ResponseData<SyncTime> r = JsonUtility.FromJson<ResponseData<SyncTime>>(packet.Content);
            syncTimes++;
            fixedSeconds = r.data.t3 - r.data.t1;
            if (syncTimes >= 3) {
                EntryGameCMD();
                StartTLS();
            } else {
                SyncTimeCMD();
            }
        };
        agent.GameSyncTimeHandler += gameSyncTimeHandler;

        // Replaces rankList with the server's list and rebuilds the top-rank panel at once; a null
        // content leaves both unchanged.
        gameLoopRankHandler = delegate(NetPackage packet) {
            if (packet.Content != null) {
                ResponseData<List<FinalRankUser>> r = JsonUtility.FromJson<ResponseData<List<FinalRankUser>>>(packet.Content);
                rankList.Clear();
                foreach (FinalRankUser rank in r.data) {
                    rankList.Add(rank);
                }
                IsRankList = true;
                showRankList();
            }
        };
        agent.GameLoopRankHandler += gameLoopRankHandler;

        // Handles the reply to EntryGameCMD: it stores the match info, refuses entry on a bad
        // status, sets the total distance for the HUD and then spawns or places riders depending
        // on whether the match has begun.
        gameEntryHandler = delegate(NetPackage packet) {
            // read user info 
            ResponseData<EntryGameData> entryData = JsonUtility.FromJson<ResponseData<EntryGameData>>(packet.Content);
            if (entryData != null)
            {
                GameDataManager.getInstance().MatchInfo = entryData.data.matchInfo; 

                // Convert.ToDateTime parses the joined text with the current culture, so startTime
                // must be a time string that culture accepts.
                matchTime = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " " + GameDataManager.getInstance().MatchInfo.startTime);

                if (entryData.status != 1)
                {
                    // Close reports NOCONNECT (3) and the device link's ERROR: their 网络连接失败 would replace the refusal
                    agent.NetwokrStateHandler -= networkStateHandler;
                    NetworkManager.getInstance().ReceiviedEvent -= OnNetworkManagerEvent;
                    NetworkManager.getInstance().Close();
                    NetworkErrHandler(entryData.status);
                    ShowInfoDialog();
                    return;
                }
                
                // Final loading step; the radial bar goes 5 at Start, 50 on device data, 80 when
                // entry is sent and 100 here.
                radiaBehaviour.Value = 100;

                doInit = true;

                // Local variable that shadows the field of the same name; the field is left
                // unchanged here.
                WayPointManager wayPointManagerScript = Waypoints.GetComponent<WayPointManager>();

                // Type 1 multiplies one lap by the loop count, e.g. a 4.2 km course over 3 loops
                // gives 12.6; type 3 uses matchMiles directly, and other types leave totalMiles as
                // it was.
                if (entryData.data.matchInfo.matchType == 1) {
                    topRankController2.totalMiles = wayPointManagerScript.TotalMiles() * entryData.data.matchInfo.matchLoop; // Total Distance
                }
                else if (entryData.data.matchInfo.matchType == 3) {
                    topRankController2.totalMiles = entryData.data.matchInfo.matchMiles;
                }

                // gameStatus 0 means the match has not started, so every rider is cloned into
                // spawnList and placed on the spawn points.
                if (entryData.data.matchInfo.gameStatus == 0)
                {
                    RankUser current = GameDataManager.getInstance().CurrentPlayer;

                    foreach (RankUser user in entryData.data.playerList)
                    {
                        RankUser newUser = user.Clone() as RankUser;
                        spawnList.Add(newUser);
                    }
                    spawnPlayers();
 
                }
                else
                {
                    // Running match: each listed rider is cloned, registered in PlayerList and
                    // given a GamePlayer at the position the server reported.
                    lock (addedPlayerList)
                    {
                        RankUser current = GameDataManager.getInstance().CurrentPlayer;
                        foreach (RankUser user in entryData.data.playerList)
                        {
                                RankUser newUser = user.Clone() as RankUser;

                                GameDataManager.getInstance().PlayerList.Add(newUser);

                                GamePlayer gamePlayer = new GamePlayer();

                                gamePlayer.user = newUser;
                                gamePlayer.speed = 0;
                                gamePlayer.steer = 0;
                                gamePlayer.cadence = 0;
                                gamePlayer.position = newUser.p;
                                gamePlayer.rotation = newUser.rotation;

                                // On a circular course riders rejoin at spawn point 1 from
                                // waypoint 0 instead of their reported position.
                                if (IsCircular) {
                                    Transform point = m_SPItems[0];
                                    gamePlayer.currentWaypointIndex = 0;
                                    gamePlayer.user.currentWaypointIndex = 0;
                                    gamePlayer.position = m_SPItems[1].position;
                                    gamePlayer.rotation = m_SPItems[1].rotation;
                                    newUser.rotation = m_SPItems[1].rotation;
                                    newUser.p = m_SPItems[1].position;
                                }
                                else {
                                    gamePlayer.currentWaypointIndex = newUser.currentWaypointIndex;
                                } 
                                Debug.Log("CMD_3D_GAME_ENTRY player:" + newUser.userId);
                                // A zero position means the rider was never placed: the local
                                // rider goes to spawnList for a spawn point, and others are only
                                // listed, with no bike yet.
                                if (newUser.p.Equals(Vector3.zero)) {
                                    if (newUser.userId == current.userId)
                                    {
                                        spawnList.Add(newUser);
                                    }
                                    else {
                                        GameDataManager.getInstance().PlayerList.Add(newUser);
                                    } 
                                }
                                else {
                                    addedPlayerList.Add(gamePlayer);
                                }
                        }
                    }

                    // Existing riders are spawned at their reported positions before the local
                    // rider is placed, and initGameData then starts the HUD.
                    AddNewPlayers();
                    spawnPlayers();
                }

                initGameData();
            }
        };
        agent.GameEntryHandler += gameEntryHandler;

        // Another rider reported as ready joins mid-match; the local user is ignored, and the bike
        // is created when AddNewPlayers runs from the queue.
        gameGMEntryHandler = delegate(NetPackage packet) {
            // read user info 
            ResponseData<RankUser> entryData = JsonUtility.FromJson<ResponseData<RankUser>>(packet.Content);
            if (entryData != null)
            {
                // A bad status closes the connection and shows the matching message through the
                // queue.
                if (entryData.status != 1)
                {
                    NetworkManager.getInstance().Close();
                    NetworkErrHandler(entryData.status);
                    handlerQueue.Enqueue(new MyHandler(ShowInfoDialog));
                    return;
                }

                if (entryData.data.userId != GameDataManager.getInstance().CurrentPlayer.userId) {
                    RankUser newUser = entryData.data.Clone() as RankUser;
                    
                    GameDataManager.getInstance().PlayerList.Add(newUser);
                    GamePlayer gamePlayer = new GamePlayer();
                    
                    gamePlayer.user = newUser;
                    gamePlayer.speed = 0;
                    gamePlayer.steer = 0;
                    gamePlayer.cadence = 0;
                    gamePlayer.position = newUser.p;
                    gamePlayer.rotation = newUser.rotation;
                    gamePlayer.currentWaypointIndex = newUser.currentWaypointIndex;
                    lock (addedPlayerList)
                    {
                        addedPlayerList.Add(gamePlayer);
                    }
                    handlerQueue.Enqueue(new MyHandler(AddNewPlayers));
                }
            }
        };
        agent.GameGMEntryHandler += gameGMEntryHandler;

        // Stores the final ranking and flags it through IsTopRank.
        gameFinishedHandler = delegate(NetPackage packet){
            ResponseData<List<FinalRankUser>> r = JsonUtility.FromJson<ResponseData<List<FinalRankUser>>>(packet.Content);
            topRank.Clear(); 
            for (int i = 0; i < r.data.Count; i++) {
                topRank.Add(r.data[i]);
            }
            IsTopRank = true;
        };
        agent.GameFinishedHandler += gameFinishedHandler;

        // The server start stops the waiting-time text and begins the countdown.
        gameStartHandler = delegate(NetPackage packet){
            showMatchTime = false;
            startMatch();
        };
        agent.GameStartHandler += gameStartHandler;

        // Only sets the flag; FixedUpdate calls GameOver on its next step.
        gameStopHandler = delegate(NetPackage packet){
            IsRaceFinished = true;
        };
        agent.GameStopHandler += gameStopHandler;

        gameRestartHandler = delegate(NetPackage packet) {
            RestartGameProcess();
        };
        agent.GameRestartHandler += gameRestartHandler;

        // The first four bytes hold a NetworkState value. Lost connection shows the reconnect
        // dialog, no-connect and disconnected show the failure message (no-connect also zeroes the
        // bike's input), and any other state hides the reconnect dialog.
        networkStateHandler = delegate(NetPackage packet){
            int numState = NetPackage.readInt32(packet.ByteData, 0);
            if (numState == (int) NetworkState.LOSTCONNECTED) {
                showDisconnectDialog();
            }
            else if (numState == (int) NetworkState.NOCONNECT) {
                NetworkErrHandler(0);
                ShowInfoDialog();
                if (bikeScript != null) {
                    bikeScript.ChangeBikeData(0f, 0f, 0f);
                }
            }
            else if (numState == (int) NetworkState.DISCONNECTED) {
                NetworkErrHandler(0);
                ShowInfoDialog();
            }
            else {
                dismissDisconnectDialog();
            }
        };
        agent.NetwokrStateHandler += networkStateHandler;

        // The server's exit message closes the network and quits.
        gameExitHandler = delegate(NetPackage packet){
            CloseNetworkAndQuit();
        };

        // An exit naming the local user quits the app; any other user is marked for removal,
        // dropped from visiblePlayers and PlayerList, and the bike is destroyed at once.
        gameGMExitHandler = delegate(NetPackage packet) {
            ResponseData<RankUser> r = JsonUtility.FromJson<ResponseData<RankUser>>(packet.Content);
            if (r.data.userId == GameDataManager.getInstance().CurrentPlayer.userId)
            { 
                CloseNetworkAndQuit();
            }
            else
            {
                removePlayers.Add(r.data.userId + "");

                RankUser exitedUser = null;
                for (int i = 0; i < GameDataManager.getInstance().PlayerList.Count; i++) {
                    RankUser user = GameDataManager.getInstance().PlayerList[i];
                    if (user.userId == r.data.userId) {
                        exitedUser = user;
                        break;
                    }
                }

                for (int i = 0; i < visiblePlayers.Count; i++) {
                    GamePlayer gp = visiblePlayers[i];
                    // exitedUser stays null when the id is not in PlayerList, so this check needs
                    // the rider to be listed.
                    if (gp.user.userId == exitedUser.userId) {
                        visiblePlayers.Remove(gp);
                        break;
                    }
                }
 
                GameDataManager.getInstance().PlayerList.Remove(exitedUser);
                RemovePlayers();
                Debug.Log("remove player: " + r.data.userId);
            }
        };

        agent.GameExitHandler += gameExitHandler;
        agent.GameGMExitHandler += gameGMExitHandler;

        // Same handling as gameLoopRankHandler for the player rank list.
        playerRankListHandler = delegate(NetPackage packet) {
            if (packet.Content != null)
            {
                ResponseData<List<FinalRankUser>> r = JsonUtility.FromJson<ResponseData<List<FinalRankUser>>>(packet.Content);
                rankList.Clear();
                foreach (FinalRankUser rank in r.data) {
                    rankList.Add(rank);
                }
                IsRankList = true;
                showRankList();
            }
        };
        agent.PlayerRankListHandler += playerRankListHandler;

        // Stores the loop records and the weekly rank, then fills the result dialog if it exists.
        gameLoopFinishedHandler = delegate(NetPackage packet) {
            ResponseData<LoopRecordsResp> r = JsonUtility.FromJson<ResponseData<LoopRecordsResp>>(packet.Content);
            matchFinalRank.Clear();
            for (int i = 0; i < r.data.records.Count; i++) {
                matchFinalRank.Add(r.data.records[i]);
            }
            weekRank = r.data.rank;
            ShowBikerLoopRecords();
        };
        agent.GameLoopFinishedHandler += gameLoopFinishedHandler;

        // Marks an offline rider for removal, destroys the bike and then drops the rider from
        // PlayerList.
        playerOfflineHandler = delegate(NetPackage packet) {
            ResponseData<Game3DData> offlineUser = null;
            offlineUser = JsonUtility.FromJson<ResponseData<Game3DData>>(packet.Content);
            RankUser offlinePlayer = null;
            removePlayers.Add(offlineUser.data.userId + "");
            foreach (RankUser user in GameDataManager.getInstance().PlayerList)
            {
                if (user.userId == offlineUser.data.userId)
                {
                    offlinePlayer = user;
                    break;
                }
            }
            RemovePlayers();
            GameDataManager.getInstance().PlayerList.Remove(offlinePlayer);
        };
        agent.PlayerOfflineHandler += playerOfflineHandler;

        handlePlayerGameData = delegate(Game3DData data) {
        };

        // 88 bytes is exactly the body SendUserData writes: 4 + 4×4 + 12 + 16 + 12 + 4 + 4 + 4 + 4
        // + 4 + 8.
        gameDataPackage.ByteData = new byte[88]; 

        // Spawn notice for another rider. Outside match type 2 the rider joins spawnList and the
        // next free spawn point; in type 2 any rider, including the local one, goes to spawn point
        // 0 through AddNewLoopPlayers.
        spawnPlayerHandler = delegate(NetPackage packet){
            ResponseData<RankUser> entryData = JsonUtility.FromJson<ResponseData<RankUser>>(packet.Content);
            if (entryData != null)
            {
                if (entryData.status != 1)
                {
                    NetworkManager.getInstance().Close();
                    NetworkErrHandler(entryData.status);
                    ShowInfoDialog();
                    return;
                }

                if (GameDataManager.getInstance().MatchInfo.matchType != 2) {
                    if (entryData.data.userId != GameDataManager.getInstance().CurrentPlayer.userId) {
                        RankUser newUser = entryData.data.Clone() as RankUser;
                        spawnList.Add(newUser);
                        appendSpawnPlayer();
                    }
                } else {
                    RankUser newUser = entryData.data.Clone() as RankUser;

                    GamePlayer gamePlayer = new GamePlayer();
                    
                    gamePlayer.user = newUser;
                    gamePlayer.speed = 0;
                    gamePlayer.steer = 0;
                    gamePlayer.cadence = 0;
                    gamePlayer.position = newUser.p;
                    gamePlayer.rotation = newUser.rotation;
                    gamePlayer.currentWaypointIndex = newUser.currentWaypointIndex;
                    Debug.Log("CMD_GM_GAME_SPAWN: " + newUser.userId);
                    lock (addedPlayerList)
                    {
                        Debug.Log("CMD_GM_GAME_SPAWN addedPlayerList size:" + addedPlayerList.Count); 
                        addedPlayerList.Add(gamePlayer);
                    }
                    AddNewLoopPlayers();
                }
            }
        };
        agent.SpawnPlayerHandler += spawnPlayerHandler;

        // Replaces matchFinalRank with the live ranking and refreshes the result dialog if it
        // exists.
        matchRealtimeRankHandler = delegate(NetPackage packet){ 
            if (packet.Content != null)
            {
                ResponseData<List<FinalRankUser>> r = JsonUtility.FromJson<ResponseData<List<FinalRankUser>>>(packet.Content);
                matchFinalRank.Clear();
                for (int i = 0; i < r.data.Count; i++)
                {
                    matchFinalRank.Add(r.data[i]);
                }
                showTopRank();
            }
        }; 
        agent.MatchRealtimeRankHandler += matchRealtimeRankHandler;

        // Reply to PlayerBikerParkRecords: stores the records and the weekly rank for the result
        // dialog.
        gameRecordsHandler = delegate(NetPackage packet) { 
            ResponseData<LoopRecordsResp> r = JsonUtility.FromJson<ResponseData<LoopRecordsResp>>(packet.Content);
            matchFinalRank.Clear();
            for (int i = 0; i < r.data.records.Count; i++) {
                matchFinalRank.Add(r.data.records[i]);
            }
            weekRank = r.data.rank;
            ShowBikerLoopRecords();
        };
        agent.GameRecordsHandler += gameRecordsHandler;

        // The dashboard exit button opens the ride-data dialog rather than quitting.
        dashboard = dashboardTransform.GetComponent<HeadDashboard>();
        dashboard.exitBtn.onClick.AddListener(() => {
            closeMe();
        });

		// Resets the send timer and the race and speed-zero state before any frame runs.
		timer = updateFreq;
        IsRaceStared = false;
        IsRaceFinished = false;
        SpeedZeroTime = 0;
        SpeedZeroStatus = false;

        mainCameraScript = mainCamera.GetComponent<BikeCamera>();

        infoDialogObj = infoDialog.GetComponent<InfoDialog>();
        infoDialogObj.InfoDialogClickEvent += OnInfoDialogClicked;
        // Device-link events arrive through NetworkManager; OnDestroy removes this subscription.
        NetworkManager.getInstance().ReceiviedEvent += OnNetworkManagerEvent;

        rankUserController = scrollableContent.GetComponent<RankUserControl>();
        currentDistanceTextCmp = currentDistance.GetComponent<Text>();
        playerCadenceTextCmp = playerCadence.GetComponent<Text>();
        powerText = powerObj.GetComponent<Text>();

        matchTimeText = MatchTimeRemind.gameObject.GetComponent<UnityEngine.UI.Text>();

        // GameObject.Find needs these exact object names in the scene; a missing one throws here.
        topRankTitleText = GameObject.Find("RankTitleText").GetComponent<UnityEngine.UI.Text>();

        StartTimer.gameObject.SetActive(false);

        // The waypoint container must be found before the distance points are built from it.
        Waypoints = GameObject.Find("_WayPointManager");
        CreateDistanceMeasurementTransforms();

        GetSpawnpoints();

        topRankController2 = topRankContent.GetComponent<TopRankControl2>();

        GameObject g = GameObject.Find("ProgressRadialHollow");
        radiaBehaviour = g.GetComponent<ProgressBar.ProgressRadialBehaviour>();
        // First loading step, shown until device data arrives.
        radiaBehaviour.Value = 5;

        // Only the device link connects now; the server connection waits for the role choice.
        initNetwork();

        updateNow();

        aiPlayers = new List<BikeControl>();
    }

    /// <summary>
    /// A VR click recenters head tracking.
    /// </summary>
    private void VrInput_OnClick()
    {
        
        InputTracking.Recenter();

        Debug.Log("+++++ VrInput_OnClick");
    }

    /// <summary>
    /// Tears down in reverse of Start: it closes the network, unsubscribes, cancels the repeating
    /// rank polls, unloads the asset bundle along with objects loaded from it, and turns VR off.
    /// </summary>
    void OnDestroy(){
        GameObject.DestroyObject(DistanceTransformContainer);
        NetworkManager.getInstance().Close();
        NetworkManager.getInstance().ReceiviedEvent -= OnNetworkManagerEvent;
        infoDialogObj.InfoDialogClickEvent -= OnInfoDialogClicked;

        RepeatRefreshMatchRank(false);
        RepeatRefreshTopRank(false);

        if (vrInput != null)
        {
            vrInput.OnClick -= VrInput_OnClick;
        }

        if (CMDReadScene.loadedAssetBundle != null) {
            CMDReadScene.loadedAssetBundle.Unload(true);
        }

        if (VREnabled) {
                VRSettings.enabled = false;
        }
    }

    /// <summary>
    /// The while loop rechecks Count, so a handler that enqueues another one runs it in the same
    /// frame.
    /// </summary>
    void Update()
    {
        while (handlerQueue.Count != 0)
        {
            MyHandler handler = handlerQueue.Dequeue();
            handler();
        }

        // The agent is pumped after the queued work each frame.
        agent.Update();
    }
     
	/// <summary>
	/// Inside FixedUpdate Time.deltaTime returns the fixed step, so every countdown here advances
	/// by physics steps, not rendered frames.
	/// </summary>
	void FixedUpdate(){
        updateNow();

        Update2Seconds();

        // Beacon, distance and graph refresh once per second.
        rankTimer -= Time.deltaTime;
        if (rankTimer <= 0) {
            rankTimer = 1f;
            updateUserBeacon();
        }

		// Only racers in a networked match send data; observers only receive.
		if (playType == PlayType.Network) {
			timer -= Time.deltaTime;
			if(timer <= 0){
				timer = updateFreq;  // update 
                if (roleType == 1) {
                    SendUserData();
                }
			}
		}

        if (showMatchTime) {
            updateMatchTime();
        }

        if (showCountDownTime) {
            StartCountDown();
        }

        // Race time stops advancing as soon as the finish flag is set.
        if (IsRaceStared && !IsRaceFinished) {
            RaceTime += Time.deltaTime;
        }

        // gameFinishedShow makes GameOver run once per race; RestartGameProcess clears it.
        if (IsRaceStared && IsRaceFinished && gameFinishedShow == false) {
            gameFinishedShow = true;
            GameOver();
        }
	}

	/// <summary>
	/// Creates one rider's bike in the scene and registers it under its string userId. The local
	/// rider gets control, the camera, the total distance and rejoin state, and its countdown
	/// starts; a remote rider gets a passive bike and a beacon on the miles graph.
	/// </summary>
	public void addPlayer(RankUser user, float steer, float speed, float cadence){
        RankUser current = GameDataManager.getInstance().CurrentPlayer;
        // Duplicate ids return early, so repeated spawn or refresh messages never create a second
        // bike.
        if (playerTable.ContainsKey(user.userId + ""))
        {
            return;
        }

        // The local rider is spawned only once, even if spawnList lists it again.
        if (user.userId == current.userId && currentBiker != null) {
            return;
        }
        Boolean isCurrentUser = false;

        if (user.userId == current.userId) {
            isCurrentUser = true;
        }

        // The rank list gets an item before the bike exists; the flag marks the local rider's row.
        rankUserController.addItem(user, isCurrentUser, this);
        rankUserController.updateDistance();

        GameObject g = Instantiate(biker1Prefab, user.p, user.rotation);
        Transform bikerTransform = g.transform;
        GameRacer racerScript = bikerTransform.gameObject.AddComponent<GameRacer>();
        racerScript.scene = this;

        GamePlayer player = new GamePlayer();

        player.user = user;
        player.transform = bikerTransform;
        player.speed = speed;
        player.steer = steer;
        player.cadence = cadence;
        player.position = user.p;
        player.rotation = user.rotation;
        player.currentWaypointIndex = user.currentWaypointIndex;
        // Fresh records and maxima for the rider's stats, later read by ReportGameResult.
        player.speedRecords = new ArrayList();
        player.cadRecords = new ArrayList();
        player.powerRecords = new ArrayList();
        player.heartRatingRecords = new ArrayList();
        player.maxCad = player.maxPower = player.maxHeart = 0;
        player.maxSpeed = 0;
        player.cadCount = player.powerCount = player.heartCount = 0;

        // Scale from the inspector, replaced by 0.65 in the scene with build index 1.
        bikerTransform.localScale = new Vector3(playerScale, playerScale, playerScale);
        racerScript.Player = player;

        // Every bike starts without input control; only the local rider's is enabled below.
        BikeControl bikeScript = player.transform.GetComponent<BikeControl>();
        bikeScript.activeControl = false;

        playerTable.Add(user.userId + "", player);
        bikerTransform.forward = user.forward;

        if (SceneManager.GetActiveScene().buildIndex == 1) {
            bikerTransform.localScale = new Vector3(0.65f, 0.65f, 0.65f);
        }
        
        // The route finds the bike's waypoint index and snaps it to the ground before the first
        // frame.
        RouteManager route = player.transform.GetComponent<RouteManager>();
        route.gamePlayer = player;
        route.CalCurrentIndex();
        route.OnGroundCheck();

        // Device codes choose two labels, and a later code in the array overrides an earlier one
        // of the same kind: devices {31, 32, 12} give bike "X5" and sensor "ANT+", shown smaller
        // after the nickname.
        String bikeType = string.Empty;
        String mtsType = string.Empty;
        if (user.devices != null) {
            for (int i = 0; i < user.devices.Length; i++) {
                if (user.devices[i] == 31) {
                    bikeType = "X3";
                }
                else if (user.devices[i] == 32) {
                    bikeType = "X5";
                }
                else if (user.devices[i] == 33) {
                    bikeType = "X7";
                }

                if (user.devices[i] == 21) {
                    mtsType = "MTS";
                }
                if (user.devices[i] == 12) {
                    mtsType = "ANT+";
                }
            }
        }

        TextMesh nickname = bikerTransform.Find("PlayerName").GetComponent<TextMesh>();
        nickname.fontSize = 26;
        nickname.richText = true;
        nickname.text = string.Format("{0} <size=20>{1}{2}</size>", user.nickname, bikeType, mtsType);
        
        Debug.Log("added Player:" + user.userId);

        // Local rider: enable control, aim the camera, record the total route length, restore
        // rejoin race time, distance and loop time, and start the countdown after one second.
        if (user.userId == current.userId) {
            bikeScript.activeControl = true;
            this.bikeScript = bikeScript;
            currentBiker = bikerTransform;
            bikeScript.steer = 0;
            mainCameraScript.target = bikerTransform;
            mainCameraScript.setPlayerCamera();

            raceTotalDistance = route.calRaceDistance();

            RaceTime = user.raceTime;
            route.distance = user.distance;
            route.loopTime = user.loopTime;
            Debug.Log("loop time:" + user.loopTime);
            StartCoroutine(GameStartAction());
            currentGamePlayer = player;
        }
        else
        {
            // Remote bikes are not stopped, so they move on the data they receive.
            bikeScript.Stopped = false;
            bikeScript.activeControl = false;
            bikeScript.steer = 0;
            addUserPosition(player);
        }
    }

    /// <summary>
    /// Puts a small beacon for a remote rider under MilesGraph at local (0, 4.5, 0), size 7 × 9;
    /// updatePlayerBeacon moves it along x.
    /// </summary>
    public void addUserPosition(GamePlayer user) {
        RectTransform beaconObj = Instantiate(playerBeaconPrefab);
        beaconObj.SetParent(GameObject.Find("MilesGraph").transform);
        beaconObj.localPosition = new Vector3(0, 4.5f, 0);
        beaconObj.sizeDelta = new Vector2(7, 9);

        user.beacon = beaconObj;
    }

    private void updateUserBeaconPosition() {
    }
	
	/// <summary>
	/// Destroys the rider's bike and rank-list row; the table entry is removed even when no player
	/// was stored under that key.
	/// </summary>
	private void DeletePlayer(string userId){
        GamePlayer player = (GamePlayer)playerTable[userId];

        if(player != null){
            if(player.transform.gameObject !=null){
                DestroyObject(player.transform.gameObject);
            }
			rankUserController.removeItem(userId);
                
            player.transform = null;
            Debug.Log("dismiss Player:" + player.user.userId);
        }
        playerTable.Remove(userId);
	}

	/// <summary>
	/// Follows the local bike for racers and the selected bike for observers; it does nothing
	/// before a bike exists or outside the race.
	/// </summary>
	public void updateUserBeacon(){
        if (IsRaceStared && !IsRaceFinished) {
            Transform currentBike = roleType == 1 ? currentBiker : selectedObTransform;
            if (currentBike == null) {
                return;
            }
            RouteManager route = currentBike.GetComponent<RouteManager>();
            racerDistance = route.distance;
            dashboard.RefreshDistance(racerDistance);

            RefreshCurrentPlayerMiles();
        }
	} 
	 
	/// <summary>
	/// Maps remaining distance onto an x offset from -100 to 100: 2,500 left of 10,000 gives (1 -
	/// 0.25) × 200 - 100 = 50, which eases the beacon there; the local rider is skipped.
	/// </summary>
	private void updatePlayerBeacon(GamePlayer player, RouteManager route){
        if (player.user.userId != GameDataManager.getInstance().CurrentPlayer.userId) {
            float remindDistance = route.calRemindDistance();
            float bias = (1 - remindDistance / raceTotalDistance) * 200 - 100;

            iTween.MoveTo(player.beacon.gameObject, iTween.Hash("x", bias, "easeType", "easeInOutExpo", "isLocal", true));
        }
	}

    /// <summary>
    /// Opens the ride-data dialog with its cancel button.
    /// </summary>
    public void closeMe()
    {
		ShowGameDataInfo ();
	}
    
    /// <summary>
    /// Stops the local bike, hides the race panels and shows the final dialog without cancel. In a
    /// server match that is not circular it reports the ride (racers outside type 2), sends the
    /// finish packet with matchId and RaceTime, and polls the final rank every two seconds.
    /// </summary>
    private void GameOver() {
        if (bikeScript != null) {
            bikeScript.speed = 0f;
            bikeScript.steer = 0f;
            bikeScript.stoped = true;
            bikeScript.gameStarted = false;
        }

        rankUserListPanel.gameObject.SetActive(false);
        gameInfoPanel.gameObject.SetActive(false);

        HideGameDataInfo ();
		ShowGameDataInfo (false);

        if (GameDataManager.getInstance().MatchID != 0 && IsCircular != true) {
		    if(GameDataManager.getInstance().MatchInfo.matchType != 2 && roleType == 1){
				StartCoroutine (ReportGameResult (false));
			}
            NetPackage packet;
            packet = new NetPackage();
            packet.Header = 0xBD;
            packet.SessionId = SessionId;
            // Message ids are the current millisecond, 0 to 999, so they repeat every second.
            packet.MessageId = System.DateTime.Now.Millisecond;
            packet.MessageType = (int) MessageType.CMD_GM_GAME_FINISHED;
            packet.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
            
            // 8 bytes: a 4-byte match id followed by the 4-byte race time.
            byte[] tmp = new byte[8];
            int offset = NetPackage.writeInt32(GameDataManager.getInstance().MatchID, tmp, 0);
            offset = NetPackage.writeFloat(RaceTime, tmp, offset);
            packet.ByteData = tmp;
            
            packet.populateNetPackage();
            NetworkManager.getInstance().SendServerMessage(packet.netPackageBytes());
            RepeatRefreshMatchRank(true);
        }
    }

    /// <summary>
    /// Turns speed into a small throttle in bands: 12 gives 0.02 + (12 % 5) × 0.001 = 0.022, 7
    /// gives 0.012, 0 gives 0, and 50 or more returns 0.1.
    /// </summary>
    private float convertSpeedToThrottle(float speed) {
        if (speed == 0) {
            return 0;
        }
        if (speed > 0 && speed < 2) {
            return (speed % 5) * 0.001f;
        }
        if (speed >= 5 && speed < 9) {
            return 0.01f + (speed % 5) * 0.001f;
        }
        if (speed >= 9 && speed < 14)
        {
            return 0.02f + (speed % 5) * 0.001f;
        }
        if (speed >= 14 && speed < 19)
        {
            return 0.03f + (speed % 5) * 0.001f;
        }
        if (speed >= 19 && speed < 24)
        {
            return 0.04f + (speed % 5) * 0.001f;
        }
        if (speed >= 24 && speed < 29)
        {
            return 0.05f + (speed % 5) * 0.001f;
        }
        if (speed >= 34 && speed < 39)
        {
            return 0.06f + (speed % 5) * 0.001f;
        }
        if (speed >= 39 && speed < 44)
        {
            return 0.07f + (speed % 5) * 0.001f;
        }
        if (speed >= 44 && speed < 49)
        {
            return 0.08f + (speed % 5) * 0.001f;
        }
        if (speed >= 49 && speed < 50)
        {
            return 0.09f + (speed % 5) * 0.001f;
        }
        return 0.1f;
    }

    /// <summary>
    /// Only device-link data is handled here; server traffic goes through the agent.
    /// </summary>
    public void OnNetworkManagerEvent(object sender, NetworkManager.NetworkManagerEventArgs args)
    {
        switch (args.DataFrom)
        {
            case DataFrom.CLIENT:
                handleClient(args);
                break;
            case DataFrom.SERVER:
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Device-link state and data. A timeout selects the -20 message and an error the generic one,
    /// both shown through the queue; data type 1 is the match handshake, and type 2 carries live
    /// sensor readings.
    /// </summary>
    public void handleClient(NetworkManager.NetworkManagerEventArgs args)
    {
        switch (args.DataType)
        {
            case DataType.STATE:
                if (args.NetworkState == NetworkState.TIMEOUT)
                {
                    NetworkErrHandler(-20);
                    handlerQueue.Enqueue(new MyHandler(ShowInfoDialog));
                } else if (args.NetworkState == NetworkState.ERROR) {
                    NetworkErrHandler(0);
                    handlerQueue.Enqueue(new MyHandler(ShowInfoDialog));
                }
                break;
            case DataType.DATA:
                try
                {
                    ClientPacket packet = args.ClientPacket;
                    if (packet.type == 1)
                    {
                        MessageData mdata = JsonUtility.FromJson<MessageData>(packet.data);
                        // matchId 0 means a single-player ride with an empty MatchInfo; otherwise
                        // the match id is stored and the server port chosen.
                        if (mdata.matchId == 0)
                        {
                            playType = PlayType.Single;
                            GameDataManager.getInstance().MatchInfo = new MatchInfo();
                            GameDataManager.getInstance().Devices = mdata.devices;
                        }
                        else
                        {
                            playType = PlayType.Network;
                            GameDataManager.getInstance().MatchID = mdata.matchId; 
                            GameDataManager.getInstance().Devices = mdata.devices;
                            // Match type 2 uses the park port; any other type uses the match port.
                            if (mdata.matchType == 2) {
                                serverPort = parkPort; 
                            } else {
                                serverPort = matchPort;
                            }
                        }
                        GameDataManager.getInstance().CurrentPlayer = mdata.user;
                        // Second loading step; DeviceConnected then shows the role choice or
                        // starts single play.
                        radiaBehaviour.Value = 50;
                        handlerQueue.Enqueue(new MyHandler(DeviceConnected));
                    }
                    else if (packet.type == 2)
                    {
                        // Sensor readings are dropped until the local bike exists.
                        if (bikeScript == null)
                        {
                            return;
                        }
                        SPD speedInfo = JsonUtility.FromJson<SPD>(packet.data);
                        GameDataManager.getInstance().Heart = speedInfo.heart;
                        GameDataManager.getInstance().Speed = speedInfo.speed;
                        GameDataManager.getInstance().CurrentPlayer.cadence = speedInfo.cadence;
                        GameDataManager.getInstance().Power = speedInfo.power;
                        GameDataManager.getInstance().Cadence = speedInfo.cadence;
                        GameDataManager.getInstance().Heart = speedInfo.heart;

                        // In single play the raw readings are passed on to ClientServerEvent
                        // subscribers.
                        if (playType == PlayType.Single)
                        {
                            if (ClientServerEvent != null)
                            {
                                ClientServerEvent.Invoke(this, args);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.Log(e.StackTrace);
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Decodes the same server messages as the agent callbacks in Start, raising GameServerEvent
    /// first, and defers most scene work through handlerQueue.
    /// </summary>
    public void handleServer(NetworkManager.NetworkManagerEventArgs args)
    {
        if (GameServerEvent != null)
        {
            GameServerEvent.Invoke(this, args);
        }
        

        switch (args.DataType)
        {
            case DataType.STATE:
                if (args.NetworkState == NetworkState.LOSTCONNECTED)
                {
                    handlerQueue.Enqueue(new MyHandler(showDisconnectDialog));
                } 
                else if (args.NetworkState == NetworkState.DISCONNECTED)
                {
                } else if (args.NetworkState == NetworkState.ERROR) {
                    NetworkErrHandler(0);
                    handlerQueue.Enqueue(new MyHandler(ShowInfoDialog));
                } else {
                    handlerQueue.Enqueue(new MyHandler(dismissDisconnectDialog));
                }
                break;
            case DataType.DATA:
                try
                {
                    switch ((MessageType)args.ServerPacket.MessageType)
                    {
                        case MessageType.CMD_GM_ACK:
                            SessionId = args.ServerPacket.SessionId;
                            SyncTimeCMD();
                            break;
                        // Incoming layout, 52 bytes: userId, speed, cadence, steer, distance,
                        // position x/y/z, forward x/y/z, waypoint index and way-manager index; it
                        // differs from the 88-byte layout this client sends.
                        case MessageType.CMD_GM_GAME_DATA:
                            if (args.ServerPacket.ByteData == null)
                            {
                                break;
                            }
                            int offset = 0;
                            recievedGameData.userId = NetPackage.readInt32(args.ServerPacket.ByteData, offset);
                            offset += 4;
                            recievedGameData.speed = NetPackage.readFloat(args.ServerPacket.ByteData, offset);
                            offset += 4;
                            recievedGameData.cadence = NetPackage.readFloat(args.ServerPacket.ByteData, offset);
                            offset += 4;
                            recievedGameData.steer = NetPackage.readFloat(args.ServerPacket.ByteData, offset);
                            offset += 4;
                            recievedGameData.distance = NetPackage.readFloat(args.ServerPacket.ByteData, offset);
                            offset += 4;

                            Vector3 positon = new Vector3(NetPackage.readFloat(args.ServerPacket.ByteData, offset),
                                                          NetPackage.readFloat(args.ServerPacket.ByteData, offset + 4),
                                                          NetPackage.readFloat(args.ServerPacket.ByteData, offset + 8));
                            recievedGameData.position = positon;
                            offset += 12;

                            var forward = new Vector3(NetPackage.readFloat(args.ServerPacket.ByteData, offset),
                                                      NetPackage.readFloat(args.ServerPacket.ByteData, offset + 4),
                                                      NetPackage.readFloat(args.ServerPacket.ByteData, offset + 8));
                            recievedGameData.forward = forward;
                            // Rotation is rebuilt from the forward vector with LookRotation's
                            // default up, so any roll is not carried over.
                            recievedGameData.rotation = Quaternion.LookRotation(forward);
                            offset += 12;
                            recievedGameData.wayPointIndex = NetPackage.readInt32(args.ServerPacket.ByteData, offset);
                            offset += 4;
                            recievedGameData.wayManagerIndex = NetPackage.readInt32(args.ServerPacket.ByteData, offset);
                            offset += 4;
                            handlePlayerGameData(recievedGameData);
                            // Racers rely on handlePlayerGameData alone; observers also copy the
                            // pose into the rider's PlayerList entry.
                            if (roleType == 1) {
                            }
                            else {
                                foreach (RankUser u in GameDataManager.getInstance().PlayerList) {
                                    if (u.userId == recievedGameData.userId)
                                    {

                                        u.p = recievedGameData.position;
                                        u.rotation = recievedGameData.rotation;
                                        u.forward = recievedGameData.forward;
                                        u.currentWaypointIndex = recievedGameData.wayPointIndex;
                                        break;
                                    }
                                }
                            }
                            break;
                        // Same as gameStartHandler, but the countdown start is queued.
                        case MessageType.CMD_GM_GAME_START:
                            showMatchTime = false;
                            handlerQueue.Enqueue(new MyHandler(startMatch));
                            break;
                        case MessageType.CMD_GM_GAME_STOP:
                            IsRaceFinished = true;
                            break;
                        case MessageType.CMD_3D_GAME_EXIT:
                                handlerQueue.Enqueue(new MyHandler(CloseNetworkAndQuit));
                            break;
                        case MessageType.CMD_GM_GAME_EXIT:
                        {
                            // Same as gameGMExitHandler, but the quit or the bike removal is
                            // queued.
                            ResponseData<RankUser> r = JsonUtility.FromJson<ResponseData<RankUser>>(args.ServerPacket.Content);
                            if (r.data.userId == GameDataManager.getInstance().CurrentPlayer.userId)
                            { 
                                handlerQueue.Enqueue(new MyHandler(CloseNetworkAndQuit));
                            }
                            else
                            {
                                removePlayers.Add(r.data.userId + "");

                                RankUser exitedUser = null;
                                for (int i = 0; i < GameDataManager.getInstance().PlayerList.Count; i++) {
                                    RankUser user = GameDataManager.getInstance().PlayerList[i];
                                    if (user.userId == r.data.userId) {
                                        exitedUser = user;
                                        break;
                                    }
                                }

                                for (int i = 0; i < visiblePlayers.Count; i++) {
                                    GamePlayer gp = visiblePlayers[i];
                                    if (gp.user.userId == exitedUser.userId) {
                                        visiblePlayers.Remove(gp);
                                        break;
                                    }
                                }

                                GameDataManager.getInstance().PlayerList.Remove(exitedUser);
                                handlerQueue.Enqueue(new MyHandler(RemovePlayers));
                                Debug.Log("remove player: " + r.data.userId);
                            }
                            break;
                        }
                        // Same as playerOfflineHandler, with the bike removal queued.
                        case MessageType.CMD_GM_GAME_OFFLINE:
                        {
                            ResponseData<Game3DData> offlineUser = null;
                            offlineUser = JsonUtility.FromJson<ResponseData<Game3DData>>(args.ServerPacket.Content);
                            RankUser offlinePlayer = null;
                            removePlayers.Add(offlineUser.data.userId + "");

                            foreach (RankUser user in GameDataManager.getInstance().PlayerList)
                            {
                                if (user.userId == offlineUser.data.userId)
                                {
                                    offlinePlayer = user;
                                    break;
                                }
                            }
                            handlerQueue.Enqueue(new MyHandler(RemovePlayers));
                            GameDataManager.getInstance().PlayerList.Remove(offlinePlayer);
                            break;
                        }
                        case MessageType.CMD_3D_GAME_FINISHED:
                        {
                            ResponseData<List<FinalRankUser>> r = JsonUtility.FromJson<ResponseData<List<FinalRankUser>>>(args.ServerPacket.Content);
                            topRank.Clear(); 
                            for (int i = 0; i < r.data.Count; i++) {
                                topRank.Add(r.data[i]);
                            }
                            IsTopRank = true;
                            break;
                        }
                        case MessageType.CMD_3D_GAME_RANK_LIST:
                            {
                                if (args.ServerPacket.Content != null)
                                {
                                    ResponseData<List<FinalRankUser>> r = JsonUtility.FromJson<ResponseData<List<FinalRankUser>>>(args.ServerPacket.Content);
                                    rankList.Clear();
                                    foreach (FinalRankUser rank in r.data) {
                                        rankList.Add(rank);
                                    }
                                    IsRankList = true;
                                    handlerQueue.Enqueue(new MyHandler(showRankList));
                                }
                                break;
                            }
                        // Same flow as gameEntryHandler with scene work queued, except that
                        // circular riders keep their reported position and totalMiles is not set.
                        case MessageType.CMD_3D_GAME_ENTRY:
                        {
                            // read user info 
                            ResponseData<EntryGameData> entryData = JsonUtility.FromJson<ResponseData<EntryGameData>>(args.ServerPacket.Content);
                            if (entryData != null)
                            {
                                GameDataManager.getInstance().MatchInfo = entryData.data.matchInfo; 

                                matchTime = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " " + GameDataManager.getInstance().MatchInfo.startTime);

                                if (entryData.status != 1)
                                {
                                    NetworkManager.getInstance().Close();
                                    NetworkErrHandler(entryData.status);
                                    handlerQueue.Enqueue(new MyHandler(ShowInfoDialog));
                                    return;
                                }
                                
                                radiaBehaviour.Value = 100;

                                doInit = true;
                                if (entryData.data.matchInfo.gameStatus == 0)
                                {
                                    RankUser current = GameDataManager.getInstance().CurrentPlayer;
                                    foreach (RankUser user in entryData.data.playerList)
                                    {
                                        RankUser newUser = user.Clone() as RankUser;
                                        spawnList.Add(newUser);
                                    }

                                    handlerQueue.Enqueue(new MyHandler(spawnPlayers));
                                }
                                else
                                {
                                    lock (addedPlayerList)
                                    {
                                        RankUser current = GameDataManager.getInstance().CurrentPlayer;
                                        foreach (RankUser user in entryData.data.playerList)
                                        {
                                                RankUser newUser = user.Clone() as RankUser;

                                                GameDataManager.getInstance().PlayerList.Add(newUser);

                                                GamePlayer gamePlayer = new GamePlayer();

                                                gamePlayer.user = newUser;
                                                gamePlayer.speed = 0;
                                                gamePlayer.steer = 0;
                                                gamePlayer.cadence = 0;
                                                gamePlayer.position = newUser.p;
                                                gamePlayer.rotation = newUser.rotation;

                                                if (IsCircular) {
                                                    gamePlayer.currentWaypointIndex = 0;
                                                    gamePlayer.user.currentWaypointIndex = 0;
                                                } else {
                                                    gamePlayer.currentWaypointIndex = newUser.currentWaypointIndex;
                                                }
                                                Debug.Log("CMD_3D_GAME_ENTRY player:" + newUser.userId);
                                                if (newUser.p.Equals(Vector3.zero)) {
                                                    if (newUser.userId == current.userId)
                                                    {

                                                        spawnList.Add(newUser);
                                                    }
                                                    else {
                                                        GameDataManager.getInstance().PlayerList.Add(newUser);
                                                    }
                                                }
                                                else {
                                                    addedPlayerList.Add(gamePlayer);
                                                }
                                        }
                                    }
                                    handlerQueue.Enqueue(new MyHandler(AddNewPlayers));
                                    handlerQueue.Enqueue(new MyHandler(spawnPlayers));
                                }

                                handlerQueue.Enqueue(new MyHandler(initGameData));
                            }
                            break;
                        }
                        // Same as spawnPlayerHandler, with the spawn step queued.
                        case MessageType.CMD_GM_GAME_SPAWN:
                            {
                                // read user info 
                                ResponseData<RankUser> entryData = JsonUtility.FromJson<ResponseData<RankUser>>(args.ServerPacket.Content);
                                if (entryData != null)
                                {
                                    if (entryData.status != 1)
                                    {
                                        NetworkManager.getInstance().Close();
                                        NetworkErrHandler(entryData.status);
                                        handlerQueue.Enqueue(new MyHandler(ShowInfoDialog));
                                        return;
                                    }

                                    
                                    if (GameDataManager.getInstance().MatchInfo.matchType != 2) {
                                        if (entryData.data.userId != GameDataManager.getInstance().CurrentPlayer.userId) {
                                            RankUser newUser = entryData.data.Clone() as RankUser;
                                            spawnList.Add(newUser);
                                            handlerQueue.Enqueue(new MyHandler(appendSpawnPlayer));
                                        }
                                    } else {
                                        RankUser newUser = entryData.data.Clone() as RankUser;

                                        GamePlayer gamePlayer = new GamePlayer();
                                        
                                        gamePlayer.user = newUser;
                                        gamePlayer.speed = 0;
                                        gamePlayer.steer = 0;
                                        gamePlayer.cadence = 0;
                                        gamePlayer.position = newUser.p;
                                        gamePlayer.rotation = newUser.rotation;
                                        gamePlayer.currentWaypointIndex = newUser.currentWaypointIndex;
                                        Debug.Log("CMD_GM_GAME_SPAWN: " + newUser.userId);
                                        lock (addedPlayerList)
                                        {
                                            Debug.Log("CMD_GM_GAME_SPAWN addedPlayerList size:" + addedPlayerList.Count); 
                                            addedPlayerList.Add(gamePlayer);
                                        }
                                        handlerQueue.Enqueue(new MyHandler(AddNewLoopPlayers));
                                    }
                                }
                                break;
                            }
                        // Same as gameGMEntryHandler for a ready notice, with AddNewPlayers
                        // queued.
                        case MessageType.CMD_GM_GAME_READY:
                        {
                            // read user info 
                            ResponseData<RankUser> entryData = JsonUtility.FromJson<ResponseData<RankUser>>(args.ServerPacket.Content);
                            if (entryData != null)
                            {
                                if (entryData.status != 1)
                                {
                                    NetworkManager.getInstance().Close();
                                    NetworkErrHandler(entryData.status);
                                    handlerQueue.Enqueue(new MyHandler(ShowInfoDialog));
                                    return;
                                }

                                if (entryData.data.userId != GameDataManager.getInstance().CurrentPlayer.userId) {
                                    RankUser newUser = entryData.data.Clone() as RankUser;

                                    GameDataManager.getInstance().PlayerList.Add(newUser);

                                    GamePlayer gamePlayer = new GamePlayer();

                                    gamePlayer.user = newUser;
                                    gamePlayer.speed = 0;
                                    gamePlayer.steer = 0;
                                    gamePlayer.cadence = 0;
                                    gamePlayer.position = newUser.p;
                                    gamePlayer.rotation = newUser.rotation;
                                    gamePlayer.currentWaypointIndex = newUser.currentWaypointIndex;
                                    lock (addedPlayerList)
                                    {
                                        addedPlayerList.Add(gamePlayer);
                                    }
                                    handlerQueue.Enqueue(new MyHandler(AddNewPlayers));
                                }
                            }
                            break;
                        }
                        // All listed riders go to spawnList and are placed on spawn points in
                        // order.
                        case MessageType.CMD_3D_GAME_READY:
                        {
                            // read user info 
                            ResponseData<List<RankUser>> entryData = JsonUtility.FromJson<ResponseData<List<RankUser>>>(args.ServerPacket.Content);
                            if (entryData != null)
                            {
                                if (entryData.status != 1)
                                {
                                    NetworkManager.getInstance().Close();
                                    NetworkErrHandler(entryData.status);
                                    handlerQueue.Enqueue(new MyHandler(ShowInfoDialog));
                                    return;
                                }
                                
                                RankUser current = GameDataManager.getInstance().CurrentPlayer;
                                foreach (RankUser user in entryData.data)
                                {
                                    RankUser newUser = user.Clone() as RankUser;
                                    spawnList.Add(newUser);
                                }
                                handlerQueue.Enqueue(new MyHandler(spawnPlayers));
                            }
                            break;                            
                        }
                        // Riders other than the local one are staged in addedPlayerList or marked
                        // in removePlayers; their bikes appear or vanish on the next AddNewPlayers
                        // or RemovePlayers call.
                        case MessageType.CMD_GM_GAME_REFRESH_PLAYERS:
                        {
                            ResponseData<RefreshData> refreshData = JsonUtility.FromJson<ResponseData<RefreshData>>(args.ServerPacket.Content);
                            if (refreshData != null) {
                                RankUser current = GameDataManager.getInstance().CurrentPlayer;

                                lock (addedPlayerList)
                                {
                                    foreach (RankUser u in refreshData.data.appened)
                                    {
                                        if(u.userId != current.userId){
                                            RankUser newUser = u.Clone() as RankUser;

                                            GameDataManager.getInstance().PlayerList.Add(newUser);

                                            GamePlayer gamePlayer = new GamePlayer();

                                            gamePlayer.user = newUser;
                                            gamePlayer.speed = 0;
                                            gamePlayer.steer = 0;
                                            gamePlayer.cadence = 0;
                                            gamePlayer.position = u.p;
                                            gamePlayer.rotation = u.rotation;
                                            gamePlayer.currentWaypointIndex = u.currentWaypointIndex; 

                                            addedPlayerList.Add(gamePlayer);

                                            Debug.Log("CMD_GM_GAME_REFRESH_PLAYERS addedPlayerList:" + newUser.userId);
                                        }
                                    }
                                }

                                foreach (RankUser u in refreshData.data.removed)
                                {
                                    if(u.userId != current.userId){
                                        RankUser newUser = u.Clone() as RankUser;
                                        removePlayers.Add(newUser.userId + "");
                                    }
                                }
                            }
                        }
                            break;
                        // Same three-round sync as gameSyncTimeHandler, with the keep-alive start
                        // queued.
                        case MessageType.CMD_3D_GAME_SYNC_TIME:
                            {
                                ResponseData<SyncTime> r = JsonUtility.FromJson<ResponseData<SyncTime>>(args.ServerPacket.Content);
                                syncTimes++;
                                fixedSeconds = r.data.t3 - r.data.t1;
                                if (syncTimes >= 3) {
                                    EntryGameCMD();
                                    handlerQueue.Enqueue(new MyHandler(StartTLS));
                                } else {
                                    SyncTimeCMD();
                                }
                                break;
                            }
                        case MessageType.CMD_GM_GAME_RESTART:
                            handlerQueue.Enqueue(new MyHandler(RestartGameProcess));
                            break;
                        // Live ranking reply, shown in the result dialog if it is open.
                        case MessageType.CMD_3D_GAME_RANK:
                            if (args.ServerPacket.Content != null)
                            {
                                ResponseData<List<FinalRankUser>> r = JsonUtility.FromJson<ResponseData<List<FinalRankUser>>>(args.ServerPacket.Content);
                                matchFinalRank.Clear();
                                for (int i = 0; i < r.data.Count; i++)
                                {
                                    matchFinalRank.Add(r.data[i]);
                                }
                                 handlerQueue.Enqueue(new MyHandler(showTopRank));
                            }
                            break;
                        case MessageType.CMD_GM_GAME_LOOP_RANK:
                            if (args.ServerPacket.Content != null)
                            {
                                ResponseData<List<FinalRankUser>> r = JsonUtility.FromJson<ResponseData<List<FinalRankUser>>>(args.ServerPacket.Content);
                                rankList.Clear();
                                foreach (FinalRankUser rank in r.data) {
                                    rankList.Add(rank);
                                }
                                IsRankList = true;
                                handlerQueue.Enqueue(new MyHandler(showRankList));
                            }
                            break;
                        case MessageType.CMD_3D_GAME_LOOP_FINISHED:
                        {
                            ResponseData<LoopRecordsResp> r = JsonUtility.FromJson<ResponseData<LoopRecordsResp>>(args.ServerPacket.Content);
                            matchFinalRank.Clear();
                            for (int i = 0; i < r.data.records.Count; i++) {
                                matchFinalRank.Add(r.data.records[i]);
                            }
                            weekRank = r.data.rank;
                            handlerQueue.Enqueue(new MyHandler(ShowBikerLoopRecords));
                            break;
                        }
                        // The finish reply carries the ranking under ranking rather than as a bare
                        // list.
                        case MessageType.CMD_GM_GAME_FINISHED:
                        {
                                ResponseData<GameFinishedInfo> r = JsonUtility.FromJson<ResponseData<GameFinishedInfo>>(args.ServerPacket.Content);
                                matchFinalRank.Clear();
                                for (int i = 0; i < r.data.ranking.Count; i++) {
                                    matchFinalRank.Add(r.data.ranking[i]);
                                }
                                handlerQueue.Enqueue(new MyHandler(showTopRank));
                            break;
                        }
                        case MessageType.CMD_3D_GAME_RECORDS:
                        {
                            ResponseData<LoopRecordsResp> r = JsonUtility.FromJson<ResponseData<LoopRecordsResp>>(args.ServerPacket.Content);
                            matchFinalRank.Clear();
                            for (int i = 0; i < r.data.records.Count; i++) {
                                matchFinalRank.Add(r.data.records[i]);
                            }
                            weekRank = r.data.rank;
                            handlerQueue.Enqueue(new MyHandler(ShowBikerLoopRecords));
                            break;
                        }
                    }

                }
                catch (SocketException) {
                    handlerQueue.Enqueue(new MyHandler(showDisconnectDialog));
                }
                catch (Exception e)
                {
                    Debug.Log("json parse error:" + e.Message);
                    Debug.Log("Failed to serverSocket error." + e.StackTrace);
                }
                break;
            default:
                break;
        }
    }
    
    
    /// <summary>
    /// Sends a ready notice whose JSON body holds the match id and zero speed, cadence and steer.
    /// </summary>
    private void GameReadyAction() {
        NetPackage packet;
        packet = new NetPackage();
        packet.Header = 0xBD;
        packet.SessionId = SessionId;
        packet.MessageId = System.DateTime.Now.Millisecond;
        packet.MessageType = (int) MessageType.CMD_GM_GAME_READY;
        packet.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
        
        Game3DDataReq game3dData = new Game3DDataReq();
        game3dData.MatchId = GameDataManager.getInstance().MatchID;
        game3dData.Speed = 0;
        game3dData.Cadence = 0;
        game3dData.Steer = 0;
        packet.Content = JsonUtility.ToJson(game3dData);
        packet.populateNetPackage();
        NetworkManager.getInstance().SendServerMessage(packet.netPackageBytes());
    }

    /// <summary>
    /// The body is one 8-byte Unix time in milliseconds, taken when the request is built.
    /// </summary>
    private void SyncTimeCMD() {
        NetPackage packet;
        packet = new NetPackage();
        packet.Header = 0xBD;
        packet.SessionId = SessionId;
        packet.MessageId = System.DateTime.Now.Millisecond;
        packet.MessageType = (int) MessageType.CMD_3D_GAME_SYNC_TIME;
        packet.UserId = GameDataManager.getInstance().CurrentPlayer.userId;

        byte[] tmp = new byte[8];
        NetPackage.writeInt64(GetUnixTimestamp(), tmp, 0);
        packet.ByteData = tmp;

        packet.populateNetPackage();
        NetworkManager.getInstance().SendServerMessage(packet.netPackageBytes());
    }

    /// <summary>
    /// Ticks are 100 ns, so dividing the tick difference by 10,000 gives milliseconds since 1970;
    /// 1.5 seconds after the epoch gives 1500.
    /// </summary>
    public long GetUnixTimestamp()
    {
        System.DateTime dt1970 = new System.DateTime(1970, 1, 1);

        long currentTicks = DateTime.UtcNow.Ticks;

        long currentMillis = (currentTicks - dt1970.Ticks) / 10000;

        return currentMillis;
    }

    /// <summary>
    /// The entry request carries the role as playType and the device codes; its reply arrives in
    /// the entry handler.
    /// </summary>
    private void EntryGameCMD() {
        NetPackage packet;
        packet = new NetPackage();
        packet.Header = 0xBD;
        packet.SessionId = SessionId;
        packet.MessageId = System.DateTime.Now.Millisecond;
        packet.MessageType = (int) MessageType.CMD_3D_GAME_ENTRY;
        packet.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
        Game3DDataReq game3dData = new Game3DDataReq();
        game3dData.MatchId = GameDataManager.getInstance().MatchID;
        game3dData.Speed = 0;
        game3dData.Cadence = 0;
        game3dData.Steer = 0;
        game3dData.playType = roleType;
        game3dData.devices = GameDataManager.getInstance().Devices;
        
        packet.Content = JsonUtility.ToJson(game3dData);
        packet.populateNetPackage();
        if (radiaBehaviour != null) {
            radiaBehaviour.Value = 80;
        }
        NetworkManager.getInstance().SendServerMessage(packet.netPackageBytes());
    }

    /// <summary>
    /// Sends the racer's state in the reused 88-byte body and returns early before the start, after
    /// the finish, without a bike or in single play. The body holds match id, speed, cadence,
    /// steer, distance, position, rotation, forward, waypoint index, heart rate, race time, power,
    /// loop time and a server-adjusted timestamp.
    /// </summary>
    public void SendUserData(){
        if (IsRaceStared == false || bikeScript == null)
        {
            return;
		}

        if (IsRaceFinished) {
            return;
        }

        if (playType == PlayType.Single) {
			return;
		}

        gameDataPackage.Header = 0xBD;
        gameDataPackage.SessionId = SessionId;
        gameDataPackage.MessageId = System.DateTime.Now.Millisecond;
        gameDataPackage.MessageType = (int) MessageType.CMD_GM_GAME_DATA;
        gameDataPackage.UserId = GameDataManager.getInstance().CurrentPlayer.userId;

        RouteManager route = currentBiker.GetComponent<RouteManager>();
       
        byte[] tmp = gameDataPackage.ByteData;
        int offset = NetPackage.writeInt32 (GameDataManager.getInstance().MatchID, tmp, 0);
        offset = NetPackage.writeFloat(GameDataManager.getInstance().Speed, tmp, offset);
        offset = NetPackage.writeFloat(GameDataManager.getInstance().Cadence, tmp, offset);
        offset = NetPackage.writeFloat(bikeScript.steer, tmp, offset);
        offset = NetPackage.writeFloat(racerDistance, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.position.x, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.position.y, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.position.z, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.rotation.x, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.rotation.y, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.rotation.z, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.rotation.w, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.forward.x, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.forward.y, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.forward.z, tmp, offset);

        offset = NetPackage.writeInt32(route.gamePlayer.currentWaypointIndex, tmp, offset);
        offset = NetPackage.writeInt32(GameDataManager.getInstance().Heart, tmp, offset);
        offset = NetPackage.writeFloat(RaceTime, tmp, offset);
        offset = NetPackage.writeInt32(GameDataManager.getInstance().Power, tmp, offset);
        // currentGamePlayer is set together with bikeScript in addPlayer, so the bikeScript check
        // above covers it.
        offset = NetPackage.writeFloat(currentGamePlayer.user.loopTime, tmp, offset);
        offset = NetPackage.writeInt64(GetUnixTimestamp() + fixedSeconds, tmp, offset);

        // The sent race time and distance are also kept on CurrentPlayer.
        GameDataManager.getInstance().CurrentPlayer.raceTime = RaceTime;
        GameDataManager.getInstance().CurrentPlayer.distance = racerDistance;

        gameDataPackage.populateNetPackage();

        gameDataPackage.netPackageBytes(dataPackage); 

        NetworkManager.getInstance().SendServerMessage(dataPackage);
    }

    /// <summary>
    /// Local Unix milliseconds shifted by the sync offset.
    /// </summary>
    public long CurrentUnixTimestamp()
    {
        return this.GetUnixTimestamp() + fixedSeconds;
    }

    /// <summary>
    /// Announces the racer's spawn pose after spawnPlayers. It writes 68 of the 88 body bytes (the
    /// data layout up to forward, then waypoint and way-manager index), so the last 20 bytes keep
    /// their earlier contents.
    /// </summary>
    private void SendUserPosition() {
		if (roleType == 2) {
			return;
		}

        gameDataPackage.Header = 0xBD;
        gameDataPackage.SessionId = SessionId;
        gameDataPackage.MessageId = System.DateTime.Now.Millisecond;
        gameDataPackage.MessageType = (int) MessageType.CMD_GM_GAME_POSITION;
        gameDataPackage.UserId = GameDataManager.getInstance().CurrentPlayer.userId;

        RouteManager route = currentBiker.GetComponent<RouteManager>();
       
        byte[] tmp = gameDataPackage.ByteData;
        int offset = NetPackage.writeInt32 (GameDataManager.getInstance().MatchID, tmp, 0);
        offset = NetPackage.writeFloat(GameDataManager.getInstance().Speed, tmp, offset);
        offset = NetPackage.writeFloat(GameDataManager.getInstance().Cadence, tmp, offset);
        offset = NetPackage.writeFloat(bikeScript.steer, tmp, offset);
        offset = NetPackage.writeFloat(racerDistance, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.position.x, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.position.y, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.position.z, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.rotation.x, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.rotation.y, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.rotation.z, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.rotation.w, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.forward.x, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.forward.y, tmp, offset);
        offset = NetPackage.writeFloat(currentBiker.forward.z, tmp, offset);
        offset = NetPackage.writeInt32(route.gamePlayer.currentWaypointIndex, tmp, offset);
        offset = NetPackage.writeInt32(route.wayManagerIndex, tmp, offset);

        gameDataPackage.populateNetPackage();

        gameDataPackage.netPackageBytes(dataPackage);

        NetworkManager.getInstance().SendServerMessage(dataPackage);
    }

    /// <summary>
    /// A running match shows the countdown; status 0 shows the waiting text, and with startModel 2
    /// only the match owner (info.userId) sees the start button. The title then shows live rank or
    /// weekly lap rank depending on match type.
    /// </summary>
    private void ShowMatchInfo() {
        MatchInfo info = GameDataManager.getInstance().MatchInfo;

        if (info.gameStatus == GameStatus.MATCH_RUNNING)
        {
            showCountDownTime = true;
            startTimer.gameObject.SetActive(true);
            MatchTimeRemind.gameObject.SetActive(false);
            gameStarted = true;
        }
        else if(info.gameStatus == 0)
        {
            showMatchTime = true;
            startTimer.gameObject.SetActive(false);
            MatchTimeRemind.gameObject.SetActive(true);
            if (info.startModel == 2) {
                if (info.userId == GameDataManager.getInstance().CurrentPlayer.userId) {
                    startGameBtn.gameObject.SetActive(true);
                }
            } else {
                startGameBtn.gameObject.SetActive(false);
            }
        }

        if (info.matchType != 2) {
            topRankTitleText.text = "实时排名";
        } else {
            topRankTitleText.text = "本周单圈排名";
        }
    }

    /// <summary>
    /// Weekly rank from loop-record replies, shown by ShowBikerLoopRecords.
    /// </summary>
    private int weekRank;

    /// <summary>
    /// Used for match type 2: every staged rider starts at spawn point 0, is listed, and gets a
    /// bike.
    /// </summary>
    public void AddNewLoopPlayers() {
        lock (addedPlayerList)
        {
            int count = addedPlayerList.Count;
            for (int i = 0; i < count; i++)
            {
                GamePlayer player = (GamePlayer)addedPlayerList[i];
                player.user.p = m_SPItems[0].position;
                player.user.rotation = m_SPItems[0].rotation;

                Debug.Log("add loop player:" + player.user.userId);
                GameDataManager.getInstance().PlayerList.Add(player.user);
                addPlayer(player.user, player.steer, player.speed, player.cadence);
            }
            Debug.Log("addedPlayerList size: " + addedPlayerList.Count);
            addedPlayerList.Clear();
            Debug.Log("**addedPlayerList size: " + addedPlayerList.Count);
        }
    }

    /// <summary>
    /// Spawns every staged rider at its reported pose; the Contains check keeps a rider from being
    /// listed twice.
    /// </summary>
    public void AddNewPlayers() {
        lock (addedPlayerList)
        {
            int count = addedPlayerList.Count;
            for (int i = 0; i < count; i++)
            {
                GamePlayer player = (GamePlayer)addedPlayerList[i];
                Debug.Log("add player:" + player.user.userId);
                if (!GameDataManager.getInstance().PlayerList.Contains(player.user)) {
                    GameDataManager.getInstance().PlayerList.Add(player.user);
                }
                addPlayer(player.user, player.steer, player.speed, player.cadence);

            }
            addedPlayerList.Clear();
            Debug.Log("#######addedPlayerList size: " + addedPlayerList.Count);
        }
    }

    /// <summary>
    /// Asks the server to start; the countdown begins only when the server's start message comes
    /// back.
    /// </summary>
    public void StartGameAction() {
        startGameBtn.gameObject.SetActive(false);
        NetPackage packet;
        packet = new NetPackage();
        packet.Header = 0xBD;
        packet.SessionId = SessionId;
        packet.MessageId = System.DateTime.Now.Millisecond;
        packet.MessageType = (int) MessageType.CMD_GM_GAME_START;
        packet.UserId = GameDataManager.getInstance().CurrentPlayer.userId;

        byte[] tmp = new byte[4];
        NetPackage.writeInt32(GameDataManager.getInstance().MatchID, tmp, 0);
        packet.ByteData = tmp;

        packet.populateNetPackage();
        NetworkManager.getInstance().SendServerMessage(packet.netPackageBytes());
    }

    /// <summary>
    /// Asks the server to restart; RestartGameProcess runs when its restart message arrives.
    /// </summary>
    public void RestartGame() {
        reStartGameBtn.gameObject.SetActive(false);
        NetPackage packet;
        packet = new NetPackage();
        packet.Header = 0xBD;
        packet.SessionId = SessionId;
        packet.MessageId = System.DateTime.Now.Millisecond;
        packet.MessageType = (int) MessageType.CMD_GM_GAME_RESTART;
        packet.UserId = GameDataManager.getInstance().CurrentPlayer.userId;

        byte[] tmp = new byte[4];
        NetPackage.writeInt32(GameDataManager.getInstance().MatchID, tmp, 0);
        packet.ByteData = tmp;

        packet.populateNetPackage();
        NetworkManager.getInstance().SendServerMessage(packet.netPackageBytes());
    }

    /// <summary>
    /// Builds a spline through the waypoint children in numeric name order and samples
    /// DistancePointDensity points plus the finish point into a new container. It then sums
    /// RaceLength over consecutive points and aims each point at the next.
    /// </summary>
    private void CreateDistanceMeasurementTransforms()
    {
        //check WP's exist
        if (Waypoints == null)
            return;

        //get WP's
        DistanceTransformContainer = new GameObject();
        DistanceTransformContainer.name = "_DistanceContainer";

        Transform[] trans = GetChildTransforms(Waypoints.transform);

        // Fewer than two waypoints cannot form a spline, so no points are made.
        if (trans.Length < 2)
        {

            return;
        }

        // The density is raised to at least one sample per waypoint.
        if (DistancePointDensity < trans.Length)
            DistancePointDensity = trans.Length;

        SplineInterpolator interpolator = GetComponent<SplineInterpolator>();

        //add all nodes to the SlineInterpolator
        SetupSplineInterpolator(interpolator, trans);

        //start interpolation
        interpolator.StartInterpolation(null, false, eWrapMode.ONCE);

        // Samples are spread over the spline's 5-unit duration: density 10 gives t = 0, 0.5, …
        // 4.5, and the finish point is then added as node "10".
        for (int i = 0; i <= DistancePointDensity - 1; i++)
        {
            var step = (i * 5) / DistancePointDensity;
            Vector3 point = interpolator.GetHermiteAtTime(step);

            GameObject tempWP = new GameObject();
            if (i < 10)
            {
                tempWP.name = "0" + i.ToString();
            }
            else
            {
                tempWP.name = i.ToString();
            }

            tempWP.transform.parent = DistanceTransformContainer.transform;
            tempWP.transform.localPosition = point;

        }

        // Without a finish point the warning is logged and RaceLength stays unset.
        if (FinishPoint != null)
        {
            GameObject tempWP = new GameObject();
            tempWP.name = DistancePointDensity.ToString();
            tempWP.transform.parent = DistanceTransformContainer.transform;
            tempWP.transform.localPosition = FinishPoint.transform.position;
            tempWP.transform.localRotation = FinishPoint.transform.rotation;

        }
        else
        {
            Debug.LogWarning("RGK WARNING\r\nFinishPoint is missing");
            return;
        }


        DistanceMeasurementObjects = GetChildTransforms(DistanceTransformContainer.transform);


        // GetUpperBound(0) is Length - 1, so i runs over each consecutive pair (i, i + 1).
        for (int i = 0; i < DistanceMeasurementObjects.GetUpperBound(0); i++)
        {
            if (i < DistanceMeasurementObjects.GetUpperBound(0))
            {
                if (i != DistanceMeasurementObjects.GetUpperBound(0))
                    RaceLength = RaceLength + Vector3.Distance(DistanceMeasurementObjects[i].transform.position, DistanceMeasurementObjects[i + 1].transform.position);
            }
        }


        FixDistancePointRotations(DistanceTransformContainer);

        Debug.Log("Race Length:" + RaceLength);
    }


    /// <summary>
    /// Orders the container's points by their numeric names and turns each one except the last to
    /// face the next.
    /// </summary>
    public static void FixDistancePointRotations(GameObject DistancePointContainer)
    {
        List<Component> components = new List<Component>(DistancePointContainer.gameObject.GetComponentsInChildren(typeof(Transform)));
        List<Transform> transforms = new List<Transform>();
        foreach (Component c in components)
        {
            transforms.Add((Transform)c);
        }

        transforms.Remove(DistancePointContainer.gameObject.transform);

        transforms.Sort(delegate(Transform a, Transform b)
        {
            return Convert.ToInt16(a.name).CompareTo(Convert.ToInt16(b.name));
        });

        Transform[] trans = transforms.ToArray();


        for (int i = 0; i < trans.Length - 1; i++)
        {
            if (trans[i + 1] != null)
                trans[i].transform.LookAt((trans[i + 1].transform));
            if (i == trans.Length - 1)
                trans[i].transform.LookAt((trans[1].transform));

        }
    }

    
    /// <summary>
    /// Loads the waypoints into the interpolator as an open path with node rotations, spread evenly
    /// over a duration of 5: 6 waypoints give step 1 and times 0 to 5.
    /// </summary>
    private void SetupSplineInterpolator(SplineInterpolator interp, Transform[] trans)
    {
        bool mClosePath = false;
        float duration = 5;
        eOrientationMode mOrientationMode = eOrientationMode.NODE;

        interp.Reset();


        // evenly spread the nodes across the entire path
        float step = mClosePath ? (duration/(trans.Length)) : (duration/(trans.Length-1));

        int cnt = 0;
        for(; cnt < trans.Length; ++cnt)
        {
            if (mOrientationMode == eOrientationMode.NODE)
            {

                interp.AddPoint(trans[cnt].position, trans[cnt].rotation, step*cnt, new Vector2(0, 1));
            }
            else if (mOrientationMode == eOrientationMode.TANGENT)
            {
                Quaternion rotation;
                if (cnt != trans.Length-1)
                    rotation = Quaternion.LookRotation(trans[cnt+1].position-trans[cnt].position, trans[cnt].up);
                else if (mClosePath)
                    rotation = Quaternion.LookRotation(trans[0].position-trans[cnt].position, trans[cnt].up);
                else
                    rotation = trans[cnt].rotation;
                interp.AddPoint(trans[cnt].position, rotation, step*cnt, new Vector2(0, 1));
            }
        }

        if (mClosePath)
            interp.SetAutoCloseMode(step*cnt);
    }

    public enum eOrientationMode
    {
        NODE,
        TANGENT
    };

    /// <summary>
    /// Returns every descendant transform except the root, sorted by name parsed as an integer;
    /// GetComponentsInChildren is recursive, so grandchildren count too, and a non-numeric name
    /// throws.
    /// </summary>
    private Transform[] GetChildTransforms(Transform RootTransform)
    {
        if (RootTransform == null)
        {
            return new Transform[0];
        }

        List<Component> components = new List<Component>(RootTransform.GetComponentsInChildren(typeof(Transform)));
        List<Transform> transforms = new List<Transform>();
        foreach (Component c in components)
        {
            transforms.Add((Transform)c);
        }

        transforms.Remove(RootTransform.transform);

        transforms.Sort(delegate(Transform a, Transform b)
        {
            return Convert.ToInt32(a.name).CompareTo(Convert.ToInt32(b.name));
        });

        return transforms.ToArray();
    }

    /// <summary>
    /// Requests the match notice from the web host and waits for the request to finish.
    /// </summary>
    private IEnumerator loadNotice() {
        WWW www = new WWW("http://" + webHost + "/bikegame/index.php?t=getMessage=" + GameDataManager.getInstance().MatchID);
        yield return www;
    }

	private void connectToClient(){
		Debug.Log("connectToClient");
        NetworkManager.getInstance().ClientConnect(clientIP, clientPort);
	}

    /// <summary>
    /// Any click on the info dialog closes the network and quits.
    /// </summary>
    public void OnInfoDialogClicked(object sender, InfoDialog.InfoDialogEventArgs args) {
        CloseNetworkAndQuit();
    }

    /// <summary>
    /// Server connection through the agent, using the port chosen from the device handshake.
    /// </summary>
    private void connectToServer() {
        agent.ConnectToServer(serverIP, serverPort);
		Debug.Log("server ip:" + serverIP);
		Debug.Log("connecting port:" + serverPort);
    }

    

	private void initNetwork(){
		Debug.Log("initNetwork");
		// init network socket
		connectToClient();
	}

	/// <summary>
	/// Lets updateMatchTime run, shows the match state, loads the ranking at once for match type 2,
	/// fetches the notice and finishes loading a second later.
	/// </summary>
	private void initGameData(){
		matchDataInited = true;
		ShowMatchInfo();

		if (GameDataManager.getInstance().MatchInfo.matchType == 2) {
			loadTopRank();
		}
		//load notice
        StartCoroutine(loadNotice());

		StartCoroutine(initCompleted());
	}

    /// <summary>
    /// Hides the loading pane after one second; single play starts at once, while network play
    /// draws the graph and waits for the server start.
    /// </summary>
    private IEnumerator initCompleted() {
        yield return new WaitForSeconds(1f);
        radiaBehaviour.Value = 100;
        LoadingPane.GetComponent<Animator>().SetBool("anim", true);
        radiaBehaviour.gameObject.SetActive(false);

        if (playType == PlayType.Single) {
            showMatchTime = false;
            startMatch();
        } else {
            InitMilesGraph();
        }
    }
    
    /// <summary>
    /// Shows the countdown, starts the ranking refresh and draws the miles graph for the followed
    /// bike.
    /// </summary>
    private void startMatch() {
		startTimer.gameObject.SetActive(true);
        MatchTimeRemind.gameObject.SetActive(false);
        gameStarted = true;
        showCountDownTime = true;
        showMatchTime = false;

		loadTopRank();

        InitMilesGraph();
    }

    private void showDialog() {
        networkDialog.SetActive(true);
    }

    private void showDisconnectDialog() {
            networkDialog.SetActive(true);
	}
    
    private void dismissDisconnectDialog() {
		networkDialog.SetActive(false);
    }

    private void showCloseDialog() {
        closeDialog.SetActive(true);
    }

    /// <summary>
    /// Shows the last text chosen by NetworkErrHandler.
    /// </summary>
    private void ShowInfoDialog() {
        infoDialogObj.showDialog("提示", NetworkErr);
    }

	private void reconnectServer() {
        connectToServer();
	}

	/// <summary>
	/// The current player object itself goes into spawnList; spawnPlayers clones it onto a spawn
	/// point and initGameData starts the HUD.
	/// </summary>
	private void addSinglePlayer() {
        RankUser current = GameDataManager.getInstance().CurrentPlayer;
        current.p = singlePlayerPosition;
        current.rotation = singlePlayerRotation;
		current.currentWaypointIndex = 0;
        spawnList.Add(current);
        spawnPlayers();
        initGameData();
    }

	/// <summary>
	/// Tells the server this user leaves. A type 2 racer reports the ride and quits after the
	/// upload, an observer quits at once, and a circular course quits after one second; in other
	/// cases the server's exit reply for this user triggers the quit.
	/// </summary>
	protected void ExitMatch(){
        NetPackage packet;
        packet = new NetPackage();
        packet.Header = 0xBD;
        packet.SessionId = SessionId;
        packet.MessageId = System.DateTime.Now.Millisecond;
        packet.MessageType = (int) MessageType.CMD_GM_GAME_EXIT;
        packet.UserId = GameDataManager.getInstance().CurrentPlayer.userId;

        byte[] tmp = new byte[4];
        NetPackage.writeInt32(GameDataManager.getInstance().MatchID, tmp, 0);
        packet.ByteData = tmp;

        packet.populateNetPackage();
        NetworkManager.getInstance().SendServerMessage(packet.netPackageBytes());

        if(GameDataManager.getInstance().MatchInfo.matchType == 2 && roleType == 1){
            StartCoroutine(ReportGameResult(true));
		}else if (roleType == 2) {

            CloseNetworkAndQuit();

        }else if(IsCircular == true){
            StartCoroutine(CloseNetworkAndQuit2());
		}
    }

	/// <summary>
	/// Closes the network and exits: iOS loads scene 0 and calls the native exit, Android calls the
	/// activity, and other platforms quit the application.
	/// </summary>
	protected void CloseNetworkAndQuit(){
		NetworkManager.getInstance().Close();
		if(Application.isMobilePlatform && Application.platform == RuntimePlatform.IPhonePlayer){
			SceneManager.LoadSceneAsync(0);
			_iosExit();
		}else if(Application.platform == RuntimePlatform.Android){
			androidExit();
		}else{
			Application.Quit();
		}
	}

    /// <summary>
    /// Same exit, one second later.
    /// </summary>
    protected IEnumerator CloseNetworkAndQuit2(){
        yield return new WaitForSeconds(1f);
        NetworkManager.getInstance().Close();
        if(Application.isMobilePlatform && Application.platform == RuntimePlatform.IPhonePlayer){
            SceneManager.LoadSceneAsync(0);
            _iosExit();
        }else if(Application.platform == RuntimePlatform.Android){
            androidExit();
        }else{
            Application.Quit();
        }
    }

    /// <summary>
    /// Single play reports the ride and then quits; network play leaves the match.
    /// </summary>
    public void CloseAppAction() {
        if (playType == PlayType.Single)
        {
            StartCoroutine(ReportGameResult(true));
        }else{
          ExitMatch();
        }
    }

    /// <summary>
    /// Reconnects through NetworkManager directly rather than through the agent.
    /// </summary>
    public void reconnect() {
        NetworkManager.getInstance().ServerConnect(this.serverIP, this.serverPort);
    }

    /// <summary>
    /// Clones each queued rider onto spawn point i % 15 at waypoint 0 and spawns it, then records
    /// how many were placed and, in network play, announces the local pose.
    /// </summary>
    private void spawnPlayers()
    {
        for (int i = 0; i < spawnList.Count; i++)
        {
            RankUser user = (RankUser)spawnList[i];
            RankUser newUser = user.Clone() as RankUser;
            GameDataManager.getInstance().PlayerList.Add(newUser);
            Transform bikerTransform = m_SPItems[i % 15];
            newUser.rotation = bikerTransform.rotation;
            newUser.forward = bikerTransform.forward;
            newUser.currentWaypointIndex = 0;
            newUser.p = bikerTransform.position;
            addPlayer(newUser, 0, 0, 0);
        }
        // appendSpawnPlayer continues from this index.
        spawnIndex = spawnList.Count;

        playerInited = true;

        if (playType == PlayType.Network) {
            SendUserPosition();
        }
    }

    /// <summary>
    /// Spawns newly queued riders up to MatchInfo.spawnPoints: with 8 points, 10 queued and
    /// spawnIndex 6, it places riders 6 and 7, sets spawnIndex to 8 and then returns early on later
    /// calls.
    /// </summary>
    private void appendSpawnPlayer() {
		int maxSize = (spawnList.Count > GameDataManager.getInstance().MatchInfo.spawnPoints) ? 
            GameDataManager.getInstance().MatchInfo.spawnPoints : spawnList.Count;

        if (spawnIndex >= maxSize) {
            return;
        }

        for (int i = spawnIndex; i < maxSize; i++)
        {
            RankUser user = (RankUser)spawnList[i];
            RankUser newUser = user.Clone() as RankUser;
            GameDataManager.getInstance().PlayerList.Add(newUser);
            Transform bikerTransform = m_SPItems[i];

            newUser.p = bikerTransform.position;
            newUser.rotation = bikerTransform.rotation;
            newUser.forward = bikerTransform.forward;
            newUser.currentWaypointIndex = 0;
            addPlayer(newUser, 0, 0, 0);
        }

        spawnIndex = maxSize;
    }

    private int spawnIndex;

    /// <summary>
    /// Requires an object named SpawnPoints with a SpawnPointManager; the list keeps that manager's
    /// item order.
    /// </summary>
    private void GetSpawnpoints()
    {
        // Track all our SP's
        SpawnPointManager spawnPointManager = GameObject.Find("SpawnPoints").GetComponent<SpawnPointManager>();

        // create a new list of transforms to hold the WP's
        m_SPItems = new List<Transform>();

        // loop through the SpawnPointItems array in the SpawnPointManager and modify the TransformsList accordingly.
        foreach (SpawnPointItem item in spawnPointManager.GetWaypointItems())
        {
            // fill the list with transforms;
            m_SPItems.Add(item.transform);
        }
    }

    /// <summary>
    /// Single play closes and exits per platform; network play leaves the match first.
    /// </summary>
    private void closeApp() {
        if (playType == PlayType.Single)
        {
            if (Application.platform == RuntimePlatform.IPhonePlayer) {
				NetworkManager.getInstance().Close();
                SceneManager.LoadSceneAsync(0);
                _iosExit();
            }else if(Application.platform == RuntimePlatform.Android){
				androidExit();
			}else {
				NetworkManager.getInstance().Close();

                Application.Quit();
            }
        }else{
            ExitMatch();
        }
    }

    public void cancleCloseApp() {
        closeDialog.SetActive(false);
    }

    /// <summary>
    /// Exits without telling the server; iOS waits for scene 0 to load before the native exit.
    /// </summary>
    public void closeAppWithoutNetwork() {
		if(Application.platform == RuntimePlatform.IPhonePlayer){
            NetworkManager.getInstance().Close();
            StartCoroutine(ExitiOSScene());
		}else if(Application.platform == RuntimePlatform.Android){
			androidExit();
		}else {
			NetworkManager.getInstance().Close();

            Application.Quit();
		}
    }

    /// <summary>
    /// Racer role, then server connection; the role is sent later in the entry request.
    /// </summary>
    public void EntryWithRacer() {
        roleType = 1;
        connectToServer();
        roleSelector.gameObject.SetActive(false);
    }

    /// <summary>
    /// Observer role: no data sends or result reports, and the camera follows a rider chosen with
    /// ChangeOb.
    /// </summary>
    public void EntryWithOb() {
        roleType = 2;
        connectToServer();
        roleSelector.gameObject.SetActive(false);
    }

	public void ShowRoleSelector() {
        roleSelector.gameObject.SetActive(true);
    }

	/// <summary>
	/// Network play asks for a role; single play queues addSinglePlayer.
	/// </summary>
	public void DeviceConnected()
    {
        if (playType == PlayType.Network) {
			ShowRoleSelector ();
        }
        else {
			doInit = true;
			handlerQueue.Enqueue(new MyHandler(addSinglePlayer));
        }
    }

	/// <summary>
	/// Deletes every marked rider under the lock and clears the marks.
	/// </summary>
	public void RemovePlayers()
    {
        lock (removePlayers)
        {
            int count = removePlayers.Count;
            for (int i = 0; i < count; i++)
            {
                DeletePlayer((string)removePlayers[i]);
            }
            removePlayers.Clear();
        }
    }

    /// <summary>
    /// Maps status codes to messages: -1 to -4 cover refusals about the match state or size, -20 is
    /// the device-link timeout, and every other code, including 0, gives the generic connection
    /// failure.
    /// </summary>
    public void NetworkErrHandler(int status)
    {
        if (status == -1)
        {
            NetworkErr = "比赛已经开始";
        }
        else if (status == -2)
        {
            NetworkErr = "比赛已经结束";
        }
        else if (status == -3)
        {
            NetworkErr = "比赛已经正式开始";
        }
        else if (status == -4)
        {
            NetworkErr = "比赛人数已满";
        }else if (status == -20) {
            NetworkErr = "初始化失败，请重新打开";
        }
        else
        {
            NetworkErr = "网络连接失败";
        }

    }

    /// <summary>
    /// Destroys every listed rider's bike and beacon, clears the lists, race state, panels and
    /// rankings, and sends a new entry request so the server's reply rebuilds the race.
    /// </summary>
    public void RestartGameProcess()
    {
        for (int i = 0; i < GameDataManager.getInstance().PlayerList.Count; i++) {
            GamePlayer player = (GamePlayer)playerTable[GameDataManager.getInstance().PlayerList[i].userId + ""];
            if(player != null){
				DestroyObject(player.transform.gameObject);
                if (player.beacon != null) {
                    DestroyObject(player.beacon.gameObject);
                }
            }
			playerTable.Remove (GameDataManager.getInstance().PlayerList[i].userId + "");
        }
        GameDataManager.getInstance().PlayerList.Clear();

        playerTable.Clear();
        RaceTime = 0;
        GameDataManager.getInstance().CurrentLoop = 0;
        IsRaceStared = false;
        IsRaceFinished = false;

        gameStarted = false;
        showCountDownTime = false;
        showMatchTime = false;
        gameInfoPanel.gameObject.SetActive(true);
        rankUserListPanel.gameObject.SetActive(true);
        HideGameDataInfo();

        gameOver.gameObject.SetActive(false);

        rankUserController.Clear();

        currentDistanceTextCmp.text = string.Format("{0:0.00}", 0.0f);
        playerCadenceTextCmp.text = string.Format("{0}", 0);
        powerText.text = "0";

        bikeScript = null;
        waitingCounter = 5;
        gameFinishedShow = false;
        topRank.Clear(); 
        TopRankControl topRankControl = finishedRankGrid.GetComponent<TopRankControl>();
        topRankControl.removeAllObj();
        rankList.Clear();

        topRankController2.removeAllObj();

        EntryGameCMD();
    }

	/// <summary>
	/// Observers only: moves the camera to the chosen rider, highlights the row, recomputes the
	/// route length and redraws the graph; it returns false for racers or unknown ids.
	/// </summary>
	public Boolean ChangeOb(RankUserItem item, RankUser user) {

        if (roleType == 2) {
            GamePlayer gamePlayer = (GamePlayer)playerTable[user.userId + ""];
            if (gamePlayer != null) {
                mainCameraScript.target = gamePlayer.transform;
                mainCameraScript.setPlayerCamera();

                if (lastSelectedObPlayer != null) {
                    lastSelectedObPlayer.backgroundImage.sprite = null;
                }
                item.backgroundImage.sprite = Resources.Load<Sprite>("image_player");
                lastSelectedObPlayer = item;

                selectedObPlayer = gamePlayer;
                rankUserController.CurrentPlayer(selectedObPlayer.user.userId);
                rankUserController.updateDistance();

                selectedObTransform = gamePlayer.transform;
                RouteManager route = gamePlayer.transform.GetComponent<RouteManager>();

                raceTotalDistance = route.calRaceDistance();
                InitMilesGraph();
                return true;
            }
        }
        return false;
	}

    /// <summary>
    /// Creates the result dialog the first time and reuses it after that. The cancel variant is the
    /// mid-ride data view and starts rank polling or a records request; the non-cancel variant is
    /// the race-over view, where only the match owner sees restart.
    /// </summary>
    private void ShowGameDataInfo(Boolean showCancel = true) {
        if (gameResultData == null)
        {
            GameObject canvas = GameObject.Find("Canvas");
            GameObject result = Instantiate(gameOverPrefab, canvas.transform);
            RectTransform rect = (RectTransform)result.transform;
            rect.anchoredPosition = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition3D  = new Vector3(0.5f, 0.5f, 0f);
            rect.sizeDelta = new Vector2(800, 600);
            rect.transform.localScale = new Vector3(1, 1, 1);
            GameResultDialog resultDialog = result.GetComponent<GameResultDialog>();
            resultDialog.fillGameResult(roleType == 1 ? currentGamePlayer : selectedObPlayer);
            gameResultData = rect;
            resultDialog.exitBtn.onClick.AddListener(() => {
                CloseAppAction();
            });
            resultDialog.restartBtn.onClick.AddListener(() => {
                RestartGame();
                gameResultData.gameObject.SetActive(false);
                SpeedZeroTime = 0.0f;
                SpeedZeroStatus = false;
            });
            resultDialog.cancelBtn.onClick.AddListener(() => {
                gameResultData.gameObject.SetActive(false);
                SpeedZeroTime = 0.0f;
                SpeedZeroStatus = false;
            });
            if (GameDataManager.getInstance().CurrentPlayer.userId == GameDataManager.getInstance().MatchInfo.userId) {
                resultDialog.restartBtn.gameObject.SetActive(true);
                // Computed but not used further.
                RectTransform cancelRect = (RectTransform) resultDialog.cancelBtn.transform;
            }
            else {
                resultDialog.restartBtn.gameObject.SetActive(false);
            }
        }
        else
        {
            gameResultData.gameObject.SetActive(true);
            GameResultDialog resultDialog = gameResultData.GetComponent<GameResultDialog>();
            resultDialog.fillGameResult(roleType == 1 ? currentGamePlayer : selectedObPlayer);
        }

        if (showCancel) {
            GameResultDialog resultDialog = gameResultData.GetComponent<GameResultDialog>();
            resultDialog.cancelBtn.gameObject.SetActive(true);
            resultDialog.restartBtn.gameObject.SetActive(false);
            resultDialog.titleText.text = "比赛数据";

            if (GameDataManager.getInstance().MatchInfo.matchType != 2) {	
                resultDialog.listTitleText.text = "排名列表";
            }else{
                resultDialog.listTitleText.text = "历史成绩";
            }
        }
        else
        {
            GameResultDialog resultDialog = gameResultData.GetComponent<GameResultDialog>();
            resultDialog.cancelBtn.gameObject.SetActive(false);
            resultDialog.restartBtn.gameObject.SetActive(false);
            resultDialog.titleText.text = "比赛结束";
        
            if (GameDataManager.getInstance().CurrentPlayer.userId == GameDataManager.getInstance().MatchInfo.userId) {
                resultDialog.restartBtn.gameObject.SetActive(true);
            } else {
                resultDialog.restartBtn.gameObject.SetActive(false);
            }
            
            if (GameDataManager.getInstance().MatchInfo.matchType != 2) {	
                resultDialog.listTitleText.text = "排名列表";
            }else{
                resultDialog.listTitleText.text = "历史成绩";
            }
        }

        if (showCancel) {
            if(GameDataManager.getInstance().MatchInfo.matchType != 2){
                RepeatRefreshBikerParkRank(true);
		    }else{
                 PlayerBikerParkRecords();
            }
        }
    }

    private void HideGameDataInfo() {
        if (gameResultData != null) {
            gameResultData.gameObject.SetActive(false);
            RepeatRefreshMatchRank(false);
            RepeatRefreshBikerParkRank(false);
        }
    }

    /// <summary>
    /// SpeedZeroTime counts one-second ticks of zero device speed; SpeedZeroStatus marks that the
    /// dialog is open for that reason.
    /// </summary>
    private float SpeedZeroTime { get; set; }
    private bool SpeedZeroStatus { get; set; }

    /// <summary>
    /// After more than 3 zero-speed ticks (the 4th second) the data dialog opens once; pedalling
    /// again closes it and resets the count.
    /// </summary>
    private void CheckPlayerSpeedZero() {
        if (bikeScript == null)
        {
            return;
        }

        if (bikeScript.deviceSpeed <= 0) { 
            SpeedZeroTime++;
            if (SpeedZeroTime > 3 && SpeedZeroStatus == false) {
                ShowGameDataInfo();
                SpeedZeroStatus = true;
            }
        }
        else {
            if (SpeedZeroStatus == true) {
                SpeedZeroStatus = false;
                SpeedZeroTime = 0;
                HideGameDataInfo ();
            }
        }
    }

    /// <summary>
    /// Removes visible remote riders farther than 200 units from the followed bike, then calls
    /// addPlayer for listed riders not in visiblePlayers; addPlayer skips those already spawned.
    /// </summary>
    private void RefreshPlayersAroundMe() {
        Transform currentBike = roleType == 1 ? currentBiker : selectedObTransform;
        if (currentBike == null) {
            return;
        }
        int currentuserid = roleType == 1 ? currentGamePlayer.user.userId : selectedObPlayer.user.userId;
        visiblePlayers.RemoveAll(player => {
            if (currentuserid == player.user.userId) {
                return false;
            }
            float distance = Vector3.Distance(player.position, currentBike.position);
            if ((distance > 200 || distance < -100)) {
                removePlayers.Add(player.user.userId + "");
                return true;
            }                
            return false;
        });
        RemovePlayers();

        ArrayList ps = new ArrayList();
        bool alreadyVisible = false;
        for (int i = 0; i < GameDataManager.getInstance().PlayerList.Count; i++) {
            RankUser user = GameDataManager.getInstance().PlayerList[i];

            float distance = Vector3.Distance(user.p, currentBike.position);

            alreadyVisible = false;
            for (int j = 0; j < visiblePlayers.Count; j++) {
                GamePlayer gp = visiblePlayers[j];
                if (gp.user.userId == user.userId) {
                    alreadyVisible = true;
                    break;
                }
            } 

            if (alreadyVisible == false) {

                if (distance < 150f || distance > -90f) {
                    addPlayer(user, 0, 0, 0);
                } 
            } 
        }
    }

    /// <summary>
    /// Refreshes the rank list distances while racing, first after 2 seconds and then every second.
    /// </summary>
    private void Update2Seconds() {
        if (IsRaceStared == true && IsRaceFinished == false) {
            if (twoSeconds < 0) {
                rankUserController.updateDistance();
                twoSeconds = 1;
            }
            twoSeconds -= Time.deltaTime;
        }
    }

    /// <summary>
    /// InvokeRepeating calls the method by name, so renaming MatchPlayerFinalRank breaks this
    /// silently.
    /// </summary>
    private void RepeatRefreshMatchRank(Boolean start) {
        if (start) {
            InvokeRepeating("MatchPlayerFinalRank", 0, 2);
        } else {
            CancelInvoke("MatchPlayerFinalRank");
        }
    }

    private void RepeatRefreshTopRank(Boolean start) {
        if (start) {
            InvokeRepeating("loadRankList", 0, 2);
        } else {
            CancelInvoke("loadRankList");
        }
    }

    private void RepeatRefreshBikerParkRank(Boolean start) {
        if (start) {
            InvokeRepeating("MatchPlayerRank", 0, 2);
        } else {
            CancelInvoke("MatchPlayerRank");
        }
    }

    /// <summary>
    /// Keep-alive every five seconds, started after the third time sync.
    /// </summary>
    private void RepeatTLS(Boolean start) {
        if (start) {
            InvokeRepeating("SendTLS", 0, 5);
        } else {
            CancelInvoke("SendTLS");
        }
    }

    /// <summary>
    /// Reused keep-alive packet; with no body it fits in 19 bytes.
    /// </summary>
    private NetPackage tlsPackage = new NetPackage();
    private byte[] tlsBytes = new byte[19];
    /// <summary>
    /// Sends message type 1000 with only the header fields; single play skips it.
    /// </summary>
    private void SendTLS() {
        if (playType == PlayType.Single)
        {
			return;
		}

        tlsPackage.Header = 0xBD;
        tlsPackage.SessionId = SessionId;
        tlsPackage.MessageId = System.DateTime.Now.Millisecond;
        tlsPackage.MessageType = 1000;
        tlsPackage.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
        tlsPackage.populateNetPackage();

        tlsPackage.netPackageBytes(tlsBytes);
        NetworkManager.getInstance().SendServerMessage(tlsBytes);
    }

    private void StartTLS() {
        RepeatTLS(true);
    }

    /// <summary>
    /// Asks the server for the rank list of this match; the reply fills rankList.
    /// </summary>
    public void loadRankList() {
        NetPackage packet;
        packet = new NetPackage();
        packet.Header = 0xBD;
        packet.SessionId = SessionId;
        packet.MessageId = System.DateTime.Now.Millisecond;
        packet.MessageType = (int) MessageType.CMD_3D_GAME_RANK_LIST;
        packet.UserId = GameDataManager.getInstance().CurrentPlayer.userId;

        byte[] tmp = new byte[4];
        NetPackage.writeInt32(GameDataManager.getInstance().MatchID, tmp, 0);
        packet.ByteData = tmp;
        
        packet.populateNetPackage();
        NetworkManager.getInstance().SendServerMessage(packet.netPackageBytes());
    }

    /// <summary>
    /// The flag makes each received list rebuild the panel once.
    /// </summary>
    public void showRankList()
    {
        if (IsRankList) {
            IsRankList = false;
            topRankController2.removeAllObj();
            topRankController2.addItems(rankList); 
        }
    }

    /// <summary>
    /// Outside type 2 the rank is polled every two seconds with showType 2; type 2 asks once with
    /// showType 1.
    /// </summary>
    private void loadTopRank() {
        if(GameDataManager.getInstance().MatchInfo.matchType != 2){
            topRankController2.showType = 2;
            RepeatRefreshTopRank(true);
        }else{
            topRankController2.showType = 1;
            loadRankList();
        }
    }

    /// <summary>
    /// Type 2 only: asks for this user's park records; the reply fills the result dialog.
    /// </summary>
    private void PlayerBikerParkRecords() {
        if(GameDataManager.getInstance().MatchInfo.matchType == 2){
            NetPackage packet;
            packet = new NetPackage();
            packet.Header = 0xBD;
            packet.SessionId = SessionId;
            packet.MessageId = System.DateTime.Now.Millisecond;
            packet.MessageType = (int) MessageType.CMD_3D_GAME_RECORDS;
            packet.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
            byte[] tmp = new byte[4];
            int offset = NetPackage.writeInt32(GameDataManager.getInstance().MatchID, tmp, 0);
            packet.ByteData = tmp;
            
            packet.populateNetPackage();
            NetworkManager.getInstance().SendServerMessage(packet.netPackageBytes());
        }
    }

    private void ShowBikerLoopRecords() {
        if (gameResultData != null) {
            GameResultDialog resultDialog = gameResultData.GetComponent<GameResultDialog>();
            resultDialog.fillRank(matchFinalRank, true);
            resultDialog.ShowWeekRank(weekRank);
        }
    }

    /// <summary>
    /// Sends match id and race time to ask for the live rank; MatchPlayerFinalRank sends the same
    /// packet.
    /// </summary>
    private void MatchPlayerRank() {
        NetPackage packet;
        packet = new NetPackage();
        packet.Header = 0xBD;
        packet.SessionId = SessionId;
        packet.MessageId = System.DateTime.Now.Millisecond;
        packet.MessageType = (int) MessageType.CMD_3D_GAME_RANK;
        packet.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
        byte[] tmp = new byte[8];
        int offset = NetPackage.writeInt32(GameDataManager.getInstance().MatchID, tmp, 0);
        offset = NetPackage.writeFloat(RaceTime, tmp, offset);
        packet.ByteData = tmp;
        
        packet.populateNetPackage();
        NetworkManager.getInstance().SendServerMessage(packet.netPackageBytes());
    }

    public void MatchPlayerFinalRank() {
        NetPackage packet;
        packet = new NetPackage();
        packet.Header = 0xBD;
        packet.SessionId = SessionId;
        packet.MessageId = System.DateTime.Now.Millisecond;
        packet.MessageType = (int) MessageType.CMD_3D_GAME_RANK;
        packet.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
        byte[] tmp = new byte[8];
        int offset = NetPackage.writeInt32(GameDataManager.getInstance().MatchID, tmp, 0);
        offset = NetPackage.writeFloat(RaceTime, tmp, offset);
        packet.ByteData = tmp;
        
        packet.populateNetPackage();
        NetworkManager.getInstance().SendServerMessage(packet.netPackageBytes());
    }

    private Text topRankTitleText; 

    /// <summary>
    /// Type 2 fills the rank with the flag set to true, other types with false; nothing happens
    /// before the dialog exists.
    /// </summary>
    private void showTopRank() {
        if (gameResultData != null) {
            GameResultDialog resultDialog = gameResultData.GetComponent<GameResultDialog>();
            if(GameDataManager.getInstance().MatchInfo.matchType != 2){
				resultDialog.fillRank(matchFinalRank, false);
			}else{
                resultDialog.fillRank(matchFinalRank, true);
            }
        }
    }

    /// <summary>
    /// Once per second during the race it runs the speed-zero check and sends slope as a rounded
    /// percent (0.035 gives 4), race time and height to the dashboard.
    /// </summary>
    private void updateNow(){
        ctime -= Time.deltaTime;

        if (ctime <= 0) {
            ctime = 1;
            if (IsRaceStared) {
                if (!IsRaceFinished) CheckPlayerSpeedZero();
                Transform currentBike = roleType == 1 ? currentBiker : selectedObTransform;
                if (currentBike == null) {
                    return;
                }
                dashboard.RefreshData(Mathf.RoundToInt(currentBike.GetComponent<BikeControl>().slope * 100), RaceTime, currentBike.position.y);
            }
        }
    }

    /// <summary>
    /// With startModel 1 it counts down to matchTime shifted by the sync offset, e.g. 1 h 2 min 5 s
    /// left shows 01:02:05; a negative seconds part or another start model shows the waiting text.
    /// </summary>
    void updateMatchTime() {
        if (matchDataInited) {
            if ( GameDataManager.getInstance().MatchInfo.startModel == 1) {
                DateTime now = System.DateTime.Now.AddMilliseconds(fixedSeconds);
                TimeSpan span = matchTime - now;

                int hours = span.Seconds;
                int min = span.Minutes;
                int seconds = span.Seconds;
                if (seconds < 0) {
                    matchTimeText.text = "等待开始比赛中...";
                } else {
                    matchTimeText.text = string.Format("距离比赛开始 {0:00}:{1:00}:{2:00}", span.Hours, min, seconds);
                }
            }
            else {
                matchTimeText.text = "等待开始比赛中...";
            }
        }
    }
   
    /// <summary>
    /// Runs one countdown tick a second after the local rider spawns.
    /// </summary>
    private IEnumerator GameStartAction() {
        yield return new WaitForSeconds(1);
        StartCountDown ();
    }
    
    /// <summary>
    /// Ticks once per second, showing 5 down to 1. When the counter reaches 0 the race is marked
    /// started; a racer whose device speed is above zero sees the false-start text and is held at 0
    /// until the speed drops, then sees the start text.
    /// </summary>
    void StartCountDown() {
        counterTime -= Time.deltaTime;

        if (counterTime <= 0) {
            counterTime = 1;
            Text gameStartTimeCmp = startTimer.GetComponent<Text>();
            gameStartTimeCmp.text = "" + waitingCounter;
            if (roleType == 1) {
                if (bikeScript.deviceSpeed > 0) {
                    gameStartTimeCmp.text = "抢跑";
                }
            }
            
            waitingCounter--;

            if (waitingCounter <= 0)
            {
                waitingCounter = 0;
                IsRaceStared = true;
            }
            
            if (roleType == 1) {
                if (waitingCounter == 0 && bikeScript.deviceSpeed <= 0) {
                    waitingCounter = -1;
                    gameStartTimeCmp.text = "开始";
                    StartCoroutine(counterFinished());
                }
            }
            else if(waitingCounter == 0){
                waitingCounter = -1;
                gameStartTimeCmp.text = "开始";
                StartCoroutine(counterFinished());
            }
        }
    }

    /// <summary>
    /// One second after the start text, releases the local and AI bikes and hides the countdown
    /// text.
    /// </summary>
    private IEnumerator counterFinished() {
        yield return new WaitForSeconds(1);

        if (bikeScript != null) {
            bikeScript.Stopped = false;
        }

        if (aiPlayers != null) {
            foreach (BikeControl player in aiPlayers) {
                player.Stopped = false;
            }
        }
        
        Text gameStartTimeCmp = startTimer.GetComponent<Text>();
        gameStartTimeCmp.gameObject.SetActive(false);
    }

    /// <summary>
    /// Writes heart rate, slope percent and rounded power into their texts; missing texts or bike
    /// are skipped, except powerText.
    /// </summary>
    private void UpdateHeart() {
        if (heartText != null)
        {
            heartText.text = "" + GameDataManager.getInstance().Heart;
        }

        if (slopeText != null && bikeScript != null)
        {
            slopeText.text = "0";
        }

        if (bikeScript != null) {
            distancePrecent.GetComponent<Text>().text = String.Format("{0:0}%", Mathf.RoundToInt(bikeScript.slope * 100));
        }

        powerText.text = String.Format("{0}", Mathf.Round(GameDataManager.getInstance().Power));
    }

    /// <summary>
    /// Calls gameExit on the current Android activity.
    /// </summary>
    private void androidExit() {
        AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject activity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
        activity.Call("gameExit");
    }

    /// <summary>
    /// Draws the followed bike's altitude profile as a white line, each point at (index, altitude +
    /// baseHeight), e.g. altitude 12.5 with baseHeight 100 gives 112.5. It adds a blue filled
    /// series for the rider and places the beacon.
    /// </summary>
    private void InitMilesGraph() {
        Transform currentBike = roleType == 1 ? currentBiker : selectedObTransform;
        if (currentBike == null) {
            return;
        }
        Transform milesGraphTransform = GameObject.Find("MilesGraph").GetComponent<Transform>();
        myBeacon = milesGraphTransform.Find("CurrentPlayerBeacon").GetComponent<RectTransform>();
        myBeacon.anchoredPosition = new Vector2(0.5f, 0.5f);
        milesGraph = milesGraphTransform.GetComponent<WMG_Axis_Graph>();
        milesGraph.deleteSeries();

        totalSeries = milesGraph.addSeries();
        totalSeries.hidePoints = true;
        totalSeries.lineColor = new Color(1f, 1f, 1f, 1f);
        totalSeries.areaShadingType = WMG_Series.areaShadingTypes.None;
        totalSeries.areaShadingColor = new Color(1f, 1f, 1f, 1f);

        GameObject background = milesGraphTransform.Find("Background").gameObject;
        background.SetActive(false);

        List<Vector2> altitudePoints = new List<Vector2>();
        List<Vector2> distancesAndAltitudes = currentBike.GetComponent<RouteManager>().distancesAndAltitudes;
        for (int i = 0; i < distancesAndAltitudes.Count; i++) {
            Vector2 item = distancesAndAltitudes[i];
            altitudePoints.Add(new Vector2(i, item.y + baseHeight));
        }
        totalSeries.pointValues.SetList(altitudePoints);

        currentPlayerSeries = milesGraph.addSeries();
        currentPlayerSeries.hidePoints = true;
        currentPlayerSeries.lineColor = new Color(0f, 0.48235294f, 0.9098039f, 1f);
        currentPlayerSeries.areaShadingType = WMG_Series.areaShadingTypes.Solid;
        currentPlayerSeries.areaShadingColor = new Color(0f, 0.48235294f, 0.9098039f, 1f);

        RefreshCurrentPlayerMiles();
    }

    /// <summary>
    /// Puts the beacon 10 units above the profile point at the bike's waypoint index; waypoint 0
    /// clears the rider's own series, and the index must be within the profile's point count.
    /// </summary>
    private void RefreshCurrentPlayerMiles() {
        if (totalSeries == null) {
            return;
        }

        Transform currentBike = roleType == 1 ? currentBiker : selectedObTransform;
        if (currentBike == null) {
            return;
        }

        RouteManager route = currentBike.GetComponent<RouteManager>();
        if (route.m_CurrentWaypointIndex == 0) {
            currentPlayerSeries.pointValues.list.Clear();
        }

        GameObject point = totalSeries.getPoints()[route.m_CurrentWaypointIndex];
        myBeacon.position = new Vector3(point.transform.position.x, point.transform.position.y + 10f, point.transform.position.z);
    }

    /// <summary>
    /// Posts the ride summary to the web host, then quits when exit is true. Distance is sent in
    /// km, and average speed is metres per second times 3.6, so 5,000 m in 600 s gives 30.
    /// </summary>
    private IEnumerator ReportGameResult(bool exit) {
        WWWForm form = new WWWForm();
        form.AddField("user_id", GameDataManager.getInstance().CurrentPlayer.userId);
        form.AddField("total_miles", (currentGamePlayer.distance / 1000f) + "");

        AvgData avgData = new AvgData();
        avgData.avg_speed = currentGamePlayer.distance / currentGamePlayer.raceTime * 3.6f;
        avgData.max_speed = currentGamePlayer.maxSpeed;
        // Averages divide the summed count by the number of records and are 0 when nothing was
        // summed.
        avgData.avg_power = currentGamePlayer.powerCount == 0 ? 0 : currentGamePlayer.powerCount / currentGamePlayer.powerRecords.Count;
        avgData.max_power = currentGamePlayer.maxPower;
        avgData.avg_cad = currentGamePlayer.cadCount == 0 ? 0 : currentGamePlayer.cadCount / currentGamePlayer.cadRecords.Count;
        avgData.max_cad = currentGamePlayer.maxCad;
        avgData.avg_hr = currentGamePlayer.heartCount == 0 ? 0 : currentGamePlayer.heartCount / currentGamePlayer.heartRatingRecords.Count;
        avgData.max_hr = currentGamePlayer.maxHeart;
        form.AddField("record", JsonUtility.ToJson(avgData));

        // Without a match the scene build index stands in as target id.
        int targetId = GameDataManager.getInstance().MatchID == 0 ? SceneManager.GetActiveScene().buildIndex : GameDataManager.getInstance().MatchID;
        form.AddField("target_id", targetId);

        // Type 3 without a match, 5 for match types 1 and 3, and 4 otherwise.
        int type = 0;
        if (GameDataManager.getInstance().MatchID == 0) {
            form.AddField("type", 3);
            type = 3;
        } else if (GameDataManager.getInstance().MatchInfo.matchType == 1 || GameDataManager.getInstance().MatchInfo.matchType == 3) {
            form.AddField("type", 5);
            type = 5;
        } else {
            form.AddField("type", 4);
            type = 4;
        }

        long timestamp = GetUnixTimestamp();
        form.AddField("timestamp", timestamp + "");

        // The signature is an MD5 of user id, km, target id, type and timestamp joined with a
        // fixed suffix, written as lowercase hex.
        string signSource = GameDataManager.getInstance().CurrentPlayer.userId + "" + (currentGamePlayer.distance / 1000f) + "" + targetId + "" + type + "" + timestamp + "SIGN_SALT_PLACEHOLDER";
        MD5 md5 = new MD5CryptoServiceProvider();
        byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(signSource));
        string hashString = string.Empty;
        for (int i = 0; i < hashBytes.Length; i++) {
            hashString += hashBytes[i].ToString("x2");
        }
        string uniqueId = hashString.ToLower();
        form.AddField("uniqueid", uniqueId);

        WWW request = new WWW("http://" + webHost + "/bikegame/index.php?t=addQXRecord", form);
        yield return request;

        // Upload errors are only logged; the exit below runs either way.
        if (!string.IsNullOrEmpty(request.error)) {
            print("Error downloading: " + request.error);
        } else {
            Debug.Log(request.text);
        }

        if (exit) {
            if (playType == PlayType.Single) {
                if (Application.isMobilePlatform && Application.platform == RuntimePlatform.IPhonePlayer) {
                    SceneManager.LoadSceneAsync(0);
                    _iosExit();
                } else if (Application.platform == RuntimePlatform.Android) {
                    androidExit();
                } else {
                    Application.Quit();
                }
            } else if (roleType == 2) {
                CloseNetworkAndQuit();
            } else {
                StartCoroutine(CloseNetworkAndQuit2());
            }
        }
    }

    /// <summary>
    /// Waits until scene 0 has loaded before calling the native iOS exit.
    /// </summary>
    private IEnumerator ExitiOSScene() {
        AsyncOperation op = SceneManager.LoadSceneAsync(0);
        yield return op;
        _iosExit();
    }

    /// <summary>
    /// Fields become the JSON keys of the record form field in ReportGameResult.
    /// </summary>
    private struct AvgData {
        public float avg_speed;
        public float max_speed;
        public float avg_power;
        public float max_power;
        public float avg_hr;
        public float max_hr;
        public float avg_cad;
        public float max_cad;
    }
}
