/*
 * Parses launch arguments into a key-to-value map that typed getters read, falling back when a key
 * is absent, empty or unparsable.
 */
using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace LORNEREX.Client;

/// <summary>CLI/launch flags: `--connect host:port`, `--name`, `--squad`, `--seed`, `--bots`, `--warmup`,
/// `--sandbox`. Accepts both `--key value` and `--key=value`.</summary>
public sealed class Args
{
    private readonly Dictionary<string, string> _v = new();
    public Args(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            // Bare tokens are skipped unless taken as the preceding flag's value; a repeated key
            // keeps its last value.
            if (!args[i].StartsWith("--")) continue;
            var k = args[i][2..];
            var eq = k.IndexOf('=');
            // "--a=b=c" splits at the first '=', storing "b=c" under "a".
            if (eq >= 0) _v[k[..eq]] = k[(eq + 1)..];
            else { var next = i + 1 < args.Length && !args[i + 1].StartsWith("--"); _v[k] = next ? args[++i] : ""; }
        }
    }
    public static Args FromOS() => new(OS.GetCmdlineUserArgs());   // user args only (post "--")
    public bool Has(string k) => _v.ContainsKey(k);
    public string? Get(string k) => _v.TryGetValue(k, out var v) ? v : null;
    public string Get(string k, string fallback) => string.IsNullOrEmpty(Get(k)) ? fallback : Get(k)!;
    public int Int(string k, int fallback) => int.TryParse(Get(k), out var n) ? n : fallback;
    /// <summary>
    /// Invariant culture parses "0.5" the same under any locale.
    /// </summary>
    public float Float(string k, float fallback) => float.TryParse(Get(k), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : fallback;
}
