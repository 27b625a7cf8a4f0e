/*
 * Native declarations shared by the custom window code: the point structure FormStyle takes and
 * the private window messages the hidden window answers.
 */
namespace Desktop
{
    public static class Win32
    {
        private const int WM_APP = 0x8000;

        public const int WM_ACTIVATE_QUIP = WM_APP + 1;
        public const int WM_EXIT_QUIP = WM_APP + 2;
        public const int WM_CRASH_QUIP = WM_APP + 3;

        public struct POINT
        {
            public int x;
            public int y;
        }
    }
}
