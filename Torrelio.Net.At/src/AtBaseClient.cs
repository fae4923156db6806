/*
 * Sends one AT command through a NetworkAdapter and gathers the replies.
 * SendCommandReceiveResponse checks its arguments, takes an adapter lock for the destination
 * unless the caller passes one, and deducts the lock wait from the timeout. Then, on a pool
 * thread, it subscribes to the adapter's events, sends and waits. Matching frames go to
 * MessageReceivedHandler, which stores them in AtMessages and signals once an outcome is reported;
 * WaitOneAsync turns that signal into a task bounded by the timeout and the token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Torrelio.Net.Module;

namespace Torrelio.Net.At
{
	internal class AtBaseClient
	{
		public event EventHandler<AtModuleCommandResponseEventArgs> ModuleResponseReceived;

		protected AtBaseClient(NetworkAdapter networkAdapter)
			=> NetworkAdapter = networkAdapter ?? throw new ArgumentNullException(nameof(networkAdapter));

		private readonly object _networkAdapterLock = new object();

		internal NetworkAdapter NetworkAdapter { get; }

		protected async Task<(ModuleOperationResult resultOfOperation, AtMessages receivedResponses)> SendCommandReceiveResponse(PhysicalAddress destination, string command, TimeSpan timeout, CancellationToken cancellationToken, NetworkAdapterLock existingLock)
		{
			if (destination == null)
			{
				throw new ArgumentNullException(nameof(destination));
			}

			if (string.IsNullOrWhiteSpace(command))
			{
				throw new ArgumentException($"{nameof(command)} must not be empty, null or whitespace.", nameof(command));
			}

			if (timeout < TimeSpan.Zero)
			{
				throw new ArgumentOutOfRangeException(nameof(timeout));
			}

			Stopwatch stopWatch = new Stopwatch();
			stopWatch.Start();

			NetworkAdapterLock temporaryLock;
			// The linked source ends the lock wait when either the timeout passes or the caller
			// cancels; it is disposed right after, so it bounds only the lock wait.
			using (CancellationTokenSource timeoutSource = new CancellationTokenSource(timeout))
			using (CancellationTokenSource lockWaitSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutSource.Token, cancellationToken))
			{
				// With a caller-supplied lock the caller already holds access, so no lock is taken
				// and temporaryLock stays null.
				temporaryLock = existingLock == null ?
					await NetworkAdapterAccess.CreateNetworkAdapterLockAsync(
						NetworkAdapter,
						destination,
						lockWaitSource.Token) :
					null;
			}
			try
			{
				stopWatch.Stop();
				// Example: a 2 s timeout with 300 ms spent getting the lock leaves 1.7 s for
				// sending and waiting; if the lock took the full 2 s, Timeout is returned without
				// sending.
				timeout -= stopWatch.Elapsed;
				if (timeout.TotalMilliseconds <= 0)
				{
					return (ModuleOperationResult.Timeout, null);
				}

				return await Task.Run(async () =>
				{
					ModuleOperationResult resultOfOperation = ModuleOperationResult.InternalError;
					AtMessages responses = new AtMessages(destination, command);
					// Only the first frame from each source is handled for a broadcast; repeats
					// fail the first test and then the second, since their source is not the
					// broadcast address.
					ISet<PhysicalAddress> receivedResponseAddressesForBroadcast = new HashSet<PhysicalAddress>();
					using (ManualResetEvent messageReceivedSignal = new ManualResetEvent(false))
					{
						EventHandler<AtMessageReceivedEventArgs> atMessageReceived = (sender, e) =>
						{
							// Filter responses to unique broadcast responses.
							if (destination.Equals(NetworkAdapter.BroadcastAddress) && !receivedResponseAddressesForBroadcast.Contains(e.Source))
							{
								receivedResponseAddressesForBroadcast.Add(e.Source);

								MessageReceivedHandler(e, ref resultOfOperation, responses, messageReceivedSignal);
							}
							else if (destination.Equals(e.Source))
							{
								MessageReceivedHandler(e, ref resultOfOperation, responses, messageReceivedSignal);
							}
						};
						// A stopped capture makes the result InternalError and releases the wait
						// early; Set can meet an already disposed event, hence the ignored
						// exception.
						EventHandler<AtClosedEventArgs> atClosed = (sender, e) =>
						{
							resultOfOperation = ModuleOperationResult.InternalError;
							try
							{
								messageReceivedSignal.Set();
							}
							catch (ObjectDisposedException)
							{ }
						};
						try
						{
							// Lock adapter receive events to prevent false responses being accepted.
							lock (_networkAdapterLock)
							{
								// Register for responses.
								NetworkAdapter.AtClosedReceived += atClosed;
								NetworkAdapter.AtMessageReceived += atMessageReceived;
							}

							// Not all programs on this computer will add the \r\n (carriage return, new line) 'character'
							// at the end of each command as per the protocol so we'll just add it if it isn't there.
							command = AddCarriageReturnNewlineIfMissing(command);

							// Send command.
							NetworkAdapter.SendCommand(NetworkAdapter.GetMacAddress(), destination, command);

							// Wait for response.
							Task<bool> messageReceivedTask = WaitOneAsync(messageReceivedSignal, (int)timeout.TotalMilliseconds, cancellationToken);

							// If this is a broadcast command...
							// Receiving a response doesn't mean success or failure, we must successfully respond to each command before progressing.
							// Therefore, we must just wait for the timeout to see if we receive any responses. So we wait only for the timeout.
							Task taskToWaitFor = destination.Equals(NetworkAdapter.BroadcastAddress) ? Task.Delay((int)timeout.TotalMilliseconds, cancellationToken) : messageReceivedTask;
							try
							{
								await taskToWaitFor;
							}
							catch (TaskCanceledException)
							{ }
							// A cancelled task here comes from the caller's token, because a
							// timeout completes the wait task with false rather than cancelling
							// it.
							if (taskToWaitFor.IsCanceled)
							{
								cancellationToken.ThrowIfCancellationRequested();
							}
							else
							{
								// A signalled wait keeps what the handlers stored: Success or
								// InternalError from a final reply, or InternalError from a close;
								// otherwise the result becomes Timeout.
								if (taskToWaitFor != messageReceivedTask || !messageReceivedTask.Result)
								{
									resultOfOperation = ModuleOperationResult.Timeout;
								}
							}
						}
						catch (SharpPcap.PcapException)
						{
							// Due to concurrency/timing.
							// Adapter has been closed/shutdown for some reason.
							resultOfOperation = ModuleOperationResult.InternalError;
						}
						finally
						{
							// Unregister for events.
							lock (_networkAdapterLock)
							{
								// Handlers are removed on every path so later frames cannot touch
								// this call's result or its disposed event.
								NetworkAdapter.AtMessageReceived -= atMessageReceived;
								NetworkAdapter.AtClosedReceived -= atClosed;
							}
						}

						return (resultOfOperation, responses);
					}
				}, cancellationToken).ConfigureAwait(false);
			}
			finally
			{
				// Releases only a lock this call took; a caller-supplied lock stays held.
				temporaryLock?.Dispose();
			}
		}

		/// <summary>
		/// The lambdas pass resultOfOperation by ref, so the write lands in the captured local that
		/// the sending code reads after the wait.
		/// </summary>
		private void MessageReceivedHandler(
			AtMessageReceivedEventArgs e,
			ref ModuleOperationResult resultOfOperation,
			AtMessages responses,
			ManualResetEvent messageReceivedSignal)
		{
			if (responses != null)
			{
				// A null success means AtMessages has not yet reported an outcome and the wait
				// goes on; true gives Success, false gives InternalError.
				var (success, response) = responses.Add(e.Source, e.ReceivedMessage);
				if (success != null)
				{
					OnModuleResponseReceived(new AtModuleCommandResponseEventArgs(response, e.Source));

					// Set final outcome.
					resultOfOperation = success.Value ? ModuleOperationResult.Success : ModuleOperationResult.InternalError;

					try
					{
						messageReceivedSignal.Set();
					}
					catch (ObjectDisposedException)
					{ }
				}
			}
		}

		/// <summary>
		/// Example: "AT" becomes "AT\r\n", while "AT\r\n" is returned unchanged.
		/// </summary>
		private static string AddCarriageReturnNewlineIfMissing(string command)
		{
			if (!command.EndsWith("\r\n"))
			{
				command += "\r\n";
			}

			return command;
		}

		protected virtual void OnModuleResponseReceived(AtModuleCommandResponseEventArgs e)
			=> ModuleResponseReceived?.Invoke(this, e);

		/// <summary>
		/// The pool callback completes the task with true when the handle is signalled or false
		/// when millisecondsTimeout passes; the token completes it as cancelled, whichever happens
		/// first.
		/// </summary>
		private async Task<bool> WaitOneAsync(WaitHandle handle, int millisecondsTimeout, CancellationToken cancellationToken)
		{
			RegisteredWaitHandle registeredHandle = null;
			CancellationTokenRegistration tokenRegistration = default;
			try
			{
				var tcs = new TaskCompletionSource<bool>();
				registeredHandle = ThreadPool.RegisterWaitForSingleObject(
					handle,
					(state, timedOut) => ((TaskCompletionSource<bool>)state).TrySetResult(!timedOut),
					tcs,
					millisecondsTimeout,
					true);
				try
				{
					tokenRegistration = cancellationToken.Register(
						state => ((TaskCompletionSource<bool>)state).TrySetCanceled(),
						tcs);
				}
				catch (ObjectDisposedException)
				{
					return await Task.FromCanceled<bool>(cancellationToken);
				}
				return await tcs.Task;
			}
			finally
			{
				// Unregistering both callbacks keeps them from reaching tcs after the method
				// returns, however it finished.
				registeredHandle?.Unregister(null);
				tokenRegistration.Dispose();
			}
		}
	}
}
