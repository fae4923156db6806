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
        public async Task A_destination_is_locked_once_at_a_time_and_requests_are_granted_in_order()
        {
            var first = await Lock("020000000C01").WaitAsync(Wait);
            (await Lock("020000000C02").WaitAsync(Wait)).Dispose();

            // A request behind a waiting one waits too, even for a free destination.
            var second = Lock("020000000C01");
            var third = Lock("020000000C02");
            Assert.False(second.IsCompleted);
            Assert.False(third.IsCompleted);

            first.Dispose();
            var secondLock = await second.WaitAsync(Wait);
            Assert.False(third.IsCompleted);
            secondLock.Dispose();
            (await third.WaitAsync(Wait)).Dispose();
        }

        [Fact]
        public async Task A_broadcast_waits_for_singlecasts_and_admits_only_unlocked_addresses()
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
        public async Task A_canceled_request_does_not_hold_up_the_next_one()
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
        public void Removing_a_lock_that_is_not_held_throws()
        {
            Assert.Throws<InvalidOperationException>(() => NetworkAdapterAccess.RemoveLock(AtLoopbackFixture.LoopbackAdapter, PhysicalAddress.Parse("020000000C07")));
        }
    }
}
