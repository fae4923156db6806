/*
 * Binds the base client to one fixed Destination and returns replies as a list of strings. The
 * timeout-only overload makes a token that fires after the timeout and reports any cancellation as
 * Timeout; the token overload checks its arguments, calls the base send and returns lines only on
 * Success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Torrelio.Net.Module;

namespace Torrelio.Net.At
{
	internal class AtSinglecastClient : AtBaseClient
	{
		public PhysicalAddress Destination { get; }

		public AtSinglecastClient(NetworkAdapter networkAdapter, PhysicalAddress destination)
			: base(networkAdapter) =>
				Destination = destination ?? throw new ArgumentNullException(nameof(destination));

		public async Task<(ModuleOperationResult, IList<string>)> SendCommandReceiveResponse(
			string command,
			TimeSpan timeout,
			NetworkAdapterLock networkAdapterLock)
		{
			try
			{
				// The token fires after the same timeout, so a wait or lock that overruns it
				// surfaces as Timeout through the catch below.
				using (var cts = new CancellationTokenSource(timeout))
				{
					return await SendCommandReceiveResponse(command, timeout, cts.Token, networkAdapterLock);
				}
			}
			catch (OperationCanceledException)
			{
				return (ModuleOperationResult.Timeout, null);
			}
		}

		public async Task<(ModuleOperationResult, IList<string>)> SendCommandReceiveResponse(
			string command,
			TimeSpan timeout,
			CancellationToken cancellationToken,
			NetworkAdapterLock networkAdapterLock)
		{
			if (string.IsNullOrWhiteSpace(command))
			{
				throw new ArgumentException("Command is empty, null or whitespace.");
			}

			if (timeout < TimeSpan.Zero)
			{
				throw new ArgumentOutOfRangeException(nameof(timeout));
			}

			var (resultOfOperation, responses) = await SendCommandReceiveResponse(
				Destination, command, timeout, cancellationToken, networkAdapterLock);
			// On Success the values of the first entry in Messages are copied to a list; any other
			// result gives null.
			return (resultOfOperation, resultOfOperation == ModuleOperationResult.Success ?
				responses.Messages.First().Value.ToList() : null);
		}
	}
}
