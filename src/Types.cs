/*
 * Declares the login callback and the enums for caption button appearance and update results.
 */
namespace Desktop
{
    public delegate void LoginDelegate(User user);

    public enum CaptionButtonState
    {
        Normal,
        Over,
        Pressed,
        Expanded
    }

    public enum AppUpdateResult
    {
        Running,
        UpToDate,
        Success,
        Error,
        Debug
    }
}
