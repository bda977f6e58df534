/*
 * Lets one long-running operation run at a time across the whole application. TryAcquire hands out
 * a lease while nothing else holds one and returns null otherwise; disposing the lease frees the
 * slot again. IsBusy reports whether a lease is currently held.
 */
using System;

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

                current = new OperationLease();
                return current;
            }
        }

        public sealed class OperationLease : IDisposable
        {
            internal OperationLease()
            {
            }

            /// <summary>
            /// Releases the slot only while this lease holds it, so a second Dispose leaves a
            /// later lease in place.
            /// </summary>
            public void Dispose()
            {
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
