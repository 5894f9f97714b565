/*
 * Stand-in for the sign-in service's keep-alive, which is not rebuilt: there is no server to
 * report to, so starting and stopping it do nothing.
 */
namespace NorlaTro.Services
{
    public static class HeartbeatService
    {
        public static void StartIfNeeded()
        {
        }

        public static void Stop()
        {
        }
    }
}
