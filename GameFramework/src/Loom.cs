using System;
using System.Threading;

namespace LM
{
    public static class Loom
    {
        /// <summary>
        /// Runs the action on a new background thread.
        /// </summary>
        public static Thread StartSingleThread(Action action)
        {
            var thread = new Thread(() => action()) { IsBackground = true };
            thread.Start();
            return thread;
        }
    }
}
