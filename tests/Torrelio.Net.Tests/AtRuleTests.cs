/*
 * Checks AtCommand's static reply parsing, how AtMessages collects reply lines into a finished
 * reply, and AtDhcpTableRow's input checks. Everything works on plain strings, with no device or
 * network. Module is the MAC a command is addressed to, and Other is a second source whose replies
 * must not count for it.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using Torrelio.Net.At;
using Xunit;

namespace Torrelio.Net.Tests
{
    /// <summary>
    /// How replies are parsed and collected, without a device.
    /// </summary>
    public class AtRuleTests
    {
        private static readonly PhysicalAddress Module = PhysicalAddress.Parse("020000000B01");
        private static readonly PhysicalAddress Other = PhysicalAddress.Parse("020000000B02");

        [Fact]
        public void ExtractCommandValue_QuotedValueWithColons_SplitsAtTheFirstColonAndDropsQuotes()
        {
            // The asterisk is dropped from the name. The value is split only at the first colon,
            // then trimmed and unquoted, so the colon inside Firmware:1.2 stays.
            Assert.Equal(("AILVIE", "Firmware:1.2"), AtCommand.ExtractCommandValue("*AILVIE: \"Firmware:1.2\" "));
        }

        [Fact]
        public void ExtractCommandValue_NoColon_ThrowsArgumentException()
        {
            // A line without a colon, such as a final OK, has no command value.
            Assert.Throws<ArgumentException>(() => AtCommand.ExtractCommandValue("OK"));
        }

        [Fact]
        public void ExtractCommandKeyValueAndCommaSeparatedValues_Reply_SplitAsTheRepliesCarryThem()
        {
            // The name, key and value are split at the first two colons. The key keeps its spaces.
            Assert.Equal(("AMSTAT", "Dynamic IP Addr", "10.0.0.5"), AtCommand.ExtractCommandKeyValue("*AMSTAT:Dynamic IP Addr:10.0.0.5"));
            // Commas inside quotes do not split, and the quotes stay on that item. An empty input
            // gives one empty item, not none.
            Assert.Equal(new[] { "a", "\"b,c\"", "d" }, AtCommand.ExtractCommaSeparatedValues("a,\"b,c\",d"));
            Assert.Equal(new[] { string.Empty }, AtCommand.ExtractCommaSeparatedValues(string.Empty));
        }

        [Theory]
        [InlineData("AT*ANIP?", "ANIP")]
        [InlineData("AT*", "AT*")]
        public void ExtractCommandIdentity_PrefixedOrBareCommand_GivesTheNameAfterThePrefixOrTheWholeBareCommand(string command, string identity)
        {
            // AT*ANIP? loses the AT* prefix and the question mark. A bare AT* has no name after
            // the prefix and is returned whole.
            Assert.Equal(identity, AtCommand.ExtractCommandIdentity(command));
        }

        [Theory]
        [InlineData("OK", true, true)]
        [InlineData("ERROR", true, false)]
        [InlineData("ok", false, false)]
        public void TryExtractMessageResult_Message_OnlyExactOkAndErrorAreFinalResults(string message, bool isResult, bool isOk)
        {
            // Matching is exact and case-sensitive, so ok is not a final result.
            Assert.Equal(isResult, AtCommand.TryExtractMessageResult(message, out var result));
            Assert.Equal(isOk, result == AtMessageResult.OK);
        }

        [Theory]
        [InlineData("ATS1015?", true)]
        [InlineData("ATS1015", false)]
        public void IsAtsRegister_Command_NeedsANumberAndAQueryOrAssignment(string command, bool expected)
        {
            // ATS1015 without ? or = is not a register access.
            Assert.Equal(expected, AtCommand.IsAtsRegister(command));
        }

        [Fact]
        public void Add_FinalLine_CompletesAReplyOnOkAndFailsItOnError()
        {
            var messages = new AtMessages(Module, "AT*ANIP?");
            // Add returns a null result while the reply is still open. The line ending is removed
            // before the line is stored.
            Assert.Null(messages.Add(Module, "*ANIP:10.0.0.1,255.0.0.0,10.0.0.2\r\n").result);
            // OK ends the reply with true and returns all its lines, including OK. ERROR ends a
            // reply with false.
            var (result, lines) = messages.Add(Module, "OK\r\n");
            Assert.True(result);
            Assert.Equal(new[] { "*ANIP:10.0.0.1,255.0.0.0,10.0.0.2", "OK" }, lines);

            Assert.False(new AtMessages(Module, "AT*ANHN=x,1").Add(Module, "ERROR").result);
        }

        [Fact]
        public void Add_OtherCommandOrSource_DropsLinesOfAnotherCommandAndRejectsOtherSources()
        {
            var messages = new AtMessages(Module, "AT*ANHN?");
            // An ANIP line that arrives while waiting for ANHN is dropped, not stored.
            Assert.Null(messages.Add(Module, "*ANIP:10.0.0.1").result);
            Assert.Empty(messages.Messages);
            // A reply from any MAC other than the addressed one throws.
            Assert.Throws<InvalidOperationException>(() => messages.Add(Other, "OK"));
        }

        [Fact]
        public void Add_ListingOrRegister_TakesBareLines()
        {
            var listing = new AtMessages(Module, "AT*");
            // For the command listing, lines that start with AT are kept as content, not taken as
            // another command's reply.
            Assert.Null(listing.Add(Module, "AT*ANIP?").result);
            Assert.Equal(new[] { "AT*ANIP?", "OK" }, listing.Add(Module, "OK").completedMessages);

            // A register reply has no final line: its value completes it.
            Assert.Equal(new[] { "2" }, new AtMessages(Module, "ATS1015?").Add(Module, "2").completedMessages);
        }

        [Fact]
        public void Add_BroadcastCommand_KeepsRepliesPerSourceOnlyForTheBroadcastAddressItself()
        {
            // When a command goes to the broadcast address, each replying MAC completes its own
            // reply under its own key.
            var messages = new AtMessages(NetworkAdapter.BroadcastAddress, "AT");
            Assert.True(messages.Add(Module, "OK").result);
            Assert.True(messages.Add(Other, "OK").result);
            Assert.Equal(new[] { Module, Other }, messages.Messages.Keys.OrderBy(mac => mac.ToString()));

            // A separately parsed all-FF address is treated as one module's address, so a reply
            // from Module throws.
            var equalAddress = new AtMessages(PhysicalAddress.Parse("FFFFFFFFFFFF"), "AT");
            Assert.Throws<InvalidOperationException>(() => equalAddress.Add(Module, "OK"));
        }

        [Theory]
        [InlineData("10.0.0.100", "client-1")]
        [InlineData("not an address", "client-1", "3600")]
        [InlineData("10.0.0.100", "client-1", "-1")]
        public void AtDhcpTableRow_OtherCountAddressOrLeaseTime_ThrowsArgumentException(params string[] values)
        {
            // A row needs exactly three values, a parseable IP address and a valid lease time. Two
            // values, a bad address or a lease time of -1 each throw.
            Assert.Throws<ArgumentException>(() => new AtDhcpTableRow(values));
        }
    }
}
