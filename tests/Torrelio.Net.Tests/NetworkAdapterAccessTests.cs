using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Torrelio.Net.At;
using Xunit;

namespace Torrelio.Net.Tests
{
    /// <summary>
    /// The order in which locks on the loopback adapter are granted, and when it is busy. Each
    /// granted lock opens the adapter, so these run with the other tests on lo.
    /// </summary>
    [Collection(AtLoopbackCollection.Name)]
    public class NetworkAdapterAccessTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        private static Task<NetworkAdapterLock> Lock(string mac, CancellationToken token = default)
            => NetworkAdapterAccess.CreateNetworkAdapterLockAsync(AtLoopbackFixture.LoopbackAdapter, PhysicalAddress.Parse(mac), token);

        [Fact]
        public async Task CreateNetworkAdapterLockAsync_SameDestination_IsLockedOnceAtATimeAndRequestsAreGrantedInOrder()
        {
            var first = await Lock("020000000C01").WaitAsync(Wait);
            (await Lock("020000000C02").WaitAsync(Wait)).Dispose();

            // A request behind a waiting one waits too, even for a free destination.
            var second = Lock("020000000C01");
            var third = Lock("020000000C02");
            Assert.False(second.IsCompleted);
            Assert.False(third.IsCompleted);

            // One release grants every request at the head that can go.
            first.Dispose();
            var secondLock = await second.WaitAsync(Wait);
            (await third.WaitAsync(Wait)).Dispose();
            secondLock.Dispose();
        }

        [Fact]
        public async Task CreateNetworkAdapterLockAsync_Broadcast_WaitsForSinglecastsAndAdmitsOnlyUnlockedAddresses()
        {
            var single = await Lock("020000000C03").WaitAsync(Wait);
            var broadcastRequest = Lock("FFFFFFFFFFFF");
            Assert.False(broadcastRequest.IsCompleted);
            single.Dispose();

            using (await broadcastRequest.WaitAsync(Wait))
            {
                await Assert.ThrowsAsync<NetworkAdapterBusyException>(() => Lock("020000000C04"));
                NetworkAdapterAccess.UnlockAddressForSinglecastCommands(AtLoopbackFixture.LoopbackAdapter, PhysicalAddress.Parse("020000000C04"));
                (await Lock("020000000C04").WaitAsync(Wait)).Dispose();
            }

            // The unlocked addresses belonged to that broadcast only.
            using (await Lock("FFFFFFFFFFFF").WaitAsync(Wait))
            {
                await Assert.ThrowsAsync<NetworkAdapterBusyException>(() => Lock("020000000C04"));
            }
        }

        [Fact]
        public async Task CreateNetworkAdapterLockAsync_CanceledRequest_DoesNotHoldUpTheNextOne()
        {
            var first = await Lock("020000000C05").WaitAsync(Wait);
            using (var cancellation = new CancellationTokenSource())
            {
                var canceled = Lock("020000000C05", cancellation.Token);
                var behind = Lock("020000000C06");
                cancellation.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => canceled);
                Assert.False(behind.IsCompleted);

                first.Dispose();
                (await behind.WaitAsync(Wait)).Dispose();
            }
        }

        [Fact]
        public void RemoveLock_LockTakenOnAThreadWithASynchronizationContext_DoesNotWaitForThatThread()
        {
            // Like a UI thread that waits for the removal, the context runs nothing posted to it.
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BlockedContext());
                Lock("020000000C08").Result.Dispose();
            }) { IsBackground = true };
            thread.Start();
            Assert.True(thread.Join(Wait));
        }

        private sealed class BlockedContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) { }
        }

        [Fact]
        public void RemoveLock_LockNotHeld_ThrowsInvalidOperationException()
        {
            Assert.Throws<InvalidOperationException>(() => NetworkAdapterAccess.RemoveLock(AtLoopbackFixture.LoopbackAdapter, PhysicalAddress.Parse("020000000C07")));
        }
    }
}
