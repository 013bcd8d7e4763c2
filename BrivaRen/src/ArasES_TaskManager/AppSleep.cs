/*
 * Blocks the calling thread for whole seconds; Program waits between rounds with it.
 */
using System.Threading;

namespace ArasES_TaskManager
{
    public static class AppSleep
    {
        public static void ForSeconds(int iSeconds)
        {
            Thread.Sleep(iSeconds * 1000);
        }
    }
}
