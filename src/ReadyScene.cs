/*
 * Runs the pre-race lobby scene: on start it shows a radial loading bar, connects first to a local
 * client and then to the game server, and fills a waiting-player list from the messages the server
 * sends. Network events reach OnNetworkManagerEvent, which sends each one to handleClient or
 * handleServer by its source. Those handlers mostly set flags or update waitingPlayers; Update and
 * FixedUpdate then do the UI and scene work from those flags on a later frame. Match and player
 * state is kept in GameDataManager, where startRace and the race scene (build index 1) can read
 * it.
 */
using UnityEngine;
using System.Collections;
using ProgressBar;
using EvdeDor.Entites;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class ReadyScene : MonoBehaviour {

	private RectTransform canvas;

	public Transform loading;

	public Transform loadingBar;

	private ProgressRadialBehaviour radiaBehaviour;

	/// <summary>
	/// Filled by CMD_GM_GAME_ENTRY and CMD_3D_GAME_ENTRY replies and pruned by exit or offline
	/// replies; showPlayerList redraws the panel from it.
	/// </summary>
	private List<RankUser> waitingPlayers = new List<RankUser>();

	/// <summary>
	/// Becomes true only after a CMD_3D_GAME_ENTRY reply with status 1, and false on any other
	/// status; startGame does nothing while it is false.
	/// </summary>
	private bool entryGameBtnEnable = false;

	[SerializeField]
	private string clientIP = "127.0.0.1";

	public string serverIP = "192.168.1.2";

	public string webHost = "192.168.1.2";

	private int clientPort = 8721;

	/// <summary>
	/// Set by the server handler whenever waitingPlayers changes; FixedUpdate clears it and
	/// rebuilds the panel once per change.
	/// </summary>
	private bool RefreshPlayerList = false;

	private PlayerListController playerListController;

	public RectTransform playerListPanel;

	public RectTransform matchTitleObj;

	public RectTransform matchBeginObj;

	public RectTransform mapObj;

	/// <summary>
	/// inited, updateTitle and gameStarted follow one pattern: a network handler sets the flag, and
	/// Update clears it before acting, so each event is handled once.
	/// </summary>
	private bool inited = false;

	private bool updateTitle = false;

	private bool updateTime = false;

	private bool gameStarted = false;

	public bool PC;

	// Use this for initialization
	void Start () {
		
		initGame ();
    }

    // Update is called once per frame
    void Update () {
        if (inited)
        {
            inited = false;
            // Reached once the server connection reports CONNECTED. The coroutine finishes the
            // loading bar and then fetches the notice.
            StartCoroutine(initCompleted());
        }

        if(updateTime)
        {
            updateTime = false;
        }
        if (updateTitle)
        {
            updateTitle = false;
            // MatchInfo is set just before updateTitle in the CMD_3D_GAME_ENTRY branch, so the
            // name and map thumbnail URL are already present here.
            Text textCmp = matchTitleObj.GetComponent<Text>();
            textCmp.text = GameDataManager.getInstance().MatchInfo.name;

            StartCoroutine(loadImage(GameDataManager.getInstance().MatchInfo.mapThumb));
        }
        if (gameStarted)
        {
            gameStarted = false;
            // Set by a CMD_GM_GAME_START message from the server. Every player in the lobby then
            // moves to the race scene, whether or not they pressed start.
            SceneManager.LoadScene(1);
        }
    }

    void FixedUpdate()
    {
        // Polls the refresh flag every physics step, so list changes appear within one fixed step.
        showPlayerList();
    }

    void OnDestroy()
    {
        // Detaches the handler from the shared NetworkManager instance so that events which arrive
        // after the scene is unloaded no longer reach this component.
        NetworkManager.getInstance().ReceiviedEvent -= OnNetworkManagerEvent;
    }

    /// <summary>
    /// Progress goes 5 here, 40 in initData, 65 on client connect, 50 on the client's type-1
    /// packet, and finally 100 in initCompleted.
    /// </summary>
    void initGame()
    {
        loading.gameObject.SetActive(true);

        radiaBehaviour = loadingBar.GetComponent<ProgressRadialBehaviour>();

        radiaBehaviour.Value = 5;

        playerListController = playerListPanel.GetComponent<PlayerListController>();
		
		initData();
    }

	public void entryGame() {
        
		SceneManager.LoadScene(1);
	}

	public void startGame() {
        if (!entryGameBtnEnable) return;
        // If the match is already running, this player sends CMD_GM_GAME_START first. The scene
        // loads either way.
        if (GameDataManager.getInstance().MatchInfo.gameStatus == GameStatus.MATCH_RUNNING)
        {
            startRace();
        }
        SceneManager.LoadScene(1);
	
	}

	/// <summary>
	/// The 3-second wait leaves time for the loading bar. The bar's object is then destroyed and
	/// radiaBehaviour is set to null, so later code must not write Value to it.
	/// </summary>
	IEnumerator initCompleted() {
        yield return new WaitForSeconds(3);
		
        radiaBehaviour.Value = 100;
		
		Animator anim = loading.GetComponent<Animator>();
		
		anim.SetBool("anim", true);
		
		Destroy(radiaBehaviour.gameObject);
		
		radiaBehaviour = null;

        StartCoroutine(loadBullet());
    }

    public void showPlayerList()
    {
        if (RefreshPlayerList)
        {
            RefreshPlayerList = false;
            // The panel is cleared and rebuilt in full from waitingPlayers on each refresh, not
            // updated one item at a time.
            playerListController.removeAllObj();
            playerListController.addItems(waitingPlayers);
        }
    }

	public void closeMe() {
		// Closes the network connection before quitting.
		NetworkManager.getInstance().Close();	
		Application.Quit();
	}

	void initData()
    {
        // Subscribing before the connect call means the connection's state and data events reach
        // the handler.
        NetworkManager.getInstance().ReceiviedEvent += OnNetworkManagerEvent;

        radiaBehaviour.Value = 40;

        connectToClient();
		
    }

    void connectToClient() {
       NetworkManager.getInstance().ClientConnect(clientIP, clientPort);
    }

    void connectToServer()
    {
        NetworkManager.getInstance().ServerConnect(serverIP, 8080);
    }

    public void OnNetworkManagerEvent(object sender, NetworkManager.NetworkManagerEventArgs args) {

		// Events from any other source are ignored.
		switch (args.DataFrom) {
        case DataFrom.CLIENT:
            handleClient(args);
			break;
        case DataFrom.SERVER:
                handleServer(args);
			break;
		}
	}

	public void handleClient(NetworkManager.NetworkManagerEventArgs args) {
		
		switch (args.DataType) {
		case DataType.STATE:
            if (args.NetworkState == NetworkState.CONNECTED)
            {
                radiaBehaviour.Value = 65;
            }
                break;
		case DataType.DATA:
			try {
				ClientPacket packet = args.ClientPacket;
				
				// Packet type 1 carries the match ID and the current user. Storing them before
				// connecting to the server matters, because the CMD_GM_ACK reply reads both.
				if(packet.type == 1) {// conn mark
                     MessageData data =  JsonUtility.FromJson<MessageData>(packet.data);
					
					GameDataManager.getInstance().MatchID = data.matchId;
					GameDataManager.getInstance().CurrentPlayer = data.user;
					
					radiaBehaviour.Value = 50;
					
					connectToServer();
                }
                else if(packet.type == 2)
                { //server host raise

                }
			}
			catch (System.Exception e) {
				// A malformed packet is only logged, and the client connection stays as it is.
				Debug.Log (e.StackTrace);
			}
				break;
		}
	}
                    
    public void handleServer(NetworkManager.NetworkManagerEventArgs args) {
		
		switch (args.DataType) {
		case DataType.STATE:
                if (args.NetworkState == NetworkState.CONNECTED)
                {
                    // Only sets the flag; Update starts initCompleted on its next frame.
                    inited = true;
                }
				break;
		case DataType.DATA:
			try {
				
				switch((MessageType) args.ServerPacket.MessageType) { //匹配信息对应认证
                    // The server's acknowledgement is answered with a game-entry request. The
                    // reply reuses the server's header and session ID, and its JSON body carries
                    // the match ID with speed, cadence and steer set to zero.
                    case MessageType.CMD_GM_ACK:
                        NetPackage np = new NetPackage();
                        np.Header = args.ServerPacket.Header;
                        np.SessionId = args.ServerPacket.SessionId;
                        // Only the millisecond part of the current time is used, so the ID is
                        // always between 0 and 999.
                        np.MessageId = System.DateTime.Now.Millisecond;
                        np.MessageType = (int)MessageType.CMD_GM_GAME_ENTRY;
                        np.UserId = GameDataManager.getInstance().CurrentPlayer.userId;

                         // The session ID is kept so that startRace can address the same session
                         // later.
                         GameDataManager.getInstance().SessionID = args.ServerPacket.SessionId;
                        Game3DDataReq req = new Game3DDataReq();
                        req.MatchId = GameDataManager.getInstance().MatchID;
                        req.Speed = 0;
                        req.Cadence = 0;
                        req.Steer = 0;

                        np.Content = JsonUtility.ToJson(req);
                        np.populateNetPackage();
                        NetworkManager.getInstance().SendServerMessage(np.netPackageBytes());
                        break;
                    case MessageType.CMD_GM_GAME_ENTRY:
                        // Each entry message adds one player. A player who enters twice is added
                        // twice.
                        waitingPlayers.Add(JsonUtility.FromJson<ResponseData<RankUser>>(args.ServerPacket.Content).data);
                        RefreshPlayerList = true;
                        break;
					case MessageType.CMD_3D_GAME_ENTRY:
						ResponseData<EntryGameData> entryGameResponse =  JsonUtility.FromJson<ResponseData<EntryGameData>>(args.ServerPacket.Content);
                        if (entryGameResponse != null)
                        {
                            // Any status other than 1 disables the start button and closes the
                            // connection, and the rest of the reply is skipped.
                            if (entryGameResponse.status != 1)
                            {
                                entryGameBtnEnable = false;
                                NetworkManager.getInstance().Close();
                                return;
                            }
                            // Every listed player is cloned into waitingPlayers, and the players
                            // already in the list are kept.
                            foreach (RankUser e in entryGameResponse.data.playerList)
                            {
                                if (e.userId == GameDataManager.getInstance().CurrentPlayer.userId && entryGameResponse.status == 1)
                                {
                                    RankUser entryUser = e.Clone() as RankUser;
                                    waitingPlayers.Add(entryUser);
                                }
                                else
                                {
                                    RankUser entryUser = e.Clone() as RankUser;
                                    waitingPlayers.Add(entryUser);
                                }
                            }
                            // MatchInfo is stored before updateTitle is set, because Update reads
                            // its name and mapThumb once the flag is seen.
                            GameDataManager.getInstance().MatchInfo = entryGameResponse.data.matchInfo;
                            RefreshPlayerList = true;
                            entryGameBtnEnable = true;
                            updateTitle = true;
                        }
						break;
                    case MessageType.CMD_GM_GAME_START:
                            gameStarted = true;
                        break;
                    case MessageType.CMD_GM_GAME_EXIT:
                    case MessageType.CMD_GM_GAME_OFFLINE:
                        // Exit and offline use the same handling. Only the first player whose
                        // userId matches is removed; if there is no match, nothing changes and no
                        // refresh is requested.
                        ResponseData<Game3DData> response = JsonUtility.FromJson<ResponseData<Game3DData>>(args.ServerPacket.Content);
                        RankUser user = null;
                        foreach (RankUser player in waitingPlayers)
                        {
                            if (player.userId == response.data.userId)
                            {
                                user = player;
                                break;
                            }
                        }
                        if(user != null)
                        {
                            waitingPlayers.Remove(user);
                            RefreshPlayerList = true;
                        }
                        break;
                }
				
			}
			catch(System.Exception e) {
				Debug.Log("json parse error:"+ e.Message);
			}
				break;
		}	
	}

    public void startRace()
    {
        NetPackage np = new NetPackage();

        // The start message uses a fixed header of 189 and carries the match ID as a 4-byte
        // integer written at offset 0.
        np.Header = 189;
        np.SessionId = GameDataManager.getInstance().SessionID;
        np.MessageId = System.DateTime.Now.Millisecond;
        np.MessageType = (int)MessageType.CMD_GM_GAME_START;
        np.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
        byte[] bytes = new byte[4];
        NetPackage.writeInt32(GameDataManager.getInstance().MatchID, bytes, 0);
        np.ByteData = bytes;
        np.populateNetPackage();

        NetworkManager.getInstance().SendServerMessage(np.netPackageBytes());
    }


    /// <summary>
    /// Downloads the map thumbnail and shows the whole texture as a sprite centred on mapObj's
    /// Image.
    /// </summary>
    IEnumerator loadImage(string url) {
		WWW www = new WWW (url);
		yield return www;
        if (www.isDone)
        {
            Sprite sprite = Sprite.Create(www.texture, new Rect(0, 0, www.texture.width, www.texture.height), new Vector2(0.5f, 0.5f));
            Image image = mapObj.GetComponent<Image>();
            image.sprite = sprite;
        }
	}

    IEnumerator loadBullet()
    {
		// Asks the web host for the match notices by match ID. Only the first notice's content is
		// shown, in the object named "BulletIn". An empty list leaves the text as it was, and
		// parse or lookup errors are only logged.
		WWW www = new WWW ("http://" + webHost + "/bikegame/index.php?t=getMatchNotice&match_id="+GameDataManager.getInstance().MatchID);
		yield return www;
        if (www.isDone)
        {
            try
            {
                Debug.Log(www.text);
                HttpResponse<List<NoticeData>> response = JsonUtility.FromJson<HttpResponse<List<NoticeData>>>(www.text);


                RectTransform bulletText = GameObject.Find("BulletIn").transform as RectTransform;
                Text textCmp = bulletText.GetComponent<Text>();
                if (response.data.Count>0)
                {
                    textCmp.text = response.data[0].content;
                }
                
            }catch(System.Exception e)
            {
                Debug.Log(e.Message);
            }
           

        }
	}

	/// <summary>
	/// Calls the method "StartActivity" on the current Android activity, reached through Unity's
	/// UnityPlayer class.
	/// </summary>
	public void ConnectToClient() {
		using (AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
		{
			using (AndroidJavaObject jo = jc.GetStatic<AndroidJavaObject>("currentActivity"))
			{
				jo.Call("StartActivity");
			}
		}
	}

	/// <summary>
	/// A non-empty string replaces clientIP, and the client connection is tried again at that
	/// address. A null or empty string is ignored.
	/// </summary>
	public void clientMessage(string p) {
		if(!string.IsNullOrEmpty(p)) {
			clientIP = p;
		
			connectToClient();

		}
	}
}
