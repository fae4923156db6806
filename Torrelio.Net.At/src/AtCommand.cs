using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Torrelio.Net.Module;

namespace Torrelio.Net.At
{
    /*
    Response descriptions:
    +CME ERROR: <err>
        Mobile failure

    +CMS ERROR: <err>
        Message service failure

    + CMTI: <mem>, <index>
        SMS-DELIVER indication

    +CBM: <length><CR><LF><pdu>
        SMS-CELL BROADCAST message indication

    +CMGS: <mr>[, <ackpdu>]
        SMS-SUBMIT command response

    +CMSS: <index>
        SMS-SEND command response

    +CMGR: <stat>, <fo>, <mid>, <dcs>, [<sca>], [<tosca>], <length><CR><LF><pdu>
        SMS-READ command response

    +CMGR: <stat>, <length><CR><LF><pdu>
        SMS-STATUS-REPORT command response

    +CMGL: <index>, <stat>, <fo>, <mid>, <dcs>, <length><CR><LF><pdu>
        SMS-LIST command response

    +CMGL: <stat>, <length><CR><LF><pdu>
        SMS-LIST command response

    OK
        Acknowledgment to execution of command

    ERROR
        Non-acceptance to execution of command
    */

    internal class AtCommand
    {
        public const string MessageSuccess = "OK";
        public const string MessageError = "ERROR";
        public const int MaxPasswordLength = 16;

        public const int ValueTrue = 1;
        public const int ValueFalse = 0;

        public const string Scan = "AT";
        public const string SupportedCommands = "AT*";

        //Firmware / Modul-Info:
        public const string Version = "AILVIE";
        public const string VersionQuery = "AT*AILVIE?";

        public const string Status = "AMSTAT";
        public const string StatusVerboseQuery = "AT*AMSTAT=1";
        public const string StatusVerboseQueryWithDynamicIpSuite = "AT*AMSTAT=2";

        //Network:
        public const string Ip = "ANIP";
        public const string IpQuery = "AT*ANIP?";
        public const string SetIpAddresses = "AT*ANIP=";

        public const string DhcpTable = "ANDHCPTAB";
        public const string DhcpTableQuery = "AT*ANDHCPTAB?";

        public const string DhcpMode = "ANDHCP";
        public const string DhcpModeQuery = "AT*ANDHCP?";
        public const string SetDhcpMode = "AT*ANDHCP=";

        public const string DhcpStart = "ANDHCPSTA";
        public const string DhcpStartQuery = "AT*ANDHCPSTA?";
        public const string SetDhcpStart = "AT*ANDHCPSTA=";

        //Module:
        public const string FactoryReset = "AT&F";
        public const string Reboot = "AT*AMREBOOT";

        public const string SetPassword = "AT*AMPW=";
        public const string Logout = "AT*AMLO";
        public const string Login = "AMLI";
        public const string SetLogin = "AT*AMLI=";
        public const string LoginQuery = "AT*AMLI?";

        public const string Hostname = "ANHN";
        public const string HostnameQuery = "AT*ANHN?";
        public const string SetHostname = "AT*ANHN=";

        public const string RadioMode = "ATS1015";
        public const string RadioModeQuery = "ATS1015?";
        public const string SetRadioMode = "ATS1015=";

        //Hardawre / Product Info:
        public const string EthernetMacQuery = "AT*AIMAC=0";
        public const string SupportedInterfacesQuery = "AT*AMSI?";
        public const string ProductName = "AMPNAME";
        public const string ProductNameQuery = "AT*AMPNAME?";

        //Statusmessages:
        public const string DynamicIpAddressKey = "Dynamic IP Addr";
        public const string DynamicGatewayAddressKey = "Dynamic Gateway";
        public const string DynamicSubnetMaskAddressKey = "Dynamic Netmask";

        private const char CommaSeparator = ',';

        #region static Methods

        #region Message Content

        /// <summary>
        /// Only the exact strings "OK" and "ERROR" count as a final result. Anything else,
        /// including " OK" or "ok", returns false and is treated as content. Empty input throws
        /// rather than returning false.
        /// </summary>
        public static bool TryExtractMessageResult(string message, out AtMessageResult result)
        {
            if (string.IsNullOrEmpty(message))
                throw new ArgumentException("message is null or empty.", nameof(message));

            // The out value defaults to Error so a false return never reports OK.
            result = AtMessageResult.Error;
            if (message == MessageSuccess)
            {
                result = AtMessageResult.OK;
                return true;
            }

            if (message == MessageError)
            {
                result = AtMessageResult.Error;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Splits a reply into content lines and the final result. If several result lines occur,
        /// the last one wins.
        /// </summary>
        private static IEnumerable<string> GetMessageContentAndResult(IEnumerable<string> atMessages,
           out AtMessageResult atMessageResult)
        {
            IList<string> content = new List<string>();
            AtMessageResult? result = null;

            foreach (var message in atMessages)
            {
                if (TryExtractMessageResult(message, out var otherResult))
                    result = otherResult;
                else
                    content.Add(message);
            }

            // Throws InvalidOperationException when no OK or ERROR line is among the messages,
            // because result is still null.
            atMessageResult = result.Value;

            return content;
        }

        /// <summary>
        /// </summary>
        /// <param name="command">Must be a full like AT*ANIP?</param>
        /// <param name="messages"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public static bool ExtractCommaSeparatedValuesFromFirstMessage(string command, IEnumerable<string> messages,
            out IList<string> values)
        {
            if (string.IsNullOrEmpty(command))
                throw new ArgumentException("command is null or empty.", nameof(command));
            if (messages == null)
                throw new ArgumentNullException(nameof(messages));

            values = null;

            foreach (var message in messages)
            {
                // Throws ArgumentException for any message before a match that has no colon.
                var (messageIdentity, messageValues) = ExtractCommandCommaSeparatedValues(message);
                if (messageIdentity == command)
                {
                    values = messageValues;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        ///     Returns a message as a tuple of command identity and command value. Anything around both values
        ///     will be trimmed.
        /// </summary>
        /// <param name="message"></param>
        /// <returns>If no value is present it will just return an empty string</returns>
        /// <exception cref="ArgumentException">Will be thrown if syntax is not correct.</exception>
        public static (string messageIdentity, string messageValue) ExtractCommandValue(string message)
        {
            var messageValue = string.Empty;

            if (string.IsNullOrEmpty(message))
                throw new ArgumentException("message is null or empty.", nameof(message));

            string messageCommand;

            //Search the result considering that every command could have a lower case or under case
            //The command identity should be return without any * or +
            var match = Regex.Match(message, @"^\*?\s*(?:(""?)(.*?)(?:\1))\:\s*(?:(""?)(.*?)(?:\3))\s*$");
            if (match.Success)
            {
                messageCommand = match.Groups[2].Value;
                messageValue = match.Groups[4].Value;
            }
            else
            {
                throw new ArgumentException($"Syntax error in message: \"{message}\".", nameof(message));
            }
            return (messageCommand, messageValue);
        }

        /// <summary>
        ///     Returns a message as a tuple of command identity, command key and command value. Anything around the keys and
        ///     values
        ///     will be trimmed.
        /// </summary>
        /// <param name="message"></param>
        /// <returns>If no value is present it will just return an empty string</returns>
        /// <exception cref="ArgumentException">Will be thrown if syntax is not correct.</exception>
        public static (string messageIdentity, string messageKey, string messageValue) ExtractCommandKeyValue(
            string message)
        {
            if (string.IsNullOrEmpty(message))
                throw new ArgumentNullException(nameof(message));

            var (messageIdentity, messageValue) = ExtractCommandValue(message);
            var (messageKey, messageKeyValue) = ExtractCommandValue(messageValue);

            return (messageIdentity, messageKey, messageKeyValue);
        }

        /// <summary>
        ///     Extracts comma sparated value list.
        /// </summary>
        /// <param name="messageValue"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException">Will be thrown if syntax is not correct.</exception>
        /// <exception cref="FormatException">Will be thrown if values contains anything that could not be tranlated into a list.</exception>
        public static IList<string> ExtractCommaSeparatedValues(string messageValue)
        {
            if (messageValue == null)
                throw new ArgumentNullException(nameof(messageValue));

            // Splits only on commas followed by an even number of quotes, so commas inside a
            // quoted string are kept. For example, a,"b,c",d gives a | "b,c" | d. Quotes and
            // spaces are left in the items.
            var regex = @",(?=(?:[^\""]*\""[^\""]*\"")*(?![^\""]*\""))";
            // An empty input yields a single empty item, not an empty list.
            return Regex.Split(messageValue, regex, RegexOptions.IgnorePatternWhitespace);
        }

        /// <summary>
        ///     Extracts comma sparated value list.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException">Will be thrown if syntax is not correct.</exception>
        public static (string messageIdentity, IList<string> messageValues) ExtractCommandCommaSeparatedValues(
            string message)
        {
            var (messageIdentity, messageValue) = ExtractCommandValue(message);

            try
            {
                var values = ExtractCommaSeparatedValues(messageValue);
                return (messageIdentity, values);
            }
            catch (FormatException)
            {
                //HACK: When the messageValue could not be translated, it seems we got an unquoted sting just return the value as string
                return (messageIdentity, new List<string> { messageValue });
            }
        }

        #endregion

        #region Send command & wait for response

        /// <summary>
        /// Every failure path, including an ERROR reply or a reply without the expected identity,
        /// is reported as ChecksumError. A success with no content lines returns a null list.
        /// </summary>
        public static async
            Task<(ModuleOperationResult moduleOperationResult, IList<string> responseListContent)>
            SendCommandWaitForFirstResponse(AtModule module, string commandToSend, TimeSpan timeout,
                NetworkAdapterLock networkAdapterLock)
        {
            IList<string> responseListContent = null;
            var (moduleOperationResult, messages) =
                await SendCommandWaitForResponse(module, commandToSend, timeout, networkAdapterLock);
            if (moduleOperationResult == ModuleOperationResult.Success)
            {
                switch (commandToSend)
                {
                    //I list every command old firmware but I think it is alot more ...
                    case AtCommand.SupportedCommands:
                        // The AT* listing drops the result lines, joins the remaining chunks, and
                        // splits them on CRLF. A command name may therefore arrive split across
                        // several messages.
                        responseListContent =
                            string.Concat(messages.Where(item => { return !TryExtractMessageResult(item, out _); }))
                                .Split(new[] { "\r\n" },
                                    StringSplitOptions.RemoveEmptyEntries);
                        return (ModuleOperationResult.Success, responseListContent);
                    default:
                        // Register replies carry a bare value without an identity, so the raw
                        // messages are returned unparsed.
                        if (IsAtsRegister(commandToSend))
                        {
                            //string result is given
                            responseListContent = messages;
                            return (ModuleOperationResult.Success, responseListContent);
                        }

                        var commandToSendIdentity = ExtractCommandIdentity(commandToSend);

                        //The response should be a message which could be parsed into a command value
                        var messageContent = GetMessageContentAndResult(messages, out var result);
                        // The content is only checked when the final result is OK. An OK reply
                        // with no content is still a success.
                        if (result == AtMessageResult.OK)
                            if (!messageContent.Any() || ExtractCommaSeparatedValuesFromFirstMessage(
                                    commandToSendIdentity,
                                    messageContent, out responseListContent))
                                return (ModuleOperationResult.Success, responseListContent);
                        //otherwise treat it as format error

                        break;
                }
            }

            return (ModuleOperationResult.ChecksumError, responseListContent);
        }
        /// <summary>
        /// sends command and waits for a single response
        /// </summary>
        /// <param name="module"></param>
        /// <param name="commandToSend"></param>
        /// <param name="timeout"></param>
        /// <param name="networkAdapterLock"></param>
        /// <returns></returns>
        public static async
            Task<(ModuleOperationResult moduleOperationResult, IList<string> responseListContent)>
            SendCommandWaitForResponse(AtModule module, string commandToSend, TimeSpan timeout,
                NetworkAdapterLock networkAdapterLock)
        {
            if (timeout < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(timeout));

            if (module == null)
                throw new ArgumentNullException(nameof(module));

            if (string.IsNullOrWhiteSpace(commandToSend))
                throw new ArgumentException("commandToSend is null, empty or contains only whitespace.");

            return await module.SendCommand(commandToSend, timeout, networkAdapterLock);
        }

        /// <summary>
        ///     Command should be pattern "AT*CommandName". The CommandName
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        private static string ExtractCommandName(string command)
        {
            if (string.IsNullOrEmpty(command))
                throw new ArgumentException("command is null or empty.");

            var match = Regex.Match(command, "^AT\\*([A-Za-z0-9]+)");
            if (match.Success) return match.Value;

            throw new ArgumentException("Invalid syntax in command.");
        }

        /// <summary>
        ///     Command can be on of the following at style syntax. 2nd pattern is an AT style syntax
        ///     a) AT*CommandName
        ///     b) Commandname (AT and * will not be removed)
        ///     It will return as well the full command like "AT&F", "AT" and "AT*".
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static string ExtractCommandIdentity(string command)
        {
            if (string.IsNullOrEmpty(command))
                throw new ArgumentException("command is null or empty.");

            // Regex.Split includes the capture group, so "AT*ANIP?" splits to ["", "ANIP", "?"]
            // and index 1 is the identity. A command without the "AT*" prefix gives a
            // single-element array.
            var parts = Regex.Split(command, @"^AT\*([A-Za-z0-9]+)");
            if (parts.Length > 1)
                return parts[1];

            // These commands have no name after the prefix, so the whole command serves as the
            // identity.
            if (command == SupportedCommands || command == Scan || command == FactoryReset) return command;

            throw new InvalidOperationException("Could not extract the command identity.");
        }

        /// <summary>
        /// Matches only a register number followed by "?" or "=". "ATS1015?" and "ATS1015=2" match,
        /// but a bare "ATS1015" does not.
        /// </summary>
        internal static bool IsAtsRegister(string command)
        {
            return Regex.IsMatch(command, @"^ATS([0-9]+[?=])");
        }

        #endregion

        #endregion
    }
}
