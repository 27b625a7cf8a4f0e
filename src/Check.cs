/*
 * Assertion helpers that throw a plain Exception when a condition fails, together with a record of
 * which thread is the main one.
 */
using System;
using System.Threading;

namespace Desktop
{
    class Check
    {
        static readonly object Lock = new object();
        private static ThreadLocal<bool> _mainThread;

        /// <summary>
        /// Call this once from the main thread before MainThread or NotMainThread is used. The
        /// thread-local value is true only on the calling thread, and a second call throws.
        /// </summary>
        internal static void SetMainThread()
        {
            lock (Lock)
            {
                if (_mainThread != null)
                    throw new Exception("Main thread already set.");
                _mainThread = new ThreadLocal<bool>(() => false) {Value = true};
            }
        }

        public static void True(bool expression)
        {
            if (!expression) throw new Exception();
        }

        public static void NotNull(object obj)
        {
            if (obj == null) throw new Exception();
        }

        public static void MainThread()
        {
            if (!_mainThread.Value) throw new Exception();
        }

        public static void NotMainThread()
        {
            if (_mainThread.Value) throw new Exception();
        }
    }
}
