/*
 * Keeps one WebSocket4Net connection with bearer and device-version headers, sending through the
 * system proxy when one applies. Socket and timer events arrive on other threads and are
 * marshalled to the application dispatcher, where all state changes happen. Each handler compares
 * the sender with _socket so events from a replaced socket are ignored. While the socket is open a
 * heartbeat sends an empty frame every 30 s; after a close a reconnect is tried 20 s later unless
 * Disconnect paused the controller.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Timers;
using SuperSocket.ClientEngine;
using WebSocket4Net;

namespace Desktop
{
    public delegate void WebSocketMessageDelegate(WebSocketController websocket, byte[] message);
    public delegate void WebSocketConnectionDelegate(WebSocketController websocket, bool connected);

    public class WebSocketController
    {
        private const int ReconnectPeriodMs = 20 * 1000;
        private const int HeartbeatPeriodMs = 30 * 1000;

        public WebSocketMessageDelegate MessageDelegate;
        public WebSocketConnectionDelegate ConnectionDelegate;

        /// <summary>
        /// System.Timers timers fire on pool threads, which is why their handlers hop to the
        /// dispatcher.
        /// </summary>
        private Timer _reconnectTimer;
        private Timer _heartbeatTimer;
        /// <summary>
        /// The current socket; null after a disconnect, and OpenSocket requires it to be null.
        /// </summary>
        private WebSocket _socket;

        private readonly string _url;
        private readonly List<KeyValuePair<string, string>> _headers;
        /// <summary>
        /// Set by Disconnect and cleared by Connect; while set, no reconnect is scheduled or
        /// performed.
        /// </summary>
        private bool _paused;

        public WebSocketController(string url, string authToken, string deviceVersion)
        {
            _url = url;
            _headers = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Authorization", string.Format("Bearer {0}", authToken)),
                new KeyValuePair<string, string>("X-Jaltetra-Device-Version", deviceVersion)
            };
        }

        private void OpenSocket()
        {
            Check.True(_socket == null);
            Check.True(!_paused);
            _socket = new WebSocket(_url, string.Empty, null, _headers,
                                    String.Empty, String.Empty, WebSocketVersion.None, null);
            ConfigureProxy(_socket, _url);
            // Handlers are attached before Open so the first events are not missed.
            _socket.Opened += OnOpened;
            _socket.DataReceived += OnDataReceived;
            _socket.Error += OnError;
            _socket.Closed += OnClosed;
            _socket.Open();
        }

        private static void ConfigureProxy(WebSocket socket, string url)
        {
            if (WebRequest.DefaultWebProxy == null) return;

            Check.True(url.StartsWith("ws:") || url.StartsWith("wss:"));
            var httpUrl = new Uri("http" + url.Substring(2));
            var proxyUri = WebRequest.DefaultWebProxy.GetProxy(httpUrl);
            if (httpUrl.Equals(proxyUri)) return;

            var proxyEndPoint = new DnsEndPoint(proxyUri.Host, proxyUri.Port);
            socket.Proxy = new WebSocketProxyConnector(proxyEndPoint);
        }

        private static bool IsOpenOrOpening(WebSocket socket)
        {
            return socket != null &&
                (socket.State == WebSocketState.Open || socket.State == WebSocketState.Connecting);
        }

        /// <summary>
        /// Reads _socket on the dispatcher, then sends on a pool thread using that captured
        /// reference; a message is silently dropped if that socket is not open.
        /// </summary>
        public void Send(byte[] message)
        {
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                var socket = _socket;
                Task.Run(() =>
                {
                    // Outside main thread; may be concurrent with close and self destruct etc.
                    if (socket != null && socket.State == WebSocketState.Open)
                    {
                        socket.Send(message, 0, message.Length);
                    }
                });
            });
        }

        private void OnOpened(object sender, EventArgs args)
        {
            Logging.Info("WEBSOCKET Connected to " + _url);
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                if (sender != _socket)
                {
                    return; // Lingering old instance
                }
                StartHeartbeat();
                if (ConnectionDelegate != null)
                {
                    ConnectionDelegate.Invoke(this, true);
                }
            });
        }

        /// <summary>
        /// Only binary frames arrive through DataReceived; data from a replaced or already closed
        /// socket is discarded.
        /// </summary>
        private void OnDataReceived(object sender, DataReceivedEventArgs args)
        {
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                if (sender != _socket)
                {
                    return; // Lingering old instance
                }
                if (!IsOpenOrOpening(_socket))
                {
                    return; // Already closed
                }
                if (MessageDelegate != null)
                {
                    MessageDelegate.Invoke(this, args.Data);
                }
            });
        }

        /// <summary>
        /// Errors are only logged; reconnecting is driven solely by the Closed event.
        /// </summary>
        private void OnError(object sender, ErrorEventArgs e)
        {
            Logging.Info("WEBSOCKET Failed " + _url + ": " + e.Exception.Message);
        }

        private void OnClosed(object sender, EventArgs args)
        {
            Logging.Info("WEBSOCKET Closed " + _url);
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                // Unlike the other handlers, this also proceeds when _socket is null, so closing a
                // socket that DoDisconnect just dropped still stops the heartbeat and reports the
                // disconnection.
                if (sender != _socket && _socket != null)
                {
                    return;  // Lingering old instance
                }
                StopHeartbeat();
                if (ConnectionDelegate != null)
                {
                    ConnectionDelegate.Invoke(this, false);
                }
                // Any pending reconnect timer is stopped first, so at most one is ever scheduled.
                if (_reconnectTimer != null)
                {
                    _reconnectTimer.Stop();
                }
                if (!_paused)
                {
                    Logging.Info("WEBSOCKET Attempting reconnect in " + ReconnectPeriodMs + "ms.");
                    _reconnectTimer = new Timer(ReconnectPeriodMs);
                    _reconnectTimer.Elapsed += Reconnect;
                    _reconnectTimer.Enabled = true;
                }
            });
        }

        /// <summary>
        /// Each beat replaces the timer that just fired and sends an empty text frame.
        /// </summary>
        private void Heartbeat(object sender, ElapsedEventArgs e)
        {
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                if (IsOpenOrOpening(_socket))
                {
                    Logging.Info("WEBSOCKET Heartbeat " + _url);
                    StartHeartbeat();
                    _socket.Send("");
                }
            });
        }

        /// <summary>
        /// Stops any previous timer first, so only one heartbeat timer runs at a time.
        /// </summary>
        private void StartHeartbeat()
        {
            Check.MainThread();
            StopHeartbeat();
            _heartbeatTimer = new Timer(HeartbeatPeriodMs);
            _heartbeatTimer.Elapsed += Heartbeat;
            _heartbeatTimer.Enabled = true;
        }

        private void StopHeartbeat()
        {
            Check.MainThread();
            if (_heartbeatTimer != null)
            {
                _heartbeatTimer.Stop();
                _heartbeatTimer = null;
            }
        }

        /// <summary>
        /// Does nothing if paused or if a socket is already open or connecting.
        /// </summary>
        private void Reconnect(object sender, ElapsedEventArgs e)
        {
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                if (_reconnectTimer != null)
                {
                    _reconnectTimer.Stop();
                    _reconnectTimer = null;
                }
                if (_paused)
                {
                    return;
                }
                if (!IsOpenOrOpening(_socket))
                {
                    DoConnect();
                }
            });
        }

        /// <summary>
        /// The flag is cleared first because OpenSocket requires not being paused.
        /// </summary>
        public void Connect()
        {
            _paused = false;
            DoConnect();
        }

        /// <summary>
        /// DoDisconnect runs before OpenSocket to drop a closed socket reference, which satisfies
        /// OpenSocket's requirement that _socket is null.
        /// </summary>
        private void DoConnect()
        {
            Check.MainThread();
            if (_reconnectTimer != null)
            {
                _reconnectTimer.Stop();
                _reconnectTimer = null;
            }
            if (!IsOpenOrOpening(_socket))
            {
                DoDisconnect();
                Logging.Info("WEBSOCKET Connecting to " + _url);
                OpenSocket();
            }
        }

        /// <summary>
        /// Pausing before closing keeps OnClosed from scheduling a reconnect.
        /// </summary>
        public void Disconnect()
        {
            _paused = true;
            DoDisconnect();
        }

        /// <summary>
        /// Always nulls _socket, even when it was already closed.
        /// </summary>
        private void DoDisconnect()
        {
            Check.MainThread();
            if (IsOpenOrOpening(_socket))
            {
                Logging.Info("WEBSOCKET Disconnecting from " + _url);
                _socket.Close();
            }
            _socket = null;
        }
    }
}
