/*
 * Static username and password shared by all callers, null until assigned.
 */
namespace Visionary
{
    public static class VisionCore
    {
        public static string Username { get; set; }

        public static string Password { get; set; }
    }
}
