using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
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

        [Theory]
        [InlineData("*ANIP:10.0.0.1,255.0.0.0", "ANIP", "10.0.0.1,255.0.0.0")]
        [InlineData("ANHN: \"my host\" ", "ANHN", "my host")]
        [InlineData("*AILVIE:Firmware:1.2", "AILVIE", "Firmware:1.2")]
        [InlineData("*ANHN:", "ANHN", "")]
        public void ExtractCommandValue_splits_at_the_first_colon_and_drops_quotes(string message, string identity, string value)
        {
            Assert.Equal((identity, value), AtCommand.ExtractCommandValue(message));
        }

        [Theory]
        [InlineData("OK")]
        [InlineData("")]
        public void ExtractCommandValue_throws_without_a_colon(string message)
        {
            Assert.Throws<ArgumentException>(() => AtCommand.ExtractCommandValue(message));
        }

        [Fact]
        public void Key_values_and_comma_separated_values_are_split_as_the_replies_carry_them()
        {
            Assert.Equal(("AMSTAT", "Dynamic IP Addr", "10.0.0.5"), AtCommand.ExtractCommandKeyValue("*AMSTAT:Dynamic IP Addr:10.0.0.5"));
            Assert.Equal(new[] { "a", "\"b,c\"", "d" }, AtCommand.ExtractCommaSeparatedValues("a,\"b,c\",d"));
            Assert.Equal(new[] { string.Empty }, AtCommand.ExtractCommaSeparatedValues(string.Empty));
        }

        [Theory]
        [InlineData("AT*ANIP?", "ANIP")]
        [InlineData("AT*AMSTAT=2", "AMSTAT")]
        [InlineData("AT&F", "AT&F")]
        [InlineData("AT", "AT")]
        [InlineData("AT*", "AT*")]
        public void ExtractCommandIdentity_gives_the_name_after_the_prefix_or_the_whole_bare_command(string command, string identity)
        {
            Assert.Equal(identity, AtCommand.ExtractCommandIdentity(command));
        }

        [Fact]
        public void ExtractCommandIdentity_throws_for_a_register_command()
        {
            Assert.Throws<InvalidOperationException>(() => AtCommand.ExtractCommandIdentity("ATS1015?"));
        }

        [Theory]
        [InlineData("OK", true, true)]
        [InlineData("ERROR", true, false)]
        [InlineData("ok", false, false)]
        [InlineData("*ANHN:OK", false, false)]
        public void Only_exact_OK_and_ERROR_are_final_results(string message, bool isResult, bool isOk)
        {
            Assert.Equal(isResult, AtCommand.TryExtractMessageResult(message, out var result));
            Assert.Equal(isOk, result == AtMessageResult.Ok);
        }

        [Theory]
        [InlineData("ATS1015?", true)]
        [InlineData("ATS1015=2", true)]
        [InlineData("ATS1015", false)]
        [InlineData("AT*ANIP?", false)]
        public void IsAtsRegister_needs_a_number_and_a_query_or_assignment(string command, bool expected)
        {
            Assert.Equal(expected, AtCommand.IsAtsRegister(command));
        }

        [Fact]
        public void Add_completes_a_reply_on_OK_and_fails_it_on_ERROR()
        {
            var messages = new AtMessages(Module, "AT*ANIP?");
            Assert.Null(messages.Add(Module, "*ANIP:10.0.0.1,255.0.0.0,10.0.0.2\r\n").result);
            var (result, lines) = messages.Add(Module, "OK\r\n");
            Assert.True(result);
            Assert.Equal(new[] { "*ANIP:10.0.0.1,255.0.0.0,10.0.0.2", "OK" }, lines);

            Assert.False(new AtMessages(Module, "AT*ANHN=x,1").Add(Module, "ERROR").result);
        }

        [Fact]
        public void Add_drops_lines_of_another_command_and_rejects_other_sources()
        {
            var messages = new AtMessages(Module, "AT*ANHN?");
            Assert.Null(messages.Add(Module, "*ANIP:10.0.0.1").result);
            Assert.Empty(messages.Messages);
            Assert.Throws<InvalidOperationException>(() => messages.Add(Other, "OK"));
        }

        [Fact]
        public void Add_takes_bare_lines_for_listings_and_registers()
        {
            var listing = new AtMessages(Module, "AT*");
            Assert.Null(listing.Add(Module, "AT*ANIP?").result);
            Assert.Equal(new[] { "AT*ANIP?", "OK" }, listing.Add(Module, "OK").completedMessages);

            // A register reply has no final line: its value completes it.
            Assert.Equal(new[] { "2" }, new AtMessages(Module, "ATS1015?").Add(Module, "2").completedMessages);
        }

        [Fact]
        public void Add_keeps_broadcast_replies_per_source_only_for_the_broadcast_address_itself()
        {
            var messages = new AtMessages(NetworkAdapter.BroadcastAddress, "AT");
            Assert.True(messages.Add(Module, "OK").result);
            Assert.True(messages.Add(Other, "OK").result);
            Assert.Equal(new[] { Module, Other }, messages.Messages.Keys.OrderBy(mac => mac.ToString()));

            var equalAddress = new AtMessages(PhysicalAddress.Parse("FFFFFFFFFFFF"), "AT");
            Assert.Throws<InvalidOperationException>(() => equalAddress.Add(Module, "OK"));
        }

        [Fact]
        public void AtDhcpTableRow_reads_address_client_and_lease_time()
        {
            var row = new AtDhcpTableRow(new List<string> { "10.0.0.100", "client-1", "3600" });
            Assert.Equal((IPAddress.Parse("10.0.0.100"), "client-1", 3600u), (row.Address, row.ClientIdentity, row.LeaseTimeInSeconds));
        }

        [Theory]
        [InlineData("10.0.0.100", "client-1")]
        [InlineData("10.0.0.100", "client-1", "3600", "x")]
        [InlineData("not an address", "client-1", "3600")]
        [InlineData("10.0.0.100", "client-1", "-1")]
        public void AtDhcpTableRow_rejects_other_counts_addresses_and_lease_times(params string[] values)
        {
            Assert.Throws<ArgumentException>(() => new AtDhcpTableRow(values));
        }
    }
}
