using System;
using System.Threading;
using System.Threading.Tasks;
using Torrelio.Net.Module;

/********
In our concept for commands and messages, a command expects a reponse in following syntax:
	{0}	Command
	{2}	CommandResult
Each message expects that concept too
In some cases we can have following syntax
	{1}	CommandResult
That' why we try to filter messages with following concept (without using \r\n)
	{0}		NOT "Command"
And last but not least we can execute new commands without getting the "OK"
We need a timeout to avoid connections with a gateway without AT-support 

In conclusion this is a not a completly failsafe module.
It depends which gateways are in the network.
*/

namespace Torrelio.Net.At
{
    internal class AtBroadcastClient : AtBaseClient
    {
        public AtBroadcastClient(NetworkAdapter networkAdapter) : base(networkAdapter)
        {
        }

        /// <summary>
        /// Addresses every module on the segment at once. Replies from all sources are gathered
        /// into one AtMessages keyed by sender MAC.
        /// </summary>
        public async Task<(ModuleOperationResult, AtMessages)> SendCommand(string command,
            TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(command))
                throw new ArgumentException("Must not be null, empty or contain only whitespace.", nameof(command));
            if (timeout < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(timeout));

            // Passes the BroadcastAddress instance itself because AtMessages detects a broadcast
            // with ReferenceEquals. An equal but separate PhysicalAddress would be treated as a
            // unicast, and replies from other sources would then throw.
            return await SendCommandReceiveResponse(NetworkAdapter.BroadcastAddress, command, timeout, cancellationToken,
                null).ConfigureAwait(false);
        }
    }
}
