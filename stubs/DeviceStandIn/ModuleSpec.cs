// Part of the device stand-in (stubs/DeviceStandIn), not a device: one module line of its file,
// which says which module the stand-in plays and with what settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Torrelio.DeviceStandIn
{
    /// <summary>
    /// One module of the stand-in's file: a line "kind;key=value;key=value...", where kind is
    /// shicp, hicp or at. Blank lines and lines starting with '#' are passed over.
    /// </summary>
    public sealed class ModuleSpec
    {
        public ModuleSpec(string kind, IDictionary<string, string> values)
        {
            Kind = kind;
            Values = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
        }

        public string Kind { get; }

        public Dictionary<string, string> Values { get; }

        public string Get(string key, string defaultValue = "")
            => Values.TryGetValue(key, out var value) ? value : defaultValue;

        public static ModuleSpec Parse(string line)
        {
            var fields = line.Split(';');
            var values = fields.Skip(1)
                .Select(field => field.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0].Trim(), pair => pair.Length > 1 ? pair[1].Trim() : string.Empty);
            return new ModuleSpec(fields[0].Trim().ToLowerInvariant(), values);
        }

        public static IList<ModuleSpec> Load(string path)
            => File.ReadAllLines(path)
                .Where(line => line.Trim().Length > 0 && !line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                .Select(Parse)
                .ToList();
    }
}
