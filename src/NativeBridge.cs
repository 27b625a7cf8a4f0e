/*
 * The page's native bridge lies outside this program; only its link-opening callback type is
 * shared with the browser handlers.
 */
namespace Desktop
{
    class NativeBridge
    {
        public delegate void OpenLink(string url);
    }
}
