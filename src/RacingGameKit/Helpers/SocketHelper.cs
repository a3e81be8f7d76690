/*
 * Runs a TCP client that connects with a 5-second limit and then reads framed messages on a
 * background thread. Each frame starts with a 6-byte header made of the marker byte 189, a 4-byte
 * length read by NetPackage.readInt32 that counts the header too, and a type byte. The length
 * minus 6 body bytes follow, and they are decoded to a string in a ClientPacket. Packets and
 * connection states both reach listeners through ReciviedEvent, wrapped in SocketCustomEventArgs
 * whose DataType says which one is filled. The socket and sockRunning fields are shared between
 * the caller's thread, the connect callback and the receive thread.
 */
using EvdeDor.Entites;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace RacingGameKit.Helpers
{
    public class SocketHelper
    {
        public delegate void SocketRecived(byte[] data);
        /// <summary>
        /// Holds one asynchronous read chain: buffer takes each read, receivedBuffer accumulates
        /// bytes not yet parsed into frames, and receivedBytes counts them.
        /// </summary>
        public class StateObject
        {
            public Socket workSocket;
            public const int BufferSize = 4096;
            public byte[] buffer = new byte[BufferSize];
            public byte[] receivedBuffer = new byte[BufferSize];
            public SocketHelper worker;
            public int receivedBytes = 0;
        }

        /// <summary>
        /// Built once through the parameterless constructor; GetInstance hands out this shared
        /// object.
        /// </summary>
        private static SocketHelper socketHelper = new SocketHelper();
        private Socket socket;
        private bool sockRunning = false;

        public SocketHelper(String ip, int port) {
        }

        public SocketHelper() : this("127.0.0.1", 8721)
        {

        }
        public static SocketHelper GetInstance()
        {
            return socketHelper;
        }


        /// <summary>
        /// Blocks the caller for up to 5 seconds and returns true only if the socket reports
        /// Connected by then. Listeners get CONNECTING first, then CONNECTED or ERROR from
        /// ConnectCallback, or TIMEOUT from here. IPAddress.Parse throws on a malformed address
        /// before any event is raised.
        /// </summary>
        public bool connect(String ip,int port)
        {
            IPAddress ipAddress = IPAddress.Parse(ip);
            IPEndPoint remoteEP = new IPEndPoint(ipAddress, port);

            onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.CONNECTING));
            this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Blocking reads in ReceiveSorket throw after 60000 ms without data, which that loop
            // reports as ERROR and answers with Closed.
            this.socket.ReceiveTimeout = 60000;
            IAsyncResult result = this.socket.BeginConnect(remoteEP, new AsyncCallback(ConnectCallback), this.socket);
     
            bool success = result.AsyncWaitHandle.WaitOne(5000, true);
            if (!success)
            {
                ShutDown();
                onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.TIMEOUT));
          
                Debug.Log("connect Time Out");
            }
            else
            {
                //success, or refused: the wait handle is signalled either way
                success = ((Socket)result.AsyncState).Connected;
            }
            return success;
        }

        /// <summary>
        /// Runs on a thread-pool thread once the connect attempt finishes, so CONNECTED and ERROR
        /// reach handlers off Unity's main thread.
        /// </summary>
        private void ConnectCallback(System.IAsyncResult asyncConnect)
        {

            try
            {
                Socket socket = asyncConnect.AsyncState as Socket;
                socket.EndConnect(asyncConnect);


                onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.CONNECTED));

                // A dedicated thread is used because ReceiveSorket blocks in Receive; as a
                // background thread it does not keep the process alive at exit.
                Thread t = new Thread(new ThreadStart(ReceiveSorket));
                t.IsBackground = true;
                t.Start();
                Debug.Log("connect success");
            }
            catch (Exception e)
            {
                Debug.Log(string.Empty + e.Message);
                onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.ERROR));
                Closed();
            }
        }


        /// <summary>
        /// Reads frames one at a time with blocking calls until sockRunning is cleared, the peer
        /// closes, or a read fails, and raises each complete frame as a DATA event on this thread.
        /// </summary>
        private void ReceiveSorket()
        {
            // This thread's own link: a later connect (the next scene's) replaces the field.
            Socket socket = this.socket;
            // Cleared by Closed and ShutDown; closing the socket also unblocks the pending
            // Receive, whose exception the catch below treats as a quiet stop.
            this.sockRunning = true;
            // A 6-byte header buffer, and a body buffer that limits frames to 10240 body bytes.
            byte[] msgDataHead = new byte[6];
            byte[] msgData = new byte[10240];
            while (this.sockRunning)
            {
                try
                {
                    int ret = socket.Receive(msgDataHead, 0, 6, SocketFlags.None);
                    // Receive may return part of the header: read on until all 6 bytes are in.
                    for (int r; ret > 0 && ret < 6 && (r = socket.Receive(msgDataHead, ret, 6 - ret, SocketFlags.None)) > 0; ) ret += r;
                    // Zero means the peer closed the connection in an orderly way; the thread then
                    // ends without raising any event.
                    if (ret <= 0)
                    {
                        socket.Close();
                        break;
                    }
                    int head = -1;
                    // A header still short of 6 bytes here, after a zero-byte read, leaves head at
                    // -1 and is skipped.
                    if (ret >= 6)
                    {
                        // Scans for the marker 189; bytes before it are discarded.
                        for (int i = 0; i < ret; i++)
                        {
                            if (msgDataHead[i] == 189)
                            {
                                head = i;
                                break;
                            }
                        }
                    }
                    if (head == -1) continue;
                    // Shifts the header so the marker sits at index 0: with the marker at index 2,
                    // bytes 2..5 move to 0..3, and the Receive below fills 4..5 with the header's
                    // last 2 bytes.
                    for (int i = head; i < msgDataHead.Length; i++)
                    {
                        msgDataHead[i - head] = msgDataHead[i];
                    }
                    if (head != 0)
                    {
                        ret = socket.Receive(msgDataHead, 6 - head, head, SocketFlags.None);
                        // Likewise until the header's missing bytes are all in.
                        for (int r; ret > 0 && ret < head && (r = socket.Receive(msgDataHead, 6 - head + ret, head - ret, SocketFlags.None)) > 0; ) ret += r;

                    }
       

                    // Read data length from head  
                    int msgLen = NetPackage.readInt32(msgDataHead, 1);
                    // The body must fit in msgData (10240 bytes); a shorter length is no frame.
                    if (msgLen < 6 || msgLen - 6 > msgData.Length) continue;
                    if (msgLen - 6 > 0)
                    {
                        // Likewise the body may arrive in several parts.
                        for (int got = 0; got < msgLen - 6 && (ret = socket.Receive(msgData, got, msgLen - 6 - got, SocketFlags.None)) > 0; ) got += ret;
                    }
          


                    // In the aligned header byte 5 is the type, and bytes 1 to 4 held the length
                    // read above.
                    byte realType = msgDataHead[5];
                    // A frame of length 6 gives an empty body and still produces a DATA event.
                    byte[] data = new byte[msgLen - 6];
                    Array.Copy(msgData, 0, data, 0, msgLen - 6);
                    // head is set to 189 because only frames that began with that marker get this
                    // far; the body is decoded with Encoding.Default.
                    var realData = new ClientPacket() { 
                        head = 189, 
                        length = msgLen, 
                        type = realType, 
                        data = System.Text.Encoding.Default.GetString(data) 
                    };
                    onRaiseReceivedEvent(new SocketCustomEventArgs(realData));


                }
                catch (Exception e)
                {
                    if (socket != this.socket || !this.sockRunning) break; // an old link closed, or Closed/ShutDown closed this one: no error
                    Debug.Log("Failed to clientSocket error." + e);
                    onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.ERROR));
                    // Closed raises NOCONNECT after this ERROR, so listeners see both.
                    Closed();

                    break;
                }
            }

        }

        /// <summary>
        /// Stops the receive loop and closes the socket if there is one. The finally block raises
        /// NOCONNECT and clears the field even when Close throws a SocketException.
        /// </summary>
        public void Closed()
        {
            sockRunning = false;
            try
            {
                if (socket != null)
                {

                    socket.Close();
                }
            }
            catch (SocketException ex)
            {
                Debug.Log(ex.Message);
            }
            finally
            {

                onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.NOCONNECT));
                socket = null;
            }


        }
        /// <summary>
        /// Does the same as Closed but raises no event, so a connect timeout reports only TIMEOUT.
        /// </summary>
        public void ShutDown()
        {
            sockRunning = false;
            try
            {
                if (socket != null)
                {

                    socket.Close();
                }
            }
            catch (SocketException ex)
            {
                Debug.Log(ex.Message);
            }
            finally
            {
             
                socket = null;
            }


        }

        /// <summary>
        /// Encodes the string as UTF-8 and sends it as-is, with no frame header added. It returns
        /// quietly when there is no socket, closes an unconnected one, and waits up to 5 seconds
        /// for the send before closing the socket.
        /// </summary>
        public void SendMessage(string str)
        {

            byte[] byteStr = System.Text.Encoding.UTF8.GetBytes(str);
     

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
                IAsyncResult result = this.socket.BeginSend(byteStr, 0, byteStr.Length, SocketFlags.None, new AsyncCallback(SendCallback), this.socket);

                bool success = result.AsyncWaitHandle.WaitOne(5000, true);
                if (!success)
                {
                    socket.Close();
                    Debug.Log("Failed to SendMessage server.");
                }
            }
            catch
            {
                Debug.Log("send message error");
            }

        }

        /// <summary>
        /// Same steps as the string overload, for raw bytes.
        /// </summary>
        public void SendMessage(byte[] msg)
        {           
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
                IAsyncResult result = this.socket.BeginSend(msg, 0, msg.Length, SocketFlags.None, new AsyncCallback(SendCallback), this.socket);

                bool success = result.AsyncWaitHandle.WaitOne(5000, true);
                if (!success)
                {
                    socket.Close();
                    Debug.Log("Failed to SendMessage server.");
                }
            }
            catch
            {
                Debug.Log("send message error");
            }

        }

        /// <summary>
        /// Completes the send begun by either SendMessage overload.
        /// </summary>
        private void SendCallback(IAsyncResult asyncConnect)
        {
            Socket socket = asyncConnect.AsyncState as Socket;
            try
            {
                socket.EndSend(asyncConnect);
            }
            catch (Exception e)
            {
                // The send timed out and closed the socket, or the link dropped.
                Debug.Log(e.Message);
            }

        }


        public event EventHandler<SocketCustomEventArgs> ReciviedEvent;

        /// <summary>
        /// Copies the delegate to a local so that an unsubscribe on another thread between the null
        /// check and the call cannot leave it null. Handlers run on whichever thread raises the
        /// event.
        /// </summary>
        protected virtual void onRaiseReceivedEvent(SocketCustomEventArgs args)
        {
            EventHandler<SocketCustomEventArgs> handler = ReciviedEvent;

            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Starts an asynchronous read chain with a fresh StateObject; ReceiveCallback parses each
        /// completed read and starts the next one.
        /// </summary>
        private static void Receive(SocketHelper worker, Socket client)
        {
            try
            {
                StateObject state = new StateObject();
                state.workSocket = client;
                state.worker = worker;
                client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }
        /// <summary>
        /// Appends each read to receivedBuffer, parses as many complete frames as it holds, and
        /// moves the leftover bytes to the front. When a frame is still incomplete it starts
        /// another read and returns, so the accumulated bytes wait for more data.
        /// </summary>
        private static void ReceiveCallback(IAsyncResult ar)
        {
            StateObject state = ar.AsyncState as StateObject;
            try
            {
                int bytesRead = state.workSocket.EndReceive(ar);

                if (bytesRead > 0)
                {
                    System.Buffer.BlockCopy(state.buffer, 0, state.receivedBuffer, state.receivedBytes, bytesRead);
                    state.receivedBytes += bytesRead;
                }

                if (state.receivedBytes < 6)
                {
                    state.workSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
                    return;
                }


                while (state.receivedBytes >= 6)
                {
                    int head = -1;

                    for (int i = 0; i < state.receivedBytes; i++)
                    {
                        byte c = state.receivedBuffer[i];
                        if (c == 189)
                        {
                            head = i;
                            break;
                        }
                    }

                    // Without a marker the bytes are kept and more are read.
                    if (head == -1)
                    {
                        state.workSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
                        return;
                    }
                    

                    // not enough data
                    if (state.receivedBytes - head < 6)
                    {
                        state.workSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
                        return;
                    }
   

                    int currentReadIndex = head;
                    // read head from readbuffer  
                    currentReadIndex++; // pass magic head


                    // read the length
                    int msgLen = NetPackage.readInt32(state.receivedBuffer, currentReadIndex);
                    currentReadIndex += 4;

                    // not enough data
                    if (msgLen > state.receivedBytes - head)
                    {
                        state.workSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
    
                        return;
                    }

                    byte realType = state.receivedBuffer[currentReadIndex];

                    currentReadIndex += 1;
                    // read data
                    byte[] data = new byte[msgLen - 6];
                    Buffer.BlockCopy(state.receivedBuffer, currentReadIndex, data, 0, data.Length);
                    currentReadIndex += msgLen - 6;
                    var realData = new ClientPacket() { 
                        head = 189, 
                        length = msgLen, 
                        type = realType, 
                        data = System.Text.Encoding.Default.GetString(data) 
                    };
            
                    state.worker.onRaiseReceivedEvent(new SocketCustomEventArgs(realData));


                    // currentReadIndex also spans any bytes before the marker, so they are dropped
                    // with the frame: with 20 bytes held, the marker at 2 and msgLen 10, it ends
                    // at 12 and the last 8 bytes move to the front.
                    state.receivedBytes -= currentReadIndex;
                    Buffer.BlockCopy(state.receivedBuffer, currentReadIndex, state.receivedBuffer, 0, state.receivedBytes);

                }
                state.workSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }
        /// <summary>
        /// Carries either a packet (DataType DATA) or a connection state (DataType STATE); each
        /// constructor sets only the property that matches its DataType.
        /// </summary>
        public class SocketCustomEventArgs : EventArgs
        {
            private ClientPacket data;
            public SocketCustomEventArgs(ClientPacket packet)
            {
                data = packet;
                DataType = DataType.DATA;
            }
            public SocketCustomEventArgs(NetworkState state)
            {
                State = state;
                DataType = DataType.STATE;
            }

            public DataType DataType { set; get; }

            public NetworkState State { set; get; }

            public ClientPacket Data { get => data; set => data = value; }
        }
        public enum ClientEventType
        {
            CONNECTED, // 0
            DATA,
            INFO, // 2
            TIMEOUT,
            ERROR, // 4
            CLOSED
        }
    }
}
