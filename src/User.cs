/*
 * A signed-in account as the sign-in page hands it over; saved as XML with the other accounts.
 */
namespace Desktop
{
    public class User
    {
        /// <summary>
        /// Leaves every string property null and both flags false until the setters fill them, so
        /// an account can be built empty and filled in afterwards.
        /// </summary>
        public User()
        {
        }

        public User(string userId, string authToken, string desktopFolderId, string webSocketUrl,
            string notifyWebSocketUrl, bool employee, bool tester)
        {
            UserId = userId;
            AuthToken = authToken;
            DesktopFolderId = desktopFolderId;
            WebSocketUrl = webSocketUrl;
            NotifyWebSocketUrl = notifyWebSocketUrl;
            Employee = employee;
            Tester = tester;
        }

        public string UserId { get; set; }
        public string AuthToken { get; set; }
        public string DesktopFolderId { get; set; }
        /// <summary>
        /// Syncer opens its WebSocket at this URL and sends AuthToken along with it.
        /// </summary>
        public string WebSocketUrl { get; set; }
        public string NotifyWebSocketUrl { get; set; }
        public bool Employee { get; set; }
        public bool Tester { get; set; }
    }
}
