/*
 * Keeps one TCP link to a game server and turns its byte stream into framed packages. connect
 * starts an asynchronous connect and blocks for up to five seconds. ConnectCallback then marks the
 * link as up and starts a read chain: ReceiveCallback gathers bytes in a StateObject, cuts out
 * frames that begin with a 0xBD marker and a 19-byte header, and re-arms itself. Packages and link
 * state changes leave through ReciviedEvent, tagged DATA or STATE. IsConnected is shared by all
 * paths: senders check it, and the close paths clear it before shutting the socket so that the
 * pending read ends without reporting.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using UnityEngine;
using UnityEngineInternal;
using EvdeDor.Entites;
using System.Diagnostics;

public class GameNetwork
    {

        /// <summary>
        /// Set true only when ConnectCallback completes the connect, and cleared by Closed,
        /// Disconnected, failed byte sends and receive errors. SendMessage(byte[]) sends only while
        /// it is true, and the receive callbacks report a lost link only while it is still true.
        /// </summary>
        public bool IsConnected { get; set; }
        /// <summary>
        /// A new socket is made on each connect call. Closed and Disconnected set this field to
        /// null in their finally blocks, and SendMessage(string) returns quietly while it is null.
        /// </summary>
        Socket socket;
        /// <summary>
        /// The host and port are kept so reconnect can repeat the last connect.
        /// </summary>
        string remoteHost;
        int port;
        /// <summary>
        /// volatile so that the unlocked first check in getInstance sees an instance fully built by
        /// another thread.
        /// </summary>
        static volatile GameNetwork _instance = null;
        static readonly object lockHelper = new object();
        public static GameNetwork getInstance()
        {
            if (_instance == null)
            {
                // The lock is taken only while no instance exists. The second check stops two
                // threads that both passed the first check from creating two instances.
                lock (lockHelper)
                {
                    if (_instance == null)
                    {
                        _instance = new GameNetwork();
                    }
                }
            }
            return _instance;
        }
        public GameNetwork()
        {
        }

        public bool connect(String ip, int port)
        {
            remoteHost = ip;
            this.port = port;
            // IPAddress.Parse accepts only a literal address, not a host name, and throws
            // FormatException otherwise.
            IPAddress hostIP = IPAddress.Parse(ip);
            IPEndPoint ep = new IPEndPoint(hostIP, port);
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IAsyncResult result = socket.BeginConnect(ep, new AsyncCallback(ConnectCallback), socket);
            // WaitOne returns true once the attempt has finished within 5000 ms, whether it
            // succeeded or was refused. The outcome itself is reported by ConnectCallback, through
            // IsConnected and a CONNECTED or NOCONNECT event.
            var issuccess = result.AsyncWaitHandle.WaitOne(5000, true);
            if (!issuccess)
            {
                // On timeout, Closed shuts down the unfinished socket and sets the field to null.
                Closed();
                UnityEngine.Debug.Log("connect Time Out");
            }
            return issuccess;
        }

        public bool reconnect()
        {
            // Uses the host and port stored by the last connect. Before any connect, remoteHost is
            // null and IPAddress.Parse throws ArgumentNullException.
            return connect(remoteHost, port);
        }

        void ConnectCallback(IAsyncResult asyncConnect)
        {
            try
            {
                Socket client = (Socket)asyncConnect.AsyncState;
                // For a failed connect, EndConnect throws the SocketException, which moves control
                // to the catch below.
                client.EndConnect(asyncConnect);
                // This must be true before the read chain starts and before CONNECTED is raised.
                // ReceiveCallback treats a 0-byte read as a server close only while it is set, and
                // handlers that answer CONNECTED by sending need SendMessage(byte[]) to pass its
                // check.
                IsConnected = true;
                Receive(this, socket);
                // Handlers for this event run on the thread that completes the asynchronous
                // connect.
                onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.CONNECTED));
                UnityEngine.Debug.Log("connect to game server success");
            }
            catch (SocketException e)
            {
                UnityEngine.Debug.Log(String.Empty + e.Message);
                onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.NOCONNECT));
                IsConnected = false;
                // No second NOCONNECT comes from here. Either the field is already null after a
                // timeout, or Shutdown on the unconnected socket throws before Closed reaches its
                // event line.
                Closed();
            }
        }

        /// <summary>
        /// Starts the read chain with a fresh StateObject, so each connection begins with an empty
        /// accumulation buffer. Each ReceiveCallback re-arms the read through ContinueReceive,
        /// which keeps one receive pending at a time.
        /// </summary>
        private static void Receive(GameNetwork worker, Socket client)
        {
            try
            {
                // Create the state object.
                StateObject state = new StateObject();
                state.workSocket = client;
                state.worker = worker;
                client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                    new AsyncCallback(ReceiveCallback), state);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Asks for no more than the free room left in receivedBuffer, so a chunk always fits. For
        /// example, with 18000 bytes held, count = min(4096, 20480 - 18000) = 2480.
        /// </summary>
        private static void ContinueReceive(StateObject state)
        {
            int count = Math.Min(StateObject.BufferSize, state.receivedBuffer.Length - state.receivedBytes);
            state.workSocket.BeginReceive(state.buffer, 0, count, 0,
                new AsyncCallback(ReceiveCallback), state);
        }

        /// <summary>
        /// Appends each chunk to receivedBuffer and cuts out as many complete frames as it holds. A
        /// frame is the 0xBD marker, a 4-byte total length that includes the header, then session
        /// id (4), message type (2), message id (4) and user id (4), followed by length - 19 body
        /// bytes; 1+4+4+2+4+4 = 19. Bytes of an unfinished frame stay at the front of the buffer
        /// for the next read.
        /// </summary>
        private static void ReceiveCallback(IAsyncResult ar)
        {
            StateObject state = (StateObject)ar.AsyncState;
            try
            {
                int bytesRead = state.workSocket.EndReceive(ar);
                // 0 bytes: the socket was shut down. Unless Closed is already at work here (IsConnected
                // false), the server closed it: close and report it as ReceiveSorket does.
                if (bytesRead == 0)
                {
                    if (state.worker.IsConnected)
                        state.worker.Closed();
                    return;
                }
                if (bytesRead > 0)
                {
                    System.Buffer.BlockCopy(state.buffer, 0, state.receivedBuffer, state.receivedBytes, bytesRead);
                    state.receivedBytes += bytesRead;
                }
                // Fewer than 19 bytes cannot hold a header, so wait for more.
                if (state.receivedBytes < 19)
                {
                    ContinueReceive(state);
                    return;
                }
                while (state.receivedBytes >= 19)
                {
                    int pos = -1;
                    for (int i = 0; i < state.receivedBytes; i++)
                    {
                        if (state.receivedBuffer[i] == 0xBD)
                        {
                            pos = i;
                            break;
                        }
                    }
                    // With no marker anywhere, no held byte can start a frame, so all of them are
                    // dropped.
                    if (pos == -1)
                    {
                        state.receivedBytes = 0;
                        ContinueReceive(state);
                        return;
                    }
                    // Bytes before the marker are discarded and the marker moves to index 0, so
                    // from here pos is 0 and offsets count from the buffer start. For example, 50
                    // bytes with the marker at index 3 leave 47 bytes.
                    if (pos > 0)
                    {
                        state.receivedBytes -= pos;
                        System.Buffer.BlockCopy(state.receivedBuffer, pos, state.receivedBuffer, 0, state.receivedBytes);
                        pos = 0;
                    }
                    if (state.receivedBytes - pos < 19)
                    {
                        ContinueReceive(state);
                        return;
                    }
                    int p = pos;
                    p++;
                    int PackageLength = NetPackage.readInt32(state.receivedBuffer, p);
                    p += sizeof(Int32);
                    // A length under 19, or above the 20480-byte buffer, cannot be a frame. This
                    // marker is taken as a stray byte: only it is dropped, and the search starts
                    // again from the next byte.
                    if (PackageLength < 19 || PackageLength > state.receivedBuffer.Length)
                    {
                        state.receivedBytes -= 1;
                        System.Buffer.BlockCopy(state.receivedBuffer, 1, state.receivedBuffer, 0, state.receivedBytes);
                        continue;
                    }
                    // The frame is not complete yet, so the bytes are kept and more are read.
                    // Because PackageLength fits the buffer, ContinueReceive still has room to ask
                    // for.
                    if (PackageLength > state.receivedBytes - pos)
                    {
                        ContinueReceive(state);
                        return;
                    }
                    int SessionId = NetPackage.readInt32(state.receivedBuffer, p);
                    p += sizeof(Int32);
                    Int16 MessageType = NetPackage.readInt16(state.receivedBuffer, p);
                    p += sizeof(Int16);
                    int MessageId = NetPackage.readInt32(state.receivedBuffer, p);
                    p += sizeof(Int32);
                    int UserId = NetPackage.readInt32(state.receivedBuffer, p);
                    p += sizeof(Int32);
                    var reqData = new NetPackage();
                    reqData.Header = state.receivedBuffer[pos];
                    reqData.PackageLength = PackageLength;
                    reqData.MessageType = MessageType;
                    reqData.MessageId = MessageId;
                    reqData.SessionId = SessionId;
                    reqData.UserId = UserId;
                    // A length of exactly 19 is a header-only frame, and ByteData stays unset.
                    if (PackageLength - 19 > 0)
                    {
                        byte[] body = new byte[PackageLength - 19];
                        System.Buffer.BlockCopy(state.receivedBuffer, p, body, 0, PackageLength - 19);
                        reqData.ByteData = body;
                        p += body.Length;
                    }

                    // The handler runs synchronously on the receive callback thread before the
                    // next frame is cut. If it throws, the read chain ends through the catch
                    // below.
                    state.worker.onRaiseReceivedEvent(new SocketCustomEventArgs(reqData));
                    // p now equals PackageLength, so exactly this frame is removed. For example,
                    // 47 bytes holding a 30-byte frame leave 17, which ends the loop and waits for
                    // more.
                    state.receivedBytes -= p;
                    System.Buffer.BlockCopy(state.receivedBuffer, p, state.receivedBuffer, 0, state.receivedBytes);
                }
                ContinueReceive(state);
            }
            catch (SocketException)
            {
                // The link was reset: lost (4), as ReceiveSorket reports it. Closed's own shutdown is no news.
                if (state.worker.IsConnected)
                {
                    state.worker.IsConnected = false;
                    state.worker.onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.LOSTCONNECTED));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                // Reading stops here too (a handler threw): a link still up is reported lost (4) as well.
                if (state.worker.IsConnected)
                {
                    state.worker.IsConnected = false;
                    state.worker.onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.LOSTCONNECTED));
                }
            }
        }
        /// <summary>
        /// 接收数据
        /// </summary>
        void ReceiveSorket()
        {
            // A blocking alternative to the callback chain. It reads 19 bytes at a time, finds the
            // marker within that read, takes the header fields after it, then reads the whole body
            // into dataBuff. The loop ends when the peer closes or a non-socket error occurs;
            // after a socket error it reports and keeps reading.
            byte[] dataBuff = new byte[40960];
            byte[] header = new byte[19];
            int receivedLen = 0;

            while (true)
            {
                try
                {
                    // Receive blocks until data arrives and may return fewer than 19 bytes. A
                    // return of 0 means the peer shut down, so the link is closed and the loop
                    // ends.
                    int returnBytes = socket.Receive(header, 0, 19, 0);
                    if (returnBytes <= 0)
                    {
                        Closed();
                        break;
                    }

                    int pos = -1;
                    for (int i = 0; i < returnBytes; i++)
                    {
                        if (header[i] == 0xBD)
                        {
                            pos = i;
                            break;
                        }
                    }
                    // With no marker in this read, these bytes are discarded and the next read
                    // begins.
                    if (pos == -1)
                    {
                        continue;
                    }
                    int p = pos;
                    p++;
                    int meslen = NetPackage.readInt32(header, p);
                    p += sizeof(int);
                    int sessionId = NetPackage.readInt32(header, p);
                    p += sizeof(int);
                    Int16 mestype = NetPackage.readInt16(header, p);
                    p += sizeof(Int16);
                    int messageId = NetPackage.readInt32(header, p);
                    p += sizeof(int);
                    int userid = NetPackage.readInt32(header, p);
                    p += sizeof(int);
                    // Lengths under 19, or bodies larger than dataBuff, are skipped without
                    // reading a body.
                    if (meslen < 19 || meslen - 19 > dataBuff.Length)
                    {
                        continue;
                    }
                    if (meslen - 19 > 0)
                    {
                        var msglen = meslen - 19;
                        receivedLen = 0;
                        // Receive may return only part of what was asked, so the body is read in a
                        // loop until msglen bytes have arrived.
                        while (receivedLen < msglen)
                        {
                            returnBytes = socket.Receive(dataBuff, receivedLen, msglen - receivedLen, 0);
                            receivedLen += returnBytes;
                        }
                    }

                    var reqData = new NetPackage();
                    reqData.Header = 0xBD;
                    reqData.PackageLength = meslen;
                    reqData.MessageType = mestype;
                    reqData.MessageId = messageId;
                    reqData.SessionId = sessionId;
                    reqData.UserId = userid;
                    if (meslen - 19 > 0)
                    {
                        byte[] body = new byte[meslen - 19];
                        Array.Copy(dataBuff, 0, body, 0, meslen - 19);
                        reqData.ByteData = body;
                    }
                    onRaiseReceivedEvent(new SocketCustomEventArgs(reqData));
                }
                catch (SocketException e)
                {
                    // An interrupted blocking call is reported as DISCONNECTED, and any other
                    // socket error as LOSTCONNECTED. In both cases the loop keeps reading.
                    if (e.ErrorCode == (int)(SocketError.Interrupted))
                    {
                        onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.DISCONNECTED));
                    }
                    else
                    {
                        onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.LOSTCONNECTED));  //断线
                    }
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.Log("Failed to serverSocket error." + e.StackTrace);
                    UnityEngine.Debug.Log("Failed to serverSocket error." + e.GetType());
                    Closed();
                    break;
                }
            }
        }

        /// <summary>
        /// 关闭Socket
        /// </summary>
        public void Closed()
        {
            // Ends the link and raises NOCONNECT. IsConnected is cleared before Shutdown, so the
            // pending ReceiveCallback, which then ends with 0 bytes or an error, raises no event
            // of its own. The finally block sets the field to null on every path, so a second call
            // does nothing.
            try
            {
                if (socket != null)
                {
                    IsConnected = false;
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Disconnect(true);
                    socket.Close();
                    onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.NOCONNECT));
                }
            }
            catch (SocketException e)
            {
                UnityEngine.Debug.Log(e.StackTrace);
                // Shutdown throws on a socket that is not connected (a connect that timed out): close it all the same.
                socket.Close();
            }
            finally
            {
                socket = null;
            }
        }


        public void Disconnected()
        {
            // Follows the same steps as Closed but raises DISCONNECTED instead of NOCONNECT, so
            // handlers can tell which of the two ended the link.
            try
            {
                if (socket != null)
                {
                    IsConnected = false;
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Disconnect(true);
                    socket.Close();
                    onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.DISCONNECTED));
                }
            }
            catch (SocketException e)
            {
                UnityEngine.Debug.Log(e.StackTrace);
                // Shutdown throws on a socket that is not connected (a connect that timed out): close it all the same.
                socket.Close();
            }
            finally
            {
                socket = null;
            }
        }
        public void SendMessage(String str)
        {
            // Sends the string's UTF-8 bytes as they are, with no frame header. If the socket
            // reports it is not connected, it is closed, but the field and IsConnected are left as
            // they were.
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            if (socket == null)
            {
                return;
            }
            if (!socket.Connected)
            {
                socket.Close();
                return;
            }
            try
            {
                IAsyncResult result = socket.BeginSend(bytes, 0, bytes.Length, 0, SendCallback, socket);
                // Blocks the caller for up to 5000 ms while the send completes. A timeout closes
                // the socket without raising an event, and any exception is only logged.
                var success = result.AsyncWaitHandle.WaitOne(5000, true);
                if (!success)
                {
                    socket.Close();
                    UnityEngine.Debug.Log("Failed to SendMessage server.");
                }
            }
            catch
            {
                UnityEngine.Debug.Log("send message error");
            }

        }


        /// <summary>
        /// Sends msg as given and adds no framing. The check is IsConnected rather than the socket
        /// field. A timeout or exception marks the link down, closes the socket and raises
        /// DISCONNECTED.
        /// </summary>
        public void SendMessage(byte[] msg)
        {
            if (!IsConnected)
            {

                return;
            }
            try
            {
                IAsyncResult result = socket.BeginSend(msg, 0, msg.Length, 0, SendCallback, socket);
                var success = result.AsyncWaitHandle.WaitOne(5000, true);
                if (!success)
                {
                    IsConnected = false;
                    socket.Close();
                    UnityEngine.Debug.Log("Failed to SendMessage server.");
                    onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.DISCONNECTED));
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log(e.Message);
                UnityEngine.Debug.Log("send message error");
                socket.Close();
                IsConnected = false;
                onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.DISCONNECTED));
            }

        }

        /// <summary>
        /// Completes the send and only logs failures. The waiting sender learns only whether the
        /// operation finished within its timeout.
        /// </summary>
        private void SendCallback(IAsyncResult asyncConnect)
        {
            Socket client = (Socket)asyncConnect.AsyncState;
            try
            {
                client.EndSend(asyncConnect);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log(e.Message);
            }
        }

        public event EventHandler<SocketCustomEventArgs> ReciviedEvent;

        /// <summary>
        /// All packages and state changes reach listeners through this method. The delegate is
        /// copied to a local first, so a handler removed on another thread between the null check
        /// and the call cannot cause a NullReferenceException.
        /// </summary>
        protected virtual void onRaiseReceivedEvent(SocketCustomEventArgs args)
        {
            EventHandler<SocketCustomEventArgs> handler = ReciviedEvent;
            if (handler != null)
            {
                handler(this, args);
            }
        }


        public delegate void SocketRecived(byte[] data);

        /// <summary>
        /// Carries either a package (DataType DATA, State left at its default) or a link state
        /// (DataType STATE, Data null). Listeners must check DataType before reading either one.
        /// </summary>
        public class SocketCustomEventArgs : System.EventArgs
        {
            private NetPackage data;
            public SocketCustomEventArgs(NetPackage data)
            {
                this.DataType = DataType.DATA;
                this.data = data;
            }

            public SocketCustomEventArgs(NetworkState state)
            {
                this.DataType = DataType.STATE;
                this.State = state;
            }
            public DataType DataType { get; set; }
            public NetworkState State { get; set; }
            public NetPackage Data
            {
                get { return this.data; }
                set { this.data = value; }
            }
        }

        /// <summary>
        /// Per-connection read state shared by the receive callbacks: buffer takes each chunk,
        /// receivedBuffer collects the chunks, and receivedBytes counts the valid bytes at its
        /// front.
        /// </summary>
        public class StateObject
        {
            // Client socket.
            public Socket workSocket = null;
            // Size of receive buffer.
            public const int BufferSize = 4096;
            // Receive buffer.
            public byte[] buffer = new byte[BufferSize];
            // The worker.
            public GameNetwork worker;
            public int receivedBytes = 0;
            /// <summary>
            /// Its 20480-byte size is also the largest PackageLength that ReceiveCallback accepts.
            /// </summary>
            public byte[] receivedBuffer = new byte[20480];
        }
    }
