/*
 * Moves network events into the game loop. The constructor subscribes to the NetworkManager
 * singleton, and each server-side event becomes a NetPackage queued under a lock. Update, which
 * the owner must call regularly, drains up to 15 queued packets per call and sends each one by
 * message type to one replaceable handler delegate. Game data packets are decoded into a
 * Game3DData before they are handed on. Events of client origin are dropped.
 */
using System;
using System.Collections.Generic;
using RacingGameKit.Entites;
using UnityEngine;
using EvdeDor.Helpers;
using EvdeDor.Entites;

public class NetworkAgent
{
    /// <summary>
    /// handleServer writes to this queue and Update reads from it, possibly on different threads,
    /// so every enqueue and dequeue locks on the queue object itself.
    /// </summary>
    private Queue<NetPackage> packtQueue = new Queue<NetPackage>();
    /// <summary>
    /// Each handler starts as an empty delegate, so handlePacket can call it without a null check.
    /// Assigning null through a property would make that message type throw a
    /// NullReferenceException when it is dispatched.
    /// </summary>
    private NetworkStateHandlerDelegate networkStateHandler = delegate(NetPackage packet) {  };
    private ACKDataHandlerDelegate ackDataHandler = delegate(NetPackage packet){};
    private GameStartHandlerDelegate gameStartHandler = delegate(NetPackage packet){};
    private GameStopHandlerDelegate gameStopHandler = delegate(NetPackage packet){};
    private GameExitHandlerDelegate gameExitHandler = delegate(NetPackage packet){};
    private GameGMExitHandlerDelegate gameGMExitHandler = delegate(NetPackage packet){};
    private PlayerOfflineHandlerDelegate playerOfflineHandler = delegate(NetPackage packet){};
    private GameFinishedHandlerDelegate gameFinishedHandler = delegate(NetPackage packet){};
    private GameEntryHandlerDelegate gameEntryHandler = delegate(NetPackage packet){};
    private PlayerRankListHandlerDelegate playerRankListHandler = delegate(NetPackage packet){};
    private SpawnPlayerHandlerDelegate spawnPlayerHandler = delegate(NetPackage packet) {  };
    private GameSyncTimeHandlerDelegate gameSyncTimeHandler = delegate(NetPackage packet){};
    private GameRestartHandlerDelegate gameRestartHandler = delegate(NetPackage packet){};
    private GameLoopRankHandlerDelegate gameLoopRankHandler = delegate(NetPackage packet){};
    private GameLoopFinishedHandlerDelegate gameLoopFinishedHandler = delegate(NetPackage packet){};
    private GameRecordsHandlerDelegate gameRecordsHandler = delegate(NetPackage packet){};
    /// <summary>
    /// Unlike the others, this handler receives the decoded Game3DData, not the raw packet.
    /// </summary>
    private GameDataHandlerDelegate gameDataHandler = delegate(Game3DData data){};
    /// <summary>
    /// Shares the entry delegate type with gameEntryHandler but is fired by CMD_GM_GAME_READY.
    /// </summary>
    private GameEntryHandlerDelegate gameGMEntryHandler = delegate(NetPackage packet){};
    private MatchRealtimeRankHandlerDelegate matchRealtimeRankHandler = delegate(NetPackage packet){};

    /// <summary>
    /// One instance is reused for every data packet. A handler that keeps the reference will see
    /// its fields overwritten by the next packet.
    /// </summary>
    private Game3DData recievedGameData = new Game3DData ();

    private int loopIndex;
    [SerializeField]
    private string serverIP = "203.0.113.10";
    private int serverPort = 8084;
    private int matchPort = 8084;
    private int parkPort = 8085;

    /// <summary>
    /// Every property setter replaces the stored delegate outright, so a set discards the previous
    /// handler rather than adding to it. Subscribers that need to combine handlers must use += on
    /// the value they read.
    /// </summary>
    public NetworkStateHandlerDelegate NetwokrStateHandler
    {
        get
        {
            return networkStateHandler;
        }
        set
        {
            networkStateHandler = value;
        }
    }

    public ACKDataHandlerDelegate ACKDataHandler
    {
        get
        {
            return ackDataHandler;
        }

        set
        {
            ackDataHandler = value;
        }
    }

    public GameStartHandlerDelegate GameStartHandler
    {
        get
        {
            return gameStartHandler;
        }

        set
        {
            gameStartHandler = value;
        }
    }

    public GameStopHandlerDelegate GameStopHandler
    {
        get
        {
            return gameStopHandler;
        }

        set
        {
            gameStopHandler = value;
        }
    }

    public GameExitHandlerDelegate GameExitHandler
    {
        get
        {
            return gameExitHandler;
        }

        set
        {
            gameExitHandler = value;
        }
    }

    public GameGMExitHandlerDelegate GameGMExitHandler
    {
        get
        {
            return gameGMExitHandler;
        }

        set
        {
            gameGMExitHandler = value;
        }
    }

    public PlayerOfflineHandlerDelegate PlayerOfflineHandler
    {
        get
        {
            return playerOfflineHandler;
        }

        set
        {
            playerOfflineHandler = value;
        }
    }

    public GameFinishedHandlerDelegate GameFinishedHandler
    {
        get
        {
            return gameFinishedHandler;
        }

        set
        {
            gameFinishedHandler = value;
        }
    }

    public GameEntryHandlerDelegate GameEntryHandler
    {
        get
        {
            return gameEntryHandler;
        }

        set
        {
            gameEntryHandler = value;
        }
    }

    public PlayerRankListHandlerDelegate PlayerRankListHandler
    {
        get
        {
            return playerRankListHandler;
        }

        set
        {
            playerRankListHandler = value;
        }
    }

    public SpawnPlayerHandlerDelegate SpawnPlayerHandler
    {
        get
        {
            return spawnPlayerHandler;
        }

        set
        {
            spawnPlayerHandler = value;
        }
    }

    public GameSyncTimeHandlerDelegate GameSyncTimeHandler
    {
        get
        {
            return gameSyncTimeHandler;
        }

        set
        {
            gameSyncTimeHandler = value;
        }
    }

    public GameRestartHandlerDelegate GameRestartHandler
    {
        get
        {
            return gameRestartHandler;
        }

        set
        {
            gameRestartHandler = value;
        }
    }

    public GameLoopRankHandlerDelegate GameLoopRankHandler
    {
        get
        {
            return gameLoopRankHandler;
        }

        set
        {
            gameLoopRankHandler = value;
        }
    }

    public GameLoopFinishedHandlerDelegate GameLoopFinishedHandler
    {
        get
        {
            return gameLoopFinishedHandler;
        }

        set
        {
            gameLoopFinishedHandler = value;
        }
    }

    public GameRecordsHandlerDelegate GameRecordsHandler
    {
        get
        {
            return gameRecordsHandler;
        }

        set
        {
            gameRecordsHandler = value;
        }
    }

    public GameDataHandlerDelegate GameDataHandler
    {
        get
        {
            return gameDataHandler;
        }

        set
        {
            gameDataHandler = value;
        }
    }

    public GameEntryHandlerDelegate GameGMEntryHandler
    {
        get
        {
            return gameGMEntryHandler;
        }

        set
        {
            gameGMEntryHandler = value;
        }
    }

    public MatchRealtimeRankHandlerDelegate MatchRealtimeRankHandler
    {
        get
        {
            return matchRealtimeRankHandler;
        }

        set
        {
            matchRealtimeRankHandler = value;
        }
    }

    /**
	 *构造方法
	 */
    public NetworkAgent()
    {
        // Calls getInstance, which creates the singleton on first use. Each constructed agent adds
        // its own subscription, so two agents would each queue every server event.
        NetworkManager.getInstance().ReceiviedEvent += OnNetworkManagerEvent;
    }

    public void Update()
    {
        // Handlers run while the lock is held, so handleServer on another thread blocks until this
        // batch finishes. A handler that enqueues on the same thread re-enters the lock without
        // deadlock.
        lock (packtQueue)
        {
            loopIndex = 0;

            // The loop always runs 15 times and dequeues only when something is waiting, so at
            // most 15 packets are handled per call. For example, 40 queued packets take three
            // calls: 15, 15 and 10.
            while (loopIndex < 15)
            {
                if (packtQueue.Count > 0)
                {
                    handlePacket(packtQueue.Dequeue());
                }
                loopIndex++;
            }
        }
    }

    public void ConnectToServer(string serverIP, int serverPort) {
        NetworkManager.getInstance().ServerConnect(serverIP, serverPort);
    }

    public void handlePacket(NetPackage packet)
    {
        // The short MessageType is cast to the enum. A value that matches no case is silently
        // ignored.
        switch ((MessageType)packet.MessageType)
        {
			case MessageType.CMD_GM_ACK:
				ackDataHandler (packet);
				break;

            case MessageType.CMD_3D_GAME_ENTRY:
                gameEntryHandler(packet);
                break;

            case MessageType.CMD_GM_GAME_READY:
                gameGMEntryHandler(packet);
                break;

            case MessageType.CMD_GM_GAME_DATA:
                // The payload is 52 bytes: int userId at 0, floats speed, cadence, steer and
                // distance at 4, 8, 12 and 16, position x/y/z at 20 to 31, forward x/y/z at 32 to
                // 43, then int wayPointIndex at 44 and wayManagerIndex at 48.
                int p = 0;
                recievedGameData.userId = NetPackage.readInt32(packet.ByteData, p);
                p += 4;
                recievedGameData.speed = NetPackage.readFloat(packet.ByteData, p);
                p += 4;
                recievedGameData.cadence = NetPackage.readFloat(packet.ByteData, p);
                p += 4;
                recievedGameData.steer = NetPackage.readFloat(packet.ByteData, p);
                p += 4;
                recievedGameData.distance = NetPackage.readFloat(packet.ByteData, p);
                p += 4;
                // The three components are read at p, p + 4 and p + 8 before p moves on by 12 in
                // one step.
                Vector3 recievedPosition = new Vector3(NetPackage.readFloat(packet.ByteData, p), NetPackage.readFloat(packet.ByteData, p + 4), NetPackage.readFloat(packet.ByteData, p + 8));
                recievedGameData.position = recievedPosition;
                p += 12;
                Vector3 recievedForawrd = new Vector3(NetPackage.readFloat(packet.ByteData, p), NetPackage.readFloat(packet.ByteData, p + 4), NetPackage.readFloat(packet.ByteData, p + 8));
                recievedGameData.forward = recievedForawrd;
                p += 12;
                recievedGameData.wayPointIndex = NetPackage.readInt32(packet.ByteData, p);
                p += 4;
                recievedGameData.wayManagerIndex = NetPackage.readInt32(packet.ByteData, p);
                p += 4;
                gameDataHandler(recievedGameData);
                break;

            case MessageType.CMD_GM_GAME_START:
                gameStartHandler(packet);
                break;

            case MessageType.CMD_GM_GAME_STOP:
                gameStopHandler(packet);
                break;

            case MessageType.CMD_3D_GAME_EXIT:
                gameExitHandler(packet);
                break;

            case MessageType.CMD_GM_GAME_EXIT:
                gameGMExitHandler(packet);
                break;

           case MessageType.CMD_GM_GAME_OFFLINE:
                playerOfflineHandler(packet);
                break;

            case MessageType.CMD_3D_GAME_FINISHED:
                gameFinishedHandler(packet);
                break;

            case MessageType.CMD_3D_GAME_RANK_LIST:
                playerRankListHandler(packet);
                break;

            case MessageType.CMD_GM_GAME_SPAWN:
                spawnPlayerHandler(packet);
                break;

            // This message type is consumed here without calling any handler.
            case MessageType.CMD_GM_GAME_REFRESH_PLAYERS:

                break;

            case MessageType.CMD_3D_GAME_SYNC_TIME:
                gameSyncTimeHandler(packet);
                break;

            case MessageType.CMD_GM_GAME_RESTART:
                gameRestartHandler(packet);
                break;

            case MessageType.CMD_3D_GAME_RANK:
                // The real-time rank goes to matchRealtimeRankHandler, while CMD_3D_GAME_RANK_LIST
                // above goes to playerRankListHandler.
                matchRealtimeRankHandler(packet);
                break;

            case MessageType.CMD_GM_GAME_LOOP_RANK:
                gameLoopRankHandler(packet);
                break;

            case MessageType.CMD_3D_GAME_LOOP_FINISHED:
                gameLoopFinishedHandler(packet);
                break;

            case MessageType.CMD_3D_GAME_RECORDS:
                gameRecordsHandler(packet);
                break;

           // These packets are built locally by handleServer from connection state changes, not
           // read off the wire.
           case MessageType.CMD_NETWORK_STATE:
                networkStateHandler(packet);
                break;
        }
    }

    /**
	 * handle recieved data from server
	 */
    public void handleServer(NetworkManager.NetworkManagerEventArgs args)
    {
        // Both state changes and data go through the same queue, so Update delivers
        // connection-state notices in order with the packets around them.
        switch (args.DataType)
        {
            case DataType.STATE:
                NetPackage statePacket = new NetPackage();
                // The NetworkState is cast to int and written into a 4-byte payload at offset 0.
                // The state handler has to read it back the same way.
                statePacket.MessageType = (short)MessageType.CMD_NETWORK_STATE;
                statePacket.ByteData = new byte[4];
                NetPackage.writeInt32((int)args.NetworkState, statePacket.ByteData, 0);
                lock (packtQueue)
                {
                    this.packtQueue.Enqueue(statePacket);
                }
                break;
            case DataType.DATA:
                try
                {
                    lock (packtQueue)
                    {
						// Any exception raised while queuing is logged by message and the packet
						// is dropped.
						this.packtQueue.Enqueue(args.ServerPacket);
                    }
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.Log(e.Message);
                }
                break;
        }
    }
    
    public void OnNetworkManagerEvent(object sender, NetworkManager.NetworkManagerEventArgs args)
    {
        // Only events tagged SERVER reach the queue. CLIENT events fall through without effect.
        switch (args.DataFrom)
        {
            case DataFrom.CLIENT:
                break;
            case DataFrom.SERVER:
                handleServer(args);
                break;
        }
    }

}
