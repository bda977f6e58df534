/*
 * Lets one long-running operation run at a time across the whole application. TryAcquire hands out
 * a lease while nothing else holds one and returns null otherwise; disposing the lease frees the
 * slot again. IsBusy reports whether a lease is currently held.
 */
using System;
using System.Threading;

namespace ValsaNex.Services
{
    public static class GlobalOperationManager
    {
        private static readonly object sync = new();
        private static OperationLease? current;

        public static bool IsBusy
        {
            get
            {
                lock (sync)
                {
                    return current is not null;
                }
            }
        }

        public static OperationLease? TryAcquire(string name)
        {
            lock (sync)
            {
                if (current is not null)
                {
                    return null;
                }

                current = new OperationLease(name);
                return current;
            }
        }

        public sealed class OperationLease : IDisposable
        {
            private int disposed;

            internal OperationLease(string name)
            {
                Name = name;
            }

            public string Name { get; }

            /// <summary>
            /// Releases the slot once; a second Dispose does nothing.
            /// </summary>
            public void Dispose()
            {
                if (Interlocked.Exchange(ref disposed, 1) != 0)
                {
                    return;
                }

                lock (sync)
                {
                    if (ReferenceEquals(current, this))
                    {
                        current = null;
                    }
                }
            }
        }
    }
}
