/*
 * Keeps a signed-in window's live connection: opens the user's WebSocket and hands each message
 * and each connection change to the window's page as a script call.
 */
using System;
using CefSharp;

namespace Desktop
{
    class Syncer
    {
        private readonly WebSocketController _webSocket;

        public Syncer(User user, MainWindow window)
        {
            User = user;
            _webSocket = new WebSocketController(user.WebSocketUrl, user.AuthToken,
                DeviceVersion.Instance().GetDeviceVersion());
            _webSocket.MessageDelegate = (webSocket, message) => window.WebView.ExecuteScriptAsync(
                string.Format("onWebSocketMessage('{0}')", Convert.ToBase64String(message)));
            _webSocket.ConnectionDelegate = (webSocket, connected) => window.WebView.ExecuteScriptAsync(
                string.Format("onWebSocketConnection({0})", connected ? "true" : "false"));
            _webSocket.Connect();
        }

        public User User { get; private set; }

        public void Disconnect()
        {
            _webSocket.Disconnect();
        }
    }
}
