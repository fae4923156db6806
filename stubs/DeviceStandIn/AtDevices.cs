// Stand-in for the AT modules: network modules configured through AT commands carried in raw
// Ethernet frames of EtherType 0x0666. It plays the "at" modules of the file on the loopback
// interface `lo` only, through its own capture device, and answers each command line by line,
// one frame per line (the AT* listing is one line, its commands separated by CRLF), as the modules
// would. It never opens any other interface.
//
// File keys of an "at" line (all optional but mac): mac (12 hex digits), name (product name; a
// module without one answers ERROR to AT*AMPNAME?), versions (Name:Value,Name:Value), ip, mask,
// gw, hostname, dhcp (0/1), dhcpserver (0/1/2), dhcpstart (1-247), dynip, dynmask, dyngw (the lease
// shown while DHCP is on), leases (ip/client/seconds separated by spaces), radio (0-3),
// interfaces (comma separated), password, restartms (time offline after AT*AMREBOOT).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;

namespace Torrelio.DeviceStandIn
{
    /// <summary>
    /// Starts the AT modules of the file on <c>lo</c>.
    /// </summary>
    public static class AtDevices
    {
        /// <summary>
        /// Opens an own capture device on <c>lo</c> and answers AT frames for the given modules
        /// until disposed.
        /// </summary>
        public static IDisposable Start(IList<ModuleSpec> modules) => new AtResponder(modules.Select(m => new AtDevice(m)).ToList());
    }

    /// <summary>
    /// Captures AT frames on lo and hands them, in order, to one worker that answers them.
    /// </summary>
    internal sealed class AtResponder : IDisposable
    {
        private const ushort AtEthernetType = 0x0666;
        private static readonly PhysicalAddress Broadcast = PhysicalAddress.Parse("FFFFFFFFFFFF");

        private readonly Dictionary<PhysicalAddress, AtDevice> _devices;
        private readonly LibPcapLiveDevice _lo;
        private readonly BlockingCollection<EthernetPacket> _frames = new BlockingCollection<EthernetPacket>();
        private readonly Thread _worker;

        public AtResponder(IList<AtDevice> devices)
        {
            _devices = devices.ToDictionary(d => d.Mac);
            // A list of its own, so the device instance is not the one a library in the same
            // process uses.
            _lo = CaptureDeviceList.New().OfType<LibPcapLiveDevice>().Single(d => d.Name == "lo");
            _lo.Open(new DeviceConfiguration { Mode = DeviceModes.MaxResponsiveness, ReadTimeout = 100, Snaplen = 1514 });
            _lo.Filter = "ether proto 0x0666";
            _lo.OnPacketArrival += (sender, e) =>
            {
                if (e.GetPacket().GetPacket() is EthernetPacket frame && (ushort)frame.Type == AtEthernetType)
                {
                    _frames.Add(frame);
                }
            };
            _worker = new Thread(Work) { IsBackground = true, Name = "AT stand-in" };
            _worker.Start();
            _lo.StartCapture();
        }

        private void Work()
        {
            foreach (var frame in _frames.GetConsumingEnumerable())
            {
                // On lo every sent frame is captured back: the modules' own replies come from
                // their own addresses and are passed over.
                if (_devices.ContainsKey(frame.SourceHardwareAddress))
                {
                    continue;
                }

                var command = Encoding.ASCII.GetString(frame.PayloadData ?? new byte[0]).TrimEnd('\0').Trim();
                var targets = frame.DestinationHardwareAddress.Equals(Broadcast)
                    ? _devices.Values.ToList()
                    : _devices.TryGetValue(frame.DestinationHardwareAddress, out var one) ? new List<AtDevice> { one } : new List<AtDevice>();
                foreach (var device in targets.Where(d => d.IsOnline && command.Length > 0))
                {
                    foreach (var line in device.Answer(command))
                    {
                        var reply = new EthernetPacket(device.Mac, frame.SourceHardwareAddress, (EthernetType)AtEthernetType)
                        {
                            PayloadData = Encoding.ASCII.GetBytes(line + "\r\n"),
                        };
                        _lo.SendPacket(reply);
                    }
                }
            }
        }

        public void Dispose()
        {
            _lo.StopCapture();
            _lo.Close();
            _frames.CompleteAdding();
            _worker.Join();
        }
    }

    /// <summary>
    /// The settings of an AT module that a command can change.
    /// </summary>
    internal sealed class AtSettings
    {
        public string Ip;
        public string Mask;
        public string Gateway;
        public string Hostname;
        public bool Dhcp;
        public int DhcpServer;
        public int DhcpStart;
        public int Radio;
        public string Password;

        public AtSettings Copy() => (AtSettings)MemberwiseClone();
    }

    /// <summary>
    /// One AT module: what it holds, what it has stored for the next restart, and its answers.
    /// </summary>
    internal sealed class AtDevice
    {
        private readonly ModuleSpec _spec;
        private readonly AtSettings _factory;
        private AtSettings _running;
        private AtSettings _stored;
        private bool _loggedIn;
        private DateTime _offlineUntil = DateTime.MinValue;

        public AtDevice(ModuleSpec spec)
        {
            _spec = spec;
            Mac = PhysicalAddress.Parse(spec.Get("mac").Replace(":", string.Empty).Replace("-", string.Empty).ToUpperInvariant());
            _factory = new AtSettings
            {
                Ip = spec.Get("ip", "192.168.0.10"),
                Mask = spec.Get("mask", "255.255.255.0"),
                Gateway = spec.Get("gw", "192.168.0.1"),
                Hostname = spec.Get("hostname", "at-module"),
                Dhcp = spec.Get("dhcp", "0") == "1",
                DhcpServer = int.Parse(spec.Get("dhcpserver", "0"), CultureInfo.InvariantCulture),
                DhcpStart = int.Parse(spec.Get("dhcpstart", "100"), CultureInfo.InvariantCulture),
                Radio = int.Parse(spec.Get("radio", "3"), CultureInfo.InvariantCulture),
                Password = spec.Get("password"),
            };
            _running = _factory.Copy();
            _stored = _factory.Copy();
        }

        public PhysicalAddress Mac { get; }

        public bool IsOnline => DateTime.UtcNow >= _offlineUntil;

        private static readonly string[] Commands =
        {
            "AT", "AT*", "AT&F", "AT*AILVIE?", "AT*AMSTAT=1", "AT*AMSTAT=2", "AT*ANIP?", "AT*ANIP=",
            "AT*ANDHCPTAB?", "AT*ANDHCP?", "AT*ANDHCP=", "AT*ANDHCPSTA?", "AT*ANDHCPSTA=", "AT*AMREBOOT",
            "AT*AMPW=", "AT*AMLO", "AT*AMLI=", "AT*AMLI?", "AT*ANHN?", "AT*ANHN=", "ATS1015?", "ATS1015=",
            "AT*AIMAC=0", "AT*AMSI?", "AT*AMPNAME?",
        };

        /// <summary>
        /// The reply lines to one command, the final OK or ERROR included (register queries
        /// answer with the bare value only).
        /// </summary>
        public IList<string> Answer(string command)
        {
            var lines = new List<string>();
            var ok = true;
            var (name, argument) = Split(command);
            switch (name)
            {
                case "AT":
                    break;
                case "AT*":
                    lines.Add(string.Join("\r\n", Commands));
                    break;
                case "AT*AILVIE?":
                    lines.AddRange(_spec.Get("versions", "Firmware:1.0.0")
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(v => "*AILVIE:" + v.Trim()));
                    break;
                case "AT*AMSTAT=":
                    ok = argument == "1" || argument == "2";
                    if (ok)
                    {
                        lines.Add("*AMSTAT:IP Addr:" + _running.Ip);
                        lines.Add("*AMSTAT:Netmask:" + _running.Mask);
                        lines.Add("*AMSTAT:Gateway:" + _running.Gateway);
                        lines.Add("*AMSTAT:DHCP:" + (_running.Dhcp ? 1 : 0));
                    }

                    if (argument == "2" && _running.Dhcp && _spec.Get("dynip").Length > 0)
                    {
                        lines.Add("*AMSTAT:Dynamic IP Addr:" + _spec.Get("dynip"));
                        lines.Add("*AMSTAT:Dynamic Netmask:" + _spec.Get("dynmask"));
                        lines.Add("*AMSTAT:Dynamic Gateway:" + _spec.Get("dyngw"));
                    }

                    break;
                case "AT*ANIP?":
                    lines.Add($"*ANIP:{_running.Ip},{_running.Mask},{_running.Gateway}");
                    break;
                case "AT*ANIP=":
                    ok = Change(argument, 4, (s, a) => { s.Ip = Address(a[0]); s.Mask = Address(a[1]); s.Gateway = Address(a[2]); });
                    break;
                case "AT*ANDHCPTAB?":
                    lines.AddRange(_spec.Get("leases").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(lease => "*ANDHCPTAB:" + lease.Replace('/', ',')));
                    break;
                case "AT*ANDHCP?":
                    lines.Add($"*ANDHCP:{(_running.Dhcp ? 1 : 0)},{_running.DhcpServer}");
                    break;
                case "AT*ANDHCP=":
                    ok = Change(argument, 3, (s, a) => { s.Dhcp = a[0] == "1"; s.DhcpServer = int.Parse(a[1], CultureInfo.InvariantCulture); });
                    break;
                case "AT*ANDHCPSTA?":
                    lines.Add("*ANDHCPSTA:" + _running.DhcpStart);
                    break;
                case "AT*ANDHCPSTA=":
                    ok = Change(argument, 2, (s, a) => s.DhcpStart = int.Parse(a[0], CultureInfo.InvariantCulture));
                    break;
                case "AT*ANHN?":
                    lines.Add("*ANHN:" + _running.Hostname);
                    break;
                case "AT*ANHN=":
                    ok = Change(argument, 2, (s, a) => s.Hostname = a[0]);
                    break;
                case "AT*AMPW=":
                    ok = argument.Split(',')[0].Length <= 16 && Change(argument, 2, (s, a) => s.Password = a[0]);
                    break;
                case "ATS1015?":
                    // Register queries answer with the bare value and no final line.
                    return new List<string> { _running.Radio.ToString(CultureInfo.InvariantCulture) };
                case "ATS1015=":
                    ok = int.TryParse(argument, out var radio) && radio >= 0 && radio <= 3 && MayChange();
                    if (ok)
                    {
                        _running.Radio = radio;
                        _stored.Radio = radio;
                    }

                    break;
                case "AT*AMLI=":
                    ok = _running.Password.Length > 0 && argument == _running.Password;
                    _loggedIn = ok;
                    break;
                case "AT*AMLI?":
                    lines.Add("*AMLI:" + (_loggedIn ? 1 : 0));
                    break;
                case "AT*AMLO":
                    _loggedIn = false;
                    break;
                case "AT&F":
                    ok = MayChange();
                    if (ok)
                    {
                        _running = _factory.Copy();
                        _stored = _factory.Copy();
                        _loggedIn = false;
                    }

                    break;
                case "AT*AMREBOOT":
                    ok = MayChange();
                    if (ok)
                    {
                        // Back with what was stored, logged out, after being away for a while.
                        _running = _stored.Copy();
                        _loggedIn = false;
                        _offlineUntil = DateTime.UtcNow.AddMilliseconds(int.Parse(_spec.Get("restartms", "500"), CultureInfo.InvariantCulture));
                    }

                    break;
                case "AT*AIMAC=":
                    ok = argument == "0";
                    lines.Add("*AIMAC:" + Mac);
                    break;
                case "AT*AMSI?":
                    lines.AddRange(_spec.Get("interfaces", "Ethernet").Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(i => "*AMSI:" + i.Trim()));
                    break;
                case "AT*AMPNAME?":
                    ok = _spec.Get("name").Length > 0;
                    lines.Add("*AMPNAME:" + _spec.Get("name"));
                    break;
                default:
                    ok = false;
                    break;
            }

            if (!ok)
            {
                return new List<string> { "ERROR" };
            }

            lines.Add("OK");
            return lines;
        }

        /// <summary>
        /// "AT*ANIP=1,2,3" gives ("AT*ANIP=", "1,2,3"); a command without '=' has no argument.
        /// </summary>
        private static (string name, string argument) Split(string command)
        {
            var equals = command.IndexOf('=');
            return equals < 0 ? (command, string.Empty) : (command.Substring(0, equals + 1), command.Substring(equals + 1));
        }

        private static string Address(string text) => IPAddress.Parse(text).ToString();

        /// <summary>
        /// With a password set, changing commands need a login first.
        /// </summary>
        private bool MayChange() => _running.Password.Length == 0 || _loggedIn;

        /// <summary>
        /// Applies a changing command whose last argument is the store flag: the running settings
        /// always change, the stored ones (kept over a restart) only with flag 1.
        /// </summary>
        private bool Change(string argument, int count, Action<AtSettings, string[]> apply)
        {
            var values = argument.Split(',').Select(v => v.Trim()).ToArray();
            if (values.Length != count || (values[count - 1] != "0" && values[count - 1] != "1") || !MayChange())
            {
                return false;
            }

            try
            {
                var running = _running.Copy();
                apply(running, values);
                _running = running;
                if (values[count - 1] == "1")
                {
                    var stored = _stored.Copy();
                    apply(stored, values);
                    _stored = stored;
                }

                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
