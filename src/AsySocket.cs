using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Server
{
    public delegate void AcceptEventHandler(AsySocket AcceptedSocket);

    public delegate void StringDataAcceptEventHandler(string AccepterID, string AcceptData);

    public delegate void ClosedEventHandler(string SocketID, string ErrorMessage);

    /// <summary>
    /// 异步套接字: either a listener that raises OnAccept for each connection, or one accepted
    /// connection that receives texts ended by EndChar and sends text or bytes. The events are
    /// raised in the context that created the listener (the form's UI thread, where the handlers
    /// update the list), or on a pool thread where there is none.
    /// </summary>
    public class AsySocket
    {
        /// <summary>
        /// Ends every text sent either way.
        /// </summary>
        public const string EndChar = "<EOF>";

        private static int lastID = 0;

        private Socket socket;
        private readonly SynchronizationContext context;
        private readonly Decoder decoder = Encoding.UTF8.GetDecoder();

        public event AcceptEventHandler OnAccept;
        public event StringDataAcceptEventHandler OnStringDataAccept;
        public event ClosedEventHandler OnClosed;

        /// <summary>
        /// Unique among the connections of this process.
        /// </summary>
        public string ID { get; private set; }

        /// <summary>
        /// A listener on localIP:localPort; "" listens on every local address.
        /// </summary>
        public AsySocket(string localIP, int localPort)
            : this(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp), SynchronizationContext.Current)
        {
            // Connections closed by this side stay in TIME_WAIT; they must not keep a new
            // listener off the port.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(localIP == "" ? IPAddress.Any : IPAddress.Parse(localIP), localPort));
        }

        private AsySocket(Socket socket, SynchronizationContext context)
        {
            this.socket = socket;
            this.context = context;
            ID = Interlocked.Increment(ref lastID).ToString();
        }

        public void Listen(int backlog)
        {
            socket.Listen(backlog);
            socket.BeginAccept(AcceptCallback, socket);
        }

        private void AcceptCallback(IAsyncResult ar)
        {
            Socket accepted;
            try
            {
                accepted = ((Socket)ar.AsyncState).EndAccept(ar);
                socket.BeginAccept(AcceptCallback, socket);
            }
            catch (Exception)
            {
                return; // the listener was closed
            }
            AsySocket acceptedSocket = new AsySocket(accepted, context);
            Raise(delegate { if (OnAccept != null) OnAccept(acceptedSocket); });
        }

        private void Raise(SendOrPostCallback raise)
        {
            if (context == null) raise(null);
            else context.Post(raise, null);
        }

        /// <summary>
        /// Receives in the background and raises OnStringDataAccept for every text ended by
        /// EndChar, until the connection closes.
        /// </summary>
        public void BeginAcceptData()
        {
            StateObject state = new StateObject();
            state.workSocket = socket;
            Receive(state);
        }

        private void Receive(StateObject state)
        {
            try
            {
                state.workSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None, ReceiveCallback, state);
            }
            catch (Exception e)
            {
                Closed(e.Message);
            }
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            StateObject state = (StateObject)ar.AsyncState;
            int read;
            try
            {
                read = state.workSocket.EndReceive(ar);
            }
            catch (Exception e)
            {
                Closed(e.Message);
                return;
            }
            if (read == 0)
            {
                Closed("对方关闭了连接");
                return;
            }
            char[] chars = new char[decoder.GetCharCount(state.buffer, 0, read)];
            decoder.GetChars(state.buffer, 0, read, chars, 0);
            state.sb.Append(chars);
            string text = state.sb.ToString();
            int end;
            while ((end = text.IndexOf(EndChar, StringComparison.Ordinal)) >= 0)
            {
                string received = text.Substring(0, end);
                Raise(delegate { if (OnStringDataAccept != null) OnStringDataAccept(ID, received); });
                text = text.Substring(end + EndChar.Length);
            }
            state.sb.Length = 0;
            state.sb.Append(text);
            Receive(state);
        }

        private void Closed(string message)
        {
            CloseSocket();
            Raise(delegate { if (OnClosed != null) OnClosed(ID, message); });
        }

        /// <summary>
        /// Sends text without waiting.
        /// </summary>
        public void ASend(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            socket.BeginSend(data, 0, data.Length, SocketFlags.None, SendCallback, socket);
        }

        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                ((Socket)ar.AsyncState).EndSend(ar);
            }
            catch (Exception e)
            {
                Console.WriteLine(ID + " 发送失败:" + e.Message);
            }
        }

        /// <summary>
        /// Sends the first size bytes of data; throws SocketException once the other side is gone.
        /// </summary>
        public void Send(byte[] data, int size)
        {
            Socket s = socket;
            if (s == null) throw new SocketException((int)SocketError.NotConnected);
            s.Send(data, 0, size, SocketFlags.None);
        }

        public void CloseSocket()
        {
            Socket s = Interlocked.Exchange(ref socket, null);
            if (s == null) return;
            try
            {
                s.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
                // a listener is not connected
            }
            s.Close();
        }

        /// <summary>
        /// Stops the listener.
        /// </summary>
        public void Close()
        {
            CloseSocket();
        }
    }
}
