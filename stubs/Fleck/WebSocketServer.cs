// Stand-in for the Fleck WebSocket server (Fleck is not served by the package registry here).
// It holds only the members that SeldaVex.WebSocketEFTListener calls and hands the real work on
// to websocket-sharp (WebSocketSharp-netstandard).
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Fleck
{
    public class WebSocketException : Exception
    {
        public WebSocketException(string message) : base(message) { }
    }

    public class WebSocketConnectionInfo
    {
        public string ClientIpAddress { get; set; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<Exception> OnError { get; set; }
        Action<string> OnMessage { get; set; }
        bool IsAvailable { get; }
        WebSocketConnectionInfo ConnectionInfo { get; }
        Task Send(string message);
        Task SendPing(byte[] message);
        void Close(int code);
    }

    /// <summary>
    /// Listens on the ws://address:port of its location and hands each connection to the
    /// configuration given to Start, then raises its OnOpen, OnMessage, OnError and OnClose.
    /// </summary>
    public class WebSocketServer : IDisposable
    {
        WebSocketSharp.Server.WebSocketServer server;

        public WebSocketServer(string location)
        {
            Location = location;
        }

        public string Location { get; private set; }

        /// <summary>
        /// Kept for the callers; websocket-sharp keeps listening after a failed accept by itself.
        /// </summary>
        public bool RestartAfterListenError { get; set; }

        public void Start(Action<IWebSocketConnection> config)
        {
            Uri uri = new Uri(Location);
            server = new WebSocketSharp.Server.WebSocketServer(IPAddress.Parse(uri.Host), uri.Port);
            server.AddWebSocketService<Behavior>("/", behavior => behavior.config = config);
            server.Start();
        }

        public void Dispose()
        {
            server?.Stop();
            server = null;
        }

        class Behavior : WebSocketSharp.Server.WebSocketBehavior
        {
            internal Action<IWebSocketConnection> config;
            Connection connection;

            protected override void OnOpen()
            {
                connection = new Connection(this);
                config(connection);
                connection.OnOpen?.Invoke();
            }

            protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
            {
                connection.OnMessage?.Invoke(e.Data);
            }

            protected override void OnError(WebSocketSharp.ErrorEventArgs e)
            {
                connection?.OnError?.Invoke(e.Exception ?? new WebSocketException(e.Message));
            }

            protected override void OnClose(WebSocketSharp.CloseEventArgs e)
            {
                connection?.OnClose?.Invoke();
            }

            internal WebSocketSharp.WebSocket Socket => Context.WebSocket;

            internal string ClientIpAddress => Context.UserEndPoint.Address.ToString();
        }

        class Connection : IWebSocketConnection
        {
            readonly Behavior behavior;

            public Connection(Behavior behavior)
            {
                this.behavior = behavior;
                ConnectionInfo = new WebSocketConnectionInfo { ClientIpAddress = behavior.ClientIpAddress };
            }

            public Action OnOpen { get; set; }
            public Action OnClose { get; set; }
            public Action<Exception> OnError { get; set; }
            public Action<string> OnMessage { get; set; }
            public WebSocketConnectionInfo ConnectionInfo { get; private set; }

            public bool IsAvailable => behavior.Socket.ReadyState == WebSocketSharp.WebSocketState.Open;

            public Task Send(string message)
            {
                behavior.Socket.Send(message);
                return Task.FromResult(true);
            }

            /// <summary>
            /// This stub sends the bytes as UTF-8 text and waits for the pong, failing the task
            /// without one; Fleck only sends the ping frame.
            /// </summary>
            public Task SendPing(byte[] message)
            {
                return Task.Run(() =>
                {
                    if (!behavior.Socket.Ping(Encoding.UTF8.GetString(message)))
                    {
                        throw new WebSocketException("No answer to ping");
                    }
                });
            }

            public void Close(int code)
            {
                behavior.Socket.Close((ushort)code);
            }
        }
    }
}
