/*
 * Parses the argument list once in the constructor into a case-insensitive map of keys and a list
 * of positional arguments. The typed getters return the caller's default when a key is absent or
 * has no value, and the numeric ones do the same when the value doesn't parse.
 */
using System.Globalization;

namespace LORNEREX.Net;

/// <summary>Tiny <c>--key=value</c> / <c>--flag</c> argv parser.</summary>
public sealed class CliArgs
{
    private readonly Dictionary<string, string?> _map = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> Positional = new();

    public CliArgs(IEnumerable<string> args)
    {
        var list = args.ToList();
        for (int i = 0; i < list.Count; i++)
        {
            string a = list[i];
            if (!a.StartsWith("--")) { Positional.Add(a); continue; }
            string key = a[2..];
            string? val = null;
            int eq = key.IndexOf('=');
            // "--port=7777" splits into key "port" and value "7777". Without '=', the next
            // argument becomes the value unless it also starts with "--", so "--bot --port 9"
            // gives bot=null and port="9".
            if (eq >= 0) { val = key[(eq + 1)..]; key = key[..eq]; }
            else if (i + 1 < list.Count && !list[i + 1].StartsWith("--")) val = list[++i];
            // A repeated key keeps its last value.
            _map[key] = val;
        }
    }
    public bool Has(string k) => _map.ContainsKey(k);
    /// <summary>
    /// A bare flag is stored with a null value, so Has returns true while Str still returns the
    /// default.
    /// </summary>
    public string Str(string k, string def) => _map.TryGetValue(k, out var v) && v is not null ? v : def;
    public int Int(string k, int def) =>
        _map.TryGetValue(k, out var v) && int.TryParse(v, out int i) ? i : def;
    public float Float(string k, float def) =>
        _map.TryGetValue(k, out var v) && float.TryParse(v, CultureInfo.InvariantCulture, out float f) ? f : def;
}
