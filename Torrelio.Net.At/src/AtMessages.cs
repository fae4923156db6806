using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;

/*
At requirements, a message may not exceed 128 characters.

Binary data will be encoded as an upper case hex-string. A binary string composed only of printable ASCII characters as defined below may be quoted as an ASCII-string.
Both a hex-string and an ASCII-string may be enclosed with quotes ("). The maximum length for a string is 64 characters.
AT-strings shall be quoted with quotes (").

Numbers will be represented as integer fields without surrounding quotes unless explicitly stated otherwise.

The number of spaces between <command> and <result> is not specified. Any number of spaces shall be ignored. Similarly, any number of spaces before or after argument separator comma (,) shall be ignored.
 */

namespace Torrelio.Net.At
{
    /// <summary>
    /// Collects the reply lines of one sent command per source MAC. It uses a plain Dictionary with
    /// no locking, so calls must not overlap.
    /// </summary>
    public class AtMessages
    {
        private readonly PhysicalAddress _destination;
        private readonly IDictionary<PhysicalAddress, IList<string>> _dictionary = new Dictionary<PhysicalAddress, IList<string>>();
        private readonly string _sentCommand;

        internal AtMessages(PhysicalAddress destination, string command)
        {
            // Reference comparison, so only the NetworkAdapter.BroadcastAddress instance itself
            // marks a broadcast.
            IsBroadcasted = ReferenceEquals(destination, NetworkAdapter.BroadcastAddress);
            _sentCommand = command ?? throw new ArgumentNullException(nameof(command));
            _destination = destination ?? throw new ArgumentNullException(nameof(destination));
        }

        internal bool IsBroadcasted { get; }

        /// <summary>
        /// Builds new read-only wrappers on every call. The lists are wrapped, not copied, so they
        /// reflect later adds.
        /// </summary>
        public IReadOnlyDictionary<PhysicalAddress, IReadOnlyList<string>> Messages => ConvertDictionaryToReadOnly(_dictionary);

        /// <summary>
        ///     Tries to add the message to _dictionary, and checks if the received message is the final result. In any case of
        ///     failure we
        /// </summary>
        /// <param name="source"></param>
        /// <param name="message"></param>
        /// <returns>
        ///     True default if all ended successfully
        ///     True if it is the last answer
        ///     null if validation failed
        ///     False if an error occured
        /// </returns>  
        internal (bool? result, IReadOnlyList<string> completedMessages) Add(PhysicalAddress source,
            string message)
        {
            // Lines are trimmed first, so result detection and parsing ignore surrounding
            // whitespace and CR/LF.
            message = message.Trim();
            IList<string> items;

            if (AtCommand.TryExtractMessageResult(message, out var _) == false)
            {
                // These commands reply with lines that carry no "identity:" prefix, so their
                // content lines are stored without checking.
                switch (_sentCommand)
                {
                    case AtCommand.SupportedCommands:
                    case AtCommand.Scan:
                    case AtCommand.FactoryReset:
                    case AtCommand.Reboot:
                        break;

                    default:

                        if (AtCommand.IsAtsRegister(_sentCommand))
                        {
                            break;
                        }

                        // A content line carrying another command's identity, such as an
                        // unsolicited message, is dropped without being stored. A line without a
                        // colon makes ExtractCommandValue throw.
                        if (AtCommand.ExtractCommandIdentity(_sentCommand) != AtCommand.ExtractCommandValue(message)
                                .messageIdentity)
                        {
                            return (null, null);
                        }

                        break;
                }
            }


            // The source check runs only after filtering, so dropped lines from unexpected sources
            // never throw.
            if (source.Equals(_destination) == false && IsBroadcasted == false)
                throw new InvalidOperationException("Unexpected message source.");

            if (_dictionary.TryGetValue(source, out items) == false)
            {
                items = new List<string>();
                _dictionary.Add(source, items);
            }

            items.Add(message);

            // The returned collection wraps the stored list for that source, so later adds for the
            // same source show up in it.
            if (message.Equals(AtCommand.MessageError))
                return (false, new ReadOnlyCollection<string>(items));

            // Register replies have no trailing OK, so their first accepted line already completes
            // the reply.
            if (message.Equals(AtCommand.MessageSuccess) || AtCommand.IsAtsRegister(_sentCommand))
                return (true, new ReadOnlyCollection<string>(items));

            // Returns (null, null) while the reply is still incomplete. Filtered lines return the
            // same value.
            return (null, null);
        }

        private IReadOnlyDictionary<PhysicalAddress, IReadOnlyList<string>> ConvertDictionaryToReadOnly(
            IDictionary<PhysicalAddress, IList<string>> dictionary)
        {
            var readOnlyDictionary =
                new Dictionary<PhysicalAddress, IReadOnlyList<string>>(dictionary.Count);
            foreach (var sourceAddress in dictionary.Keys)
                readOnlyDictionary[sourceAddress] = new ReadOnlyCollection<string>(dictionary[sourceAddress]);

            return new ReadOnlyDictionary<PhysicalAddress, IReadOnlyList<string>>(readOnlyDictionary);
        }
    }
}
