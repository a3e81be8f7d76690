/*
 * Holds one process-wide set of match and rider data: match info, ranking list, distances, live
 * sensor values and appended samples. getInstance creates the instance lazily under a lock.
 * GameRacer reads Devices, Cadence, Power and Heart from it on each recording tick.
 */
using System.Collections;
using System.Collections.Generic;
using EvdeDor.Entites;

public class GameDataManager 
{

    MatchInfo matchInfo;

    /// <summary>
    /// Each appendRecords call adds one GameData sample in call order.
    /// </summary>
    ArrayList gameRecords = new ArrayList();
    List<RankUser> playerList = new List<RankUser>();
	float raceDistance;
	float roadDistance;
	float ridingTime;

	public MatchInfo MatchInfo {
        get { return matchInfo; }
        set { matchInfo = value; }
    }
	public List<RankUser> PlayerList {
		get{ return playerList; }
		set{ playerList = value;}
	}


	public float RaceDistance {
		get{ return raceDistance;}
		set{ raceDistance = value;}
	}
	public float RoadDistance {
		get {return roadDistance;}
		set {roadDistance = value;}
	}
	public float RidingTime {
		get {return ridingTime;}
		set {ridingTime = value;}
	}

	public RankUser CurrentPlayer {get;set;}
    //sessionID用于表示该用户最近一次游戏场次
	public int SessionID {get;set;}


	//single instance
    private static volatile GameDataManager _instance = null;
    private static readonly object lockHelper = new object();

    private GameDataManager() { }

    /// <summary>
    /// Double-checked locking: the volatile field plus the second check inside the lock mean
    /// concurrent first calls still create only one instance.
    /// </summary>
    public static GameDataManager getInstance()
    {
        if (_instance == null)
        {
            lock (lockHelper)
            {
                if (_instance == null) {
                    _instance = new GameDataManager();
                }

            }
        }
        return _instance;
    }

    public int MatchID { get; set; }
    public int Heart { get; set; }
    public int Power { get; set; }
    public float Speed { get; set; }
    public float Cadence { get; set; }
    public int CurrentLoop { get; set; }
    public int PlayType { get; set; }

    public void appendRecords(float speed,float cad,int power,int heart,long time){
		GameData gameData = new GameData();
		gameData.speed = speed;
		gameData.cadence = cad;
		gameData.power = power;
		gameData.heart = heart;
		gameData.time = time;

		gameRecords.Add(gameData);
	}

	/// <summary>
	/// Stays null until assigned. GameRacer treats null as no device list and looks for the values
	/// 11 or 22 in it.
	/// </summary>
	public int[] Devices {get;set;}
}
