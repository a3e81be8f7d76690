/*
 * A singleton that owns two connections, a GameNetwork for the platform server and a SocketHelper
 * client, and re-raises everything either one reports through a single ReceiviedEvent. Each
 * helper's callback stores connection changes in ServerState or ClientState and wraps data in
 * NetworkManagerEventArgs tagged with where it came from. The send methods return false instead of
 * sending when their link is not connected.
 */
using System;
using EvdeDor.Helpers;
using EvdeDor.Entites;
using RacingGameKit.Helpers;
using RacingGameKit.Entites;

public class NetworkManager
{
    /// <summary>
    /// getInstance uses double-checked locking, and volatile keeps a second thread from seeing a
    /// half-built instance. The constructor is public, so code can still create separate managers
    /// that getInstance never returns.
    /// </summary>
    private static volatile NetworkManager _instance = null;

    private static readonly object lockHelper = new object();

    //platfrom serverHelper
    private GameNetwork serverHelper;

    //client socketHelper
    private SocketHelper clientHelper;

    /// <summary>
    /// The constructor chosen sets DataFrom and DataType. A ClientPacket implies CLIENT data and a
    /// NetPackage implies SERVER data, while the state constructor takes the origin explicitly.
    /// </summary>
    public class NetworkManagerEventArgs : EventArgs
    {
        public NetworkManagerEventArgs(ClientPacket packet)
        {
            DataFrom = DataFrom.CLIENT;
            ClientPacket = packet;
            DataType = DataType.DATA;
        }

       public NetworkManagerEventArgs(NetPackage packet)
        {
           DataFrom = DataFrom.SERVER;
            ServerPacket = packet;
            DataType = DataType.DATA;
        }

        public NetworkManagerEventArgs(DataFrom from, NetworkState state)
        {
            DataFrom = from;
            NetworkState = state;
            DataType = DataType.STATE;
        }

        public DataFrom DataFrom
        {
            get;
            set;
        }

        public DataType DataType
        {
            get;
            set;
        }

        public ClientPacket ClientPacket
        {
            get;
            set;
        }

       public NetPackage ServerPacket
        {
            get;
            set;
        }
        
       public NetworkState NetworkState
       {
           get;
           set;
       }
    }

    public event EventHandler<NetworkManagerEventArgs> ReceiviedEvent;

    public NetworkState ClientState
    {
        get;
        set;
    }

    public NetworkState ServerState
    {
        get;
        set;
    }

    public static NetworkManager getInstance()
    {
        if (_instance == null)
        {
            lock (lockHelper)
            {
                if (_instance == null)
                {
                    _instance = new NetworkManager();
                }
            }
        }
        return _instance;
    }

    public NetworkManager()
    {
        ClientState = NetworkState.NOCONNECT;
        ServerState = NetworkState.NOCONNECT;

        // Both helpers are created and subscribed here, so their events are forwarded as soon as
        // ClientConnect or ServerConnect starts a connection.
        clientHelper = new SocketHelper();
        clientHelper.ReciviedEvent += OnClientReceivedEvent;

        serverHelper = new GameNetwork();
        serverHelper.ReciviedEvent += OnReceivedEvent;
    }

    public void ClientConnect(string ip, int port)
    {
        clientHelper.connect(ip, port);
    }

    public void ServerConnect(string ip, int port) {
        serverHelper.connect(ip, port);
    }

    public void OnClientReceivedEvent(object sender,SocketHelper.SocketCustomEventArgs args)
    {
        switch (args.DataType)
        {
            case DataType.STATE:
                ClientState = args.State;
                onRaiseReceivedEvent(new NetworkManagerEventArgs(DataFrom.CLIENT, ClientState)); 
                break;
            case DataType.DATA:
                onRaiseReceivedEvent(new NetworkManagerEventArgs(args.Data));
                break;
        }
    }

    public void OnReceivedEvent(object sender, GameNetwork.SocketCustomEventArgs args)
    {
        switch (args.DataType)
        {
            case DataType.STATE:
                ServerState = args.State;
                onRaiseReceivedEvent(new NetworkManagerEventArgs(DataFrom.SERVER, ServerState));
                break;
            case DataType.DATA:
                onRaiseReceivedEvent(new NetworkManagerEventArgs(args.Data));
                break;
        }
    }

    protected virtual void onRaiseReceivedEvent(NetworkManagerEventArgs args)
    {
        // The delegate is copied to a local before the null check, so a subscriber leaving between
        // the check and the call cannot cause a NullReferenceException. Handlers run synchronously
        // on whatever thread the helper raised its callback on.
        EventHandler<NetworkManagerEventArgs> handler = ReceiviedEvent;
        if (handler != null)
        {
            handler(this, args);
        }
    }

    public void Close()
    {
        clientHelper.Closed();
        serverHelper.Closed();
    }

    public Boolean SendServerMessage(byte[] data) {
        // Server sends check the helper's own IsConnected.
        if (serverHelper != null && serverHelper.IsConnected)
        {
            serverHelper.SendMessage(data);
            return true;
        }
        else
        {
            return false;
        }
    }

    public Boolean SendClientMessage(byte[] data)
    {
        // Client sends check the cached ClientState instead, which changes only when SocketHelper
        // reports a state event, so the result can lag the real socket state.
        if (clientHelper != null && ClientState == NetworkState.CONNECTED)
        {
            clientHelper.SendMessage(data);
            return true;
        }
        else
        {
            return false;
        }
    }
}
