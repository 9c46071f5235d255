/*
 * Writes analytics as one JSON object per line to an optional file: per-second server figures,
 * selected events and one summary per match. Event also tallies kills and downs per attacker
 * weapon, and Summary reports that tally. ResetMatch is the only member that clears the tally, so
 * without it counts carry over into the next match. With no path every write is a no-op, but the
 * tallies are still kept.
 */
using System.Text.Json;
using LORNEREX.Sim;

namespace LORNEREX.Net;

/// <summary>Lightweight JSON-lines analytics: one record per server second,
/// one per notable event, one summary per match. Feed this straight into any
/// dashboard or pandas for weapon-balance / TTK tuning.</summary>
public sealed class Telemetry : IDisposable
{
    /// <summary>
    /// IncludeFields makes public fields serialize alongside properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };
    private readonly StreamWriter? _out;
    /// <summary>
    /// Keyed by the weapon the attacker holds when the event is handled, which need not be the
    /// weapon that landed the blow.
    /// </summary>
    private readonly Dictionary<WeaponId, (int Kills, int Downed)> _weaponKills = new();

    public Telemetry(string? path)
    {
        // A null or empty path leaves the writer null, which turns every Write into a no-op.
        if (string.IsNullOrEmpty(path)) return;
        // The parent folder of the resolved path is created first, so a path into a missing folder
        // still works.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // append: false truncates any existing file. AutoFlush pushes each line to disk as soon as
        // it is written.
        _out = new StreamWriter(path, append: false) { AutoFlush = true };
    }

    public void Write(object o) => _out?.WriteLine(JsonSerializer.Serialize(o, Json));

    public void ServerSecond(GameServer s)
    {
        var m = s.Match;
        Write(new
        {
            kind = "server",
            tick = m.Tick,
            phase = m.Phase.ToString(),
            clients = s.Stats.Clients,
            players = s.Stats.Players,
            bots = s.Stats.Bots,
            alive = m.AlivePlayerCount(),
            squads = m.AliveSquadCount(),
            tick_ms_avg = Math.Round(s.Stats.TickMsAvg, 3),
            tick_ms_max = Math.Round(s.Stats.TickMsMax, 3),
            out_kb = s.Stats.BytesOutPerSec / 1024d,
            in_kb = s.Stats.BytesInPerSec / 1024d,
            snapshot_bytes = Math.Round(s.Stats.SnapshotBytesAvg),
            snapshot_entities = s.Stats.EntitiesPerSnapshotAvg,
            max_input_queue = s.Stats.MaxInputQueue,
            zone_r = Math.Round(m.Zone.Radius),
        });
    }

    public void Event(Match m, in GameEvent e)
    {
        // Tally kills and downs by the attacker's weapon.
        if (e.Kind is EventKind.Killed or EventKind.Downed && e.A >= 0 && m.Players[e.A] is { } pl)
        {
            var w = pl.State.Weapon;
            // A weapon with no entry yet starts from (0, 0).
            var prev = _weaponKills.GetValueOrDefault(w);
            _weaponKills[w] = e.Kind == EventKind.Killed
                ? (prev.Kills + 1, prev.Downed) : (prev.Kills, prev.Downed + 1);
        }
        // Only these event kinds are written (a kick that breaks a guard is a Kick with Extra 1);
        // other kinds still feed the weapon tally above when they are kills or downs.
        if (e.Kind is EventKind.Killed or EventKind.Downed or EventKind.Revived or EventKind.BledOut
                   or EventKind.GuardBreak or EventKind.SquadEliminated
            || e.Kind == EventKind.Kick && e.Extra == 1)
            Write(new { kind = "event", tick = e.Tick, type = e.Kind.ToString(), a = e.A, b = e.B,
                        value = e.Value, extra = e.Extra });
    }

    public object Summary(Match m)
    {
        var stats = m.Stats;
        // Empty player slots are dropped before any counting.
        var players = m.Players.Where(p => p is not null).Select(p => p!).ToList();
        var obj = new
        {
            kind = "match",
            match = m.MatchNumber,
            seed = m.Options.Seed,
            duration_s = Math.Round(m.LiveDuration, 1),
            winner_squad = m.WinnerSquad,
            winner_names = players.Where(p => p.Squad == m.WinnerSquad).Select(p => p.Name).ToArray(),
            participants = players.Count,
            humans = players.Count(p => !p.IsBot),
            attacks = stats.Attacks, hits = stats.Hits, head_hits = stats.HeadHits,
            parries = stats.Parries,
            parry_ratio = stats.Hits + stats.Parries > 0
                ? Math.Round(stats.Parries / (double)(stats.Hits + stats.Parries), 3) : 0,
            feints = stats.Feints, morphs = stats.Morphs,
            kicks = stats.Kicks, kick_breaks = stats.KickBreaks,
            glances = stats.Glances, guard_breaks = stats.GuardBreaks,
            friendly_hits = stats.FriendlyHits,
            downs = stats.Downs, kills = stats.Kills, revives = stats.Revives,
            pickups = stats.Pickups, items_used = stats.ItemsUsed,
            avg_ttk_s = Math.Round(stats.AvgTtk, 2),
            inputs_dropped = stats.InputsDropped,
            starved_ticks = stats.StarvedTicks,
            bot_stuck_events = players.Sum(p => p.Brain?.StuckEvents ?? 0),
            weapon_usage = _weaponKills.ToDictionary(kv => kv.Key.ToString(),
                kv => new { kills = kv.Value.Kills, downs = kv.Value.Downed }),
            top = players.OrderByDescending(p => p.Stats.Kills).ThenByDescending(p => p.Stats.DamageDealt)
                         .Take(5).Select(p => new {
                             name = p.Name, kills = p.Stats.Kills, downs = p.Stats.Downs,
                             dmg = Math.Round(p.Stats.DamageDealt), weapon = p.State.Weapon.ToString(),
                         }).ToArray(),
        };
        Write(obj);
        // Returns the same anonymous object it wrote, so callers can use the summary without
        // reading the file.
        return obj;
    }
    /// <summary>
    /// Clears the weapon tally, which Summary otherwise keeps reporting across matches.
    /// </summary>
    public void ResetMatch() => _weaponKills.Clear();
    public void Dispose() => _out?.Dispose();
}
