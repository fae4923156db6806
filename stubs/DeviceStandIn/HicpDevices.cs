// Stand-in for the SHICP and legacy HICP network modules: it plays the "shicp" and "hicp" modules
// of the file on the loopback interface only. It receives the requests that the native HICP
// stand-in (stubs/hicp/hicp.c) broadcasts to 127.255.255.255 port 3250, in that library's plain-
// text format, and answers each to the sender on 127.0.0.1 as the module would.
//
// File keys (all optional but mac): mac, ip, mask, gw, dns1, dns2, dhcp (0/1), host, password;
// shicp only: desc, version (text), wink (0/1, default 1), hostmax (default 64), passmax (default 32);
// hicp only: fieldbus, version and kernel ("high.low.build").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Torrelio.DeviceStandIn
{
    /// <summary>
    /// The HICP/SHICP modules being played; Dispose stops them.
    /// </summary>
    public sealed class HicpDevices : IDisposable
    {
        /// <summary>The UDP port the modules listen on.</summary>
        public const int Port = 3250;

        private const string Header = "HICP-STANDIN 1 ";
        private readonly List<HicpDevice> _devices;
        private readonly Socket _listener;
        private readonly UdpClient _sender;
        private readonly Thread _thread;

        private HicpDevices(IList<ModuleSpec> modules)
        {
            _devices = modules.Select(spec => new HicpDevice(spec)).ToList();
            _listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Bind(new IPEndPoint(IPAddress.Parse("127.255.255.255"), Port));
            _sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            _thread = new Thread(Receive) { IsBackground = true, Name = "HICP devices" };
            _thread.Start();
        }

        /// <summary>
        /// Starts answering as the given modules.
        /// </summary>
        public static IDisposable Start(IList<ModuleSpec> modules) => new HicpDevices(modules);

        /// <summary>
        /// Gets the played module with this MAC, or null.
        /// </summary>
        public HicpDevice this[string mac] => _devices.FirstOrDefault(d => d.Mac.Equals(PhysicalAddress.Parse(mac)));

        private void Receive()
        {
            var datagram = new byte[4096];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = _listener.ReceiveFrom(datagram, ref from);
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }

                var lines = Encoding.UTF8.GetString(datagram, 0, length).Split('\n');
                if (!lines[0].StartsWith(Header, StringComparison.Ordinal))
                {
                    continue;
                }

                var command = lines[0].Substring(Header.Length);
                var fields = lines.Skip(1).Where(l => l.Contains('='))
                    .Select(l => l.Split(new[] { '=' }, 2))
                    .ToDictionary(p => p[0], p => p[1]);
                var to = fields.TryGetValue("to", out var mac) ? PhysicalAddress.Parse(mac) : null;
                foreach (var device in _devices.Where(d => to == null || d.Mac.Equals(to)))
                {
                    var reply = device.Handle(command, fields);
                    if (reply != null)
                    {
                        var text = Header + "reply\nmac=" + FormatMac(device.Mac) + "\n" + reply;
                        var bytes = Encoding.UTF8.GetBytes(text);
                        _sender.Send(bytes, bytes.Length, (IPEndPoint)from);
                    }
                }
            }
        }

        internal static string FormatMac(PhysicalAddress mac)
            => string.Join("-", mac.GetAddressBytes().Select(b => b.ToString("x2")));

        /// <summary>
        /// Stops answering.
        /// </summary>
        public void Dispose()
        {
            _listener.Dispose();
            _thread.Join();
            _sender.Dispose();
        }
    }

    /// <summary>
    /// One SHICP or legacy HICP module: its settings, which a configure changes, and what it did.
    /// </summary>
    public sealed class HicpDevice
    {
        private static readonly string[] AddressKeys = { "ip", "mask", "gw", "dns1", "dns2" };
        private readonly object _lock = new object();
        private readonly ModuleSpec _spec;
        private readonly bool _shicp;

        internal HicpDevice(ModuleSpec spec)
        {
            _spec = spec;
            _shicp = spec.Kind == "shicp";
            Mac = PhysicalAddress.Parse(spec.Get("mac"));
            foreach (var key in AddressKeys)
            {
                spec.Values[key] = IPAddress.Parse(spec.Get(key, "0.0.0.0")).ToString();
            }
        }

        /// <summary>Gets the module's MAC.</summary>
        public PhysicalAddress Mac { get; }

        /// <summary>Gets how often the module winked.</summary>
        public int Winks { get; private set; }

        /// <summary>Gets how often the module restarted.</summary>
        public int Restarts { get; private set; }

        /// <summary>Gets the mode ("now" or "delayed") of the last restart the module was told.</summary>
        public string RestartMode { get; private set; }

        /// <summary>Gets one of the module's settings by its file key.</summary>
        public string Get(string key)
        {
            lock (_lock)
            {
                return _spec.Get(key);
            }
        }

        /// <summary>
        /// Acts on one request; returns the reply's lines after the MAC, or null for no reply.
        /// </summary>
        internal string Handle(string command, IDictionary<string, string> fields)
        {
            lock (_lock)
            {
                var password = _spec.Get("password");
                var authorised = password.Length == 0 || (fields.TryGetValue("password", out var given) && given == password);
                switch (command)
                {
                    case "discover":
                        return "message=discovered\n" + Payload();
                    case "configure":
                        return authorised ? "message=" + Configure(fields) + "\n" : "message=authfailed\n";
                    case "wink":
                        if (!_shicp)
                        {
                            // A legacy module winks without answering; a wrong password does not wink.
                            Winks += authorised ? 1 : 0;
                            return null;
                        }
                        if (_spec.Get("wink", "1") != "1")
                        {
                            return "message=unsupported\n";
                        }
                        Winks += authorised ? 1 : 0;
                        return authorised ? "message=winked\n" : "message=authfailed\n";
                    case "restart":
                        if (_shicp && authorised)
                        {
                            Restarts++;
                            RestartMode = fields["mode"];
                        }
                        return !_shicp ? null : authorised ? "message=restarted\n" : "message=authfailed\n";
                    case "massrestart":
                        Restarts += _shicp ? 1 : 0;
                        return null;
                    case "ping":
                        return _shicp ? "message=pinged\n" : null;
                    default:
                        return _shicp ? "message=unsupported\n" : null;
                }
            }
        }

        private string Configure(IDictionary<string, string> fields)
        {
            fields.TryGetValue("hostname", out var hostname);
            fields.TryGetValue("newpassword", out var newPassword);
            if (_shicp && (hostname ?? string.Empty).Length > int.Parse(_spec.Get("hostmax", "64")))
            {
                return "hostnametoolong";
            }
            if (_shicp && (newPassword ?? string.Empty).Length > int.Parse(_spec.Get("passmax", "32")))
            {
                return "passwordtoolong";
            }
            if (AddressKeys.Any(key => fields.TryGetValue(key, out var value) && !IPAddress.TryParse(value, out _))
                || (fields.TryGetValue("dhcp", out var dhcp) && dhcp != "0" && dhcp != "1"))
            {
                return "invalidconfiguration";
            }

            foreach (var key in AddressKeys.Concat(new[] { "dhcp" }).Where(fields.ContainsKey))
            {
                _spec.Values[key] = fields[key];
            }
            if (hostname != null)
            {
                _spec.Values["host"] = hostname;
            }
            if (newPassword != null)
            {
                _spec.Values["password"] = newPassword;
            }
            return "configured";
        }

        private string Payload()
        {
            var text = new StringBuilder();
            foreach (var key in AddressKeys)
            {
                text.Append(key).Append('=').Append(_spec.Get(key)).Append('\n');
            }
            text.Append("dhcp=").Append(_spec.Get("dhcp", "0")).Append('\n');
            text.Append("hostname=").Append(_spec.Get("host")).Append('\n');
            var hasPassword = _spec.Get("password").Length > 0 ? "1" : "0";
            if (_shicp)
            {
                var messages = _spec.Get("wink", "1") == "1" ? "0,1,2,3,4,5,255" : "0,1,2,4,5,255";
                text.Append("shicp=1\nauth=").Append(hasPassword)
                    .Append("\ndescription=").Append(_spec.Get("desc"))
                    .Append("\nversion=").Append(_spec.Get("version"))
                    .Append("\nmessages=").Append(messages)
                    .Append("\nhostnamemax=").Append(_spec.Get("hostmax", "64"))
                    .Append("\npasswordmax=").Append(_spec.Get("passmax", "32")).Append('\n');
            }
            else
            {
                text.Append("passwordstate=").Append(hasPassword)
                    .Append("\nfieldbus=").Append(_spec.Get("fieldbus")).Append('\n');
                AppendVersion(text, "module", _spec.Get("version"));
                AppendVersion(text, "kernel", _spec.Get("kernel"));
            }
            return text.ToString();
        }

        private static void AppendVersion(StringBuilder text, string name, string version)
        {
            var parts = version.Split('.');
            if (parts.Length == 3)
            {
                text.Append(name).Append("high=").Append(parts[0]).Append('\n')
                    .Append(name).Append("low=").Append(parts[1]).Append('\n')
                    .Append(name).Append("build=").Append(parts[2]).Append('\n');
            }
        }
    }
}
