/*
 * Stand-in for the sign-in service's keep-alive, which is not rebuilt: there is no server to
 * report to, so it only records whether a signed-in user would be kept alive.
 */
using NorlaTro.Utils;

namespace NorlaTro.Services
{
    public static class HeartbeatService
    {
        private static bool _running;

        public static void StartIfNeeded()
        {
            _running = LoginDataStore.GetLoginData() != null;
        }

        public static void Stop()
        {
            _running = false;
        }
    }
}
