/*
 * Stand-in for the HockeyApp crash-report client. The service can't be reached from here, so the
 * client only keeps the contact details it is given, as the real one attaches them to reports.
 */
namespace HockeyApp
{
    public class HockeyClient
    {
        private static readonly HockeyClient Instance = new HockeyClient();

        public static HockeyClient Current
        {
            get { return Instance; }
        }

        public string UserId { get; private set; }
        public string ContactInfo { get; private set; }

        public void UpdateContactInfo(string userId, string contactInfo)
        {
            UserId = userId;
            ContactInfo = contactInfo;
        }
    }
}
