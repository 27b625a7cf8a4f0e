/*
 * Connects a WebSocket through an HTTP proxy with the CONNECT method.
 */
using System.Net;
using SuperSocket.ClientEngine.Proxy;

namespace Desktop
{
    class WebSocketProxyConnector : HttpConnectProxy
    {
        public WebSocketProxyConnector(EndPoint proxyEndPoint)
            : base(proxyEndPoint)
        {
        }
    }
}
