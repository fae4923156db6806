using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Torrelio.Net.At
{
    /// <summary>
    /// Implements access to exclusively lock a <see cref="NetworkAdapter"/> for consumers like <see cref="AtModule"/>.
    /// The instance of this class represents the access to the underlying network adapter.
    /// </summary>
    internal class NetworkAdapterAccess
    {
        /// <summary>
        /// One lock manager per adapter, created on first use and kept for the life of the process,
        /// so every caller of the same adapter shares one queue and one set of locks.
        /// </summary>
        private static readonly ConcurrentDictionary<NetworkAdapter, NetworkAdapterLockManager> _networkAdapterLockManagers
            = new ConcurrentDictionary<NetworkAdapter, NetworkAdapterLockManager>();

        /// <summary>
        /// Completes only when the lock is granted, faults with NetworkAdapterBusyException when a
        /// broadcast holds the adapter and the address was not unlocked, and is canceled through
        /// the token while still queued.
        /// </summary>
        public static async Task<NetworkAdapterLock> CreateNetworkAdapterLockAsync(NetworkAdapter networkAdapter, PhysicalAddress destination, CancellationToken cancellationToken)
        {
            if (networkAdapter == null) throw new ArgumentNullException(nameof(networkAdapter));
            if (destination == null) throw new ArgumentNullException(nameof(destination));

            return await _networkAdapterLockManagers.GetOrAdd(networkAdapter, adapter => new NetworkAdapterLockManager(adapter)).CreateNetworkAdapterLockAsync(destination, cancellationToken);
        }

        public static void RemoveLock(NetworkAdapter networkAdapter, PhysicalAddress destination)
        {
            if (networkAdapter == null) throw new ArgumentNullException(nameof(networkAdapter));
            if (destination == null) throw new ArgumentNullException(nameof(destination));

            // GetOrAdd here means removing a lock on an adapter never locked creates a fresh
            // manager, which then throws InvalidOperationException because it holds no lock.
            _networkAdapterLockManagers.GetOrAdd(networkAdapter, adapter => new NetworkAdapterLockManager(adapter)).RemoveLock(destination);
        }

        public static void UnlockAddressForSinglecastCommands(NetworkAdapter networkAdapter, PhysicalAddress destination)
        {
            if (networkAdapter == null) throw new ArgumentNullException(nameof(networkAdapter));
            if (destination == null) throw new ArgumentNullException(nameof(destination));

            // Has no effect unless a broadcast lock is currently held on this adapter.
            _networkAdapterLockManagers.GetOrAdd(networkAdapter, adapter => new NetworkAdapterLockManager(adapter)).UnlockAddressForSinglecastCommands(destination);
        }

        private class NetworkAdapterLockManager
        {
            private readonly NetworkAdapter _networkAdapter;

            private object _instanceLock = new object();

            /// <summary>
            /// Stores all requests for locking requests that need to wait.
            /// This queue has to be synchronized with <see cref="_instanceLock"/>.
            /// </summary>
            private readonly Queue<(TaskCompletionSource<NetworkAdapterLock> Tcs, PhysicalAddress Destination)>
                _queueForLockRequests = new Queue<(TaskCompletionSource<NetworkAdapterLock>, PhysicalAddress)>();

            private NetworkAdapterLock _broadcastLock;

            private readonly List<NetworkAdapterLock> _acquiredSinglecastLocks = new List<NetworkAdapterLock>();

            private readonly ISet<PhysicalAddress> _unlockedSinglecastAddresses = new HashSet<PhysicalAddress>();

            public NetworkAdapterLockManager(NetworkAdapter networkAdapter)
            {
                _networkAdapter = networkAdapter ?? throw new ArgumentNullException(nameof(networkAdapter));
            }

            /// <summary>
            /// Grants or fails queued requests strictly in queue order until the head has to wait,
            /// so a blocked head request also blocks every request behind it.
            /// </summary>
            void LockIfUnlocked()
            {
                lock (_instanceLock)
                {
                    // Canceled requests are dropped here rather than when canceled, so they never
                    // hold up the requests behind them.
                    while (_queueForLockRequests.Any() && _queueForLockRequests.Peek().Tcs.Task.IsCanceled) { _queueForLockRequests.Dequeue(); }

                    bool nextRequestExists = _queueForLockRequests.Any();
                    if (!nextRequestExists) return;

                    var (nextTcs, nextDestination) = _queueForLockRequests.Peek();
                    if (nextDestination.Equals(NetworkAdapter.BroadcastAddress))
                    {
                        // A broadcast waits until no other broadcast and no singlecast lock is
                        // held.
                        if (_broadcastLock != null) return;

                        bool singlecastRunning = _acquiredSinglecastLocks.Any();
                        if (singlecastRunning) return;

                        _ = _queueForLockRequests.Dequeue();
                        _broadcastLock = new NetworkAdapterLock(_networkAdapter, nextDestination);
                        _networkAdapter.BeginCommunication();
                        nextTcs.SetResult(_broadcastLock);
                        LockIfUnlocked();
                        return;
                    }

                    bool exclusiveSinglecastLockExists = _acquiredSinglecastLocks.Any(item => item.Destination.Equals(nextDestination));
                    // Only one lock per destination address, so a second request for the same
                    // address waits at the head of the queue until the first is removed.
                    if (exclusiveSinglecastLockExists) return;

                    bool broadcastRunning = _broadcastLock != null;
                    bool destinationAddressUnlockedForSinglecast = _unlockedSinglecastAddresses.Contains(nextDestination);
                    // During a broadcast, a singlecast request to an address not unlocked fails at
                    // once instead of waiting.
                    if (broadcastRunning && !destinationAddressUnlockedForSinglecast)
                    {
                        _ = _queueForLockRequests.Dequeue();
                        nextTcs.SetException(new NetworkAdapterBusyException($"The address {nextDestination} was not unlocked for singlecasting on adapter {_networkAdapter}."));
                        LockIfUnlocked();
                        return;
                    }

                    // Reached either with no broadcast running or with the address unlocked for
                    // the running broadcast.
                    _ = _queueForLockRequests.Dequeue();

                    var exclusiveSinglecastLock = new NetworkAdapterLock(_networkAdapter, nextDestination);
                    _acquiredSinglecastLocks.Add(exclusiveSinglecastLock);
                    // Every granted lock calls BeginCommunication once, matched by one
                    // EndCommunication in RemoveLock.
                    _networkAdapter.BeginCommunication();
                    nextTcs.SetResult(exclusiveSinglecastLock);
                    LockIfUnlocked();
                }
            }

            public async Task<NetworkAdapterLock> CreateNetworkAdapterLockAsync(PhysicalAddress destination, CancellationToken cancellationToken)
            {
                if (destination == null) throw new ArgumentNullException(nameof(destination));

                // Continuations run off the instance lock, so disposing the registration never
                // waits for a callback that waits for the lock.
                var requestTcs = new TaskCompletionSource<NetworkAdapterLock>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Cancellation takes the instance lock so it cannot race with LockIfUnlocked
                // completing the same request; TrySetCanceled leaves an already granted lock
                // untouched. The registration is removed once the request is done.
                using var registration = cancellationToken.Register(tcsAsObject =>
                {
                    var tcs = (TaskCompletionSource<NetworkAdapterLock>)tcsAsObject;
                    lock (_instanceLock) { _ = tcs.TrySetCanceled(); }
                }, requestTcs);

                lock (_instanceLock)
                {
                    _queueForLockRequests.Enqueue((requestTcs, destination));
                }

                // Runs outside the enqueue lock because it takes the lock itself; with other
                // requests ahead, the new one waits for a later RemoveLock.
                LockIfUnlocked();
                return await requestTcs.Task;
            }

            public void RemoveLock(PhysicalAddress destination)
            {
                if (destination == null) throw new ArgumentNullException(nameof(destination));

                bool removalSuccessful = false;
                lock (_instanceLock)
                {
                    // A broadcast lock is matched by its destination, the broadcast address; any
                    // other address is looked up among the singlecast locks.
                    bool broadcastDestinationRemoved = destination.Equals(_broadcastLock?.Destination);
                    if (broadcastDestinationRemoved)
                    {
                        _networkAdapter.EndCommunication();
                        _broadcastLock = null;
                        // Unlocked addresses only apply to the broadcast that was running, so the
                        // next broadcast starts with none.
                        _unlockedSinglecastAddresses.Clear();
                        removalSuccessful = true;
                    }
                    else
                    {
                        var exclusiveSinglecastLock = _acquiredSinglecastLocks.FirstOrDefault(item => item.Destination.Equals(destination));
                        if (exclusiveSinglecastLock != null)
                        {
                            _networkAdapter.EndCommunication();
                            _ = _acquiredSinglecastLocks.Remove(exclusiveSinglecastLock);
                            removalSuccessful = true;
                        }
                    }
                }

                // Thrown after the instance lock is released; no state has changed in this case.
                if (!removalSuccessful) throw new InvalidOperationException($"There was no lock for {destination} on adapter {_networkAdapter.GetDeviceName()}.");

                // Releasing a lock may let the queue head proceed, for example a broadcast waiting
                // for the last singlecast lock.
                LockIfUnlocked();
            }

            public void UnlockAddressForSinglecastCommands(PhysicalAddress destination)
            {
                if (destination == null) throw new ArgumentNullException(nameof(destination));

                lock (_instanceLock)
                {
                    bool broadcastLocked = _broadcastLock != null;
                    if (!broadcastLocked) return;

                    _ = _unlockedSinglecastAddresses.Add(destination);
                }
            }
        }

        /* Singlecast commands may run concurrently of a broadcast commands
         * 
         * RETRY: CASE A: There is a running broadcast command (_broadcastLock is not null)
         *  CASE 1: No overlapping singlecast command (no entry in _acquiredSinglecastLocks) -> succeed
         *  CASE 2: Overlapping singlecast command exists in the same thread (entry in _acquiredSinglecastLocks)
         *      -> potenzially infinite loop of nested singlecast commands -> too hard to distinguish
         *  CASE 3: Overlapping singlecast command exists in another thread (entry in _acquiredSinglecastLocks) -> wait and retry
         *  ---------------------
         *  CASE 4: The destination was unlocked for the running broadcast (indicated by _unlockedSinglecastAddresses) -> succeed
         *  CASE 5: The destination was NOT unlocked for the running broadcast (missing entry in _unlockedSinglecastAddresses) -> Fail immediately
         *  
         * CASE B: There currently is no locking broadcast command
         *  -> the same as with broadcast
         * 
        */
    }
}
