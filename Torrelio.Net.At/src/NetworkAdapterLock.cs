using System;
using System.Net.NetworkInformation;

namespace Torrelio.Net.At
{
    /// <summary>
    /// A lock granted by <see cref="NetworkAdapterAccess"/> on one adapter for one destination
    /// (a module's MAC or the broadcast address). Disposing it releases the lock.
    /// </summary>
    internal sealed class NetworkAdapterLock : IDisposable
    {
        private readonly NetworkAdapter _networkAdapter;
        private bool _disposed;

        internal NetworkAdapterLock(NetworkAdapter networkAdapter, PhysicalAddress destination)
        {
            _networkAdapter = networkAdapter ?? throw new ArgumentNullException(nameof(networkAdapter));
            Destination = destination ?? throw new ArgumentNullException(nameof(destination));
        }

        /// <summary>
        /// Gets the destination the lock was granted for.
        /// </summary>
        public PhysicalAddress Destination { get; }

        /// <summary>
        /// Releases the lock through <see cref="NetworkAdapterAccess.RemoveLock"/>.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                NetworkAdapterAccess.RemoveLock(_networkAdapter, Destination);
            }
        }
    }
}
