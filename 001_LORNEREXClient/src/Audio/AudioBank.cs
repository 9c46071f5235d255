/*
 * Registers every playable sound once, in the static constructor, as a SoundDef keyed by id, with
 * variant file lists built by S, K, One and Cat. Callers look definitions up with TryGet or All,
 * then pass one to Load, which turns its files into streams on first request and caches the result
 * per id. BusName maps a definition's AudioBus to the bus name strings that AudioBuses creates.
 * Definitions are filled only by the static constructor, so the table is complete before any
 * member is used.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORNEREX.Client.Audio;

/// <summary>
/// Every sound the client can play, by id, with its variant files, bus and mix settings.
/// </summary>
public static class AudioBank
{
    const string Root = "res://assets/audio/";
    /// <summary>
    /// Keyed by sound id; D assigns by index, so a repeated id silently replaces the earlier
    /// definition.
    /// </summary>
    static readonly Dictionary<string, SoundDef> Defs = new();
    /// <summary>
    /// Per-id stream cache filled by Load; once an id is cached, its files are never checked on
    /// disk again.
    /// </summary>
    static readonly Dictionary<string, AudioStream[]> Streams = new();

    public static IEnumerable<SoundDef> All => Defs.Values;

    // Variant file lists, named like the assets.
    static string[] S(string name, int n) => Enumerable.Range(0, n).Select(i => $"synth/{name}_{i}").ToArray();
    /// <summary>
    /// Same pattern as S but under kenney/; K("cloth", 4) yields kenney/cloth_0 through
    /// kenney/cloth_3, numbered 0 to n-1.
    /// </summary>
    static string[] K(string name, int n) => Enumerable.Range(0, n).Select(i => $"kenney/{name}_{i}").ToArray();
    static string[] One(string path) => new[] { path };
    /// <summary>
    /// Concatenates lists in argument order and keeps duplicates, so Cat(K("cloth", 4),
    /// K("cloth_belt", 2)) gives six files.
    /// </summary>
    static string[] Cat(params string[][] parts) => parts.SelectMany(p => p).ToArray();

    /// <summary>
    /// Positional arguments after db fill pitchVar, maxDist, unit and prio in that order; anything
    /// left out takes .06, 45, 4, 5 and no loop.
    /// </summary>
    static void D(string id, string[] files, AudioBus bus, float db,
                  float pitchVar = .06f, float maxDist = 45f, float unit = 4f, int prio = 5,
                  bool loop = false)
        => Defs[id] = new SoundDef(id, files, bus, db, pitchVar, maxDist, unit, prio, loop);

    /// <summary>
    /// Runs once before the first access to any member, so TryGet and All always see the full
    /// table.
    /// </summary>
    static AudioBank()
    {
        // Weapon swings.
        D("whoosh.light",  S("whoosh_light", 4),  AudioBus.Sfx, -4, prio: 6, maxDist: 45);
        D("whoosh.medium", S("whoosh_medium", 4), AudioBus.Sfx, -3, prio: 6, maxDist: 45);
        D("whoosh.heavy",  S("whoosh_heavy", 4),  AudioBus.Sfx, -1, prio: 6, maxDist: 45);
        D("whoosh.stab",   S("whoosh_stab", 3),   AudioBus.Sfx, -3, prio: 6, maxDist: 45);
        D("whoosh.kick",   S("whoosh_kick", 2),   AudioBus.Sfx, -6, prio: 5, maxDist: 30);

        // Wind-ups.
        D("tell.slash",    S("tell_slash", 3),    AudioBus.Sfx, -2, .04f, 32, prio: 7);
        D("tell.overhead", S("tell_overhead", 3), AudioBus.Sfx, -4, .04f, 32, prio: 7);
        D("tell.stab",     S("tell_stab", 3),     AudioBus.Sfx, -5, .04f, 32, prio: 7);
        // Positional here: pitchVar .10, maxDist 18, unit 2, prio 3.
        D("tell.cloth",    Cat(K("cloth", 4), K("cloth_belt", 2)), AudioBus.Sfx, -12, .10f, 18, 2, 3);

        // Parry and guardbreak carry the top priority of 10 and a 70 maxDist, the widest of the
        // combat sounds.
        D("parry",       S("parry", 4),                   AudioBus.Sfx, 0, pitchVar: .05f, maxDist: 70, unit: 6, prio: 10);
        D("parry.guard", One("kenney/metal_click"),       AudioBus.Sfx, -4, pitchVar: .10f, maxDist: 20, unit: 2, prio: 4);
        D("guardbreak",  S("guard_break", 2),             AudioBus.Sfx, 0, pitchVar: .04f, maxDist: 70, unit: 6, prio: 10);

        // Impacts.
        D("hit.flesh",   Cat(K("punch_heavy", 5), K("punch_med", 5)), AudioBus.Sfx, -1, .08f, prio: 9);
        D("hit.slice",   Cat(S("slice", 4), K("knife_slice", 2), One("kenney/chop")),
                                                                    AudioBus.Sfx, -6, .08f, prio: 8);
        D("hit.armor",   Cat(K("plate_heavy", 5), K("plate_med", 5)), AudioBus.Sfx, 2, pitchVar: .08f, prio: 9);
        D("hit.head",    S("helmet_tonk", 3),              AudioBus.Sfx, -3, pitchVar: .05f, prio: 9);
        D("glance.wood", K("wood_heavy", 5),               AudioBus.Sfx, -2, .08f, prio: 8);
        D("glance.stone", K("stone_hit", 5),               AudioBus.Sfx, 0, .08f, prio: 8);
        D("kick.thud",   S("kick_thud", 3),                AudioBus.Sfx, -5, prio: 8);
        D("kick.body",   K("soft_heavy", 5),               AudioBus.Sfx, -5, .08f, prio: 7);

        D("feint",       S("feint", 3),                    AudioBus.Sfx, -6, prio: 6, maxDist: 25);
        // The riposte opens a punish window, so it has to read above the
        // hit it sets up.
        D("riposte",     K("draw", 3),                     AudioBus.Sfx, 2, .05f, maxDist: 30, prio: 8);
        // Reuses the soft_heavy set also used by kick.body and ui.damage, under its own mix
        // settings.
        D("downed",      K("soft_heavy", 5),               AudioBus.Sfx, -2, .08f,          maxDist: 35, prio: 8);

        // Footsteps by surface.
        D("step.grass",  K("step_grass", 5),               AudioBus.Sfx, -5, .1f, maxDist: 20, unit: 1.5f, prio: 2);
        // Dirt has ten variants where the other surfaces have five. Every movement sound uses
        // pitchVar .1 (jump and land use .08), unit 1.5, and a short maxDist.
        D("step.dirt",   K("step_dirt", 10),               AudioBus.Sfx, -8, .1f, maxDist: 20, unit: 1.5f, prio: 2);
        D("step.stone",  K("step_stone", 5),               AudioBus.Sfx, -8, .1f, maxDist: 20, unit: 1.5f, prio: 2);
        D("step.wood",   K("step_wood", 5),                AudioBus.Sfx, -7, .1f, maxDist: 20, unit: 1.5f, prio: 2);
        D("step.sand",   K("step_sand", 5),                AudioBus.Sfx, -9, .1f, maxDist: 20, unit: 1.5f, prio: 2);
        D("step.water",  S("splash", 3),                   AudioBus.Sfx, -9, .1f, maxDist: 20, unit: 1.5f, prio: 2);
        D("swim",        S("swim", 2),                     AudioBus.Sfx, -9, .1f, maxDist: 20, unit: 1.5f, prio: 2);
        D("crawl",       K("cloth", 4),                    AudioBus.Sfx, -12, .1f, maxDist: 15, unit: 1.5f, prio: 2);
        // Quietest entry at -22 dB and the lowest priority of 1.
        D("armor.rattle", K("plate_light", 5),             AudioBus.Sfx, -22, .12f, maxDist: 15, unit: 1.5f, prio: 1);
        D("jump",        K("cloth_belt", 2),               AudioBus.Sfx, -11, .08f, maxDist: 15, unit: 1.5f, prio: 2);
        D("land",        K("soft_med", 5),                 AudioBus.Sfx, -7, .08f, maxDist: 20, unit: 1.5f, prio: 3);

        D("pickup.weapon", K("draw", 3),                   AudioBus.Sfx, -4, .05f, maxDist: 15, unit: 2, prio: 5);
        D("pickup.plate",  One("kenney/metal_latch"),      AudioBus.Sfx, -4, .08f, maxDist: 15, unit: 2, prio: 5);
        D("pickup.bandage", K("cloth", 4),                 AudioBus.Sfx, -6, .08f, maxDist: 15, unit: 2, prio: 5);

        // Item use: start and finish.
        D("item.plate.start",    K("belt", 2),             AudioBus.Sfx, -6, .06f, maxDist: 15, unit: 2, prio: 4);
        D("item.plate.done",     One("kenney/metal_latch"), AudioBus.Sfx, -3, .06f, maxDist: 15, unit: 2, prio: 5);
        D("item.bandage.start",  K("cloth", 4),            AudioBus.Sfx, -7, .06f, maxDist: 15, unit: 2, prio: 4);
        D("item.bandage.done",   K("cloth_belt", 2),       AudioBus.Sfx, -6, .06f, maxDist: 15, unit: 2, prio: 4);

        // UI cues go on their own bus.
        D("ui.click",      K("ui_click", 5),               AudioBus.Ui, -8,  .05f, maxDist: 45, unit: 4, prio: 5);
        // UI cues restate the default maxDist and unit explicitly.
        D("ui.hover",      K("ui_hover", 3),               AudioBus.Ui, -18, .05f, maxDist: 45, unit: 4, prio: 5);
        D("ui.hitmarker",   K("ui_tick", 2),                AudioBus.Ui, -2,  .03f, maxDist: 45, unit: 4, prio: 5);
        D("ui.damage",     K("soft_heavy", 5),             AudioBus.Ui, -7,  .08f, maxDist: 45, unit: 4, prio: 5);
        // Single-file stingers set pitchVar to 0.
        D("ui.kill",       One("synth/stinger_kill"),      AudioBus.Ui, -3,  0, maxDist: 45, unit: 4, prio: 5);
        D("ui.down",        One("synth/stinger_down"),      AudioBus.Ui, -5,  0, maxDist: 45, unit: 4, prio: 5);
        D("ui.squad_alert", One("synth/stinger_squad_alert"), AudioBus.Ui, -3, 0, maxDist: 45, unit: 4, prio: 5);
        D("ui.revived",     One("synth/stinger_revived"),   AudioBus.Ui, -4,  0, maxDist: 45, unit: 4, prio: 5);
        D("ui.zone_warning", One("synth/rin_zone"),         AudioBus.Ui, -4,  0, maxDist: 45, unit: 4, prio: 5);
        D("ui.taiko",      S("taiko", 3),                  AudioBus.Ui, -3,  .02f, maxDist: 45, unit: 4, prio: 5);
        D("ui.taiko_big",  One("synth/taiko_big"),         AudioBus.Ui, -1,  0, maxDist: 45, unit: 4, prio: 5);
        D("ui.victory",    One("synth/stinger_victory"),   AudioBus.Ui, -2,  0, maxDist: 45, unit: 4, prio: 5);
        D("ui.eliminated", One("synth/stinger_eliminated"), AudioBus.Ui, -2, 0, maxDist: 45, unit: 4, prio: 5);
        D("ui.confirm",   One("kenney/ui_confirm"),        AudioBus.Ui, -8,  0, maxDist: 45, unit: 4, prio: 5);

        // loop: true makes Load switch on looping for Ogg Vorbis streams of this id.
        D("loop.heartbeat", One("synth/loop_heartbeat"),   AudioBus.Ui,   -5, 0, maxDist: 45,  unit: 4,  prio: 5, loop: true);
        D("loop.revive",    One("synth/loop_revive"),      AudioBus.Ui,  -16, 0, maxDist: 45,  unit: 4,  prio: 5, loop: true);
        // Unlike the other loops, the zone hum runs on the SFX bus, so the muffle filter and
        // reverb that AudioBuses.Ensure adds there apply to it.
        D("loop.zone_hum",  One("synth/loop_zone_hum"),    AudioBus.Sfx,  -3, 0, maxDist: 80,  unit: 10, prio: 4, loop: true);
        D("loop.crackle",   One("synth/loop_crackle"),     AudioBus.Sfx,  -8, 0, maxDist: 45,  unit: 4,  prio: 5, loop: true);
        D("loop.wind",      One("synth/loop_wind"),        AudioBus.Ambience, -9, 0, maxDist: 45, unit: 4, prio: 5, loop: true);
        D("loop.water",     One("synth/loop_water"),       AudioBus.Ambience, -6, 0, maxDist: 45, unit: 4, prio: 5, loop: true);
        D("music.koto",     One("synth/music_koto"),       AudioBus.Music, -6, 0, maxDist: 45, unit: 4, prio: 5, loop: true);

        D("amb.birds",       Cat(S("birds", 6), S("uguisu", 2)), AudioBus.Ambience, -15, .08f, maxDist: 70, unit: 8, prio: 1);
        D("amb.bamboo.knock", S("bamboo_knock", 4),        AudioBus.Ambience, -15, .1f, maxDist: 30, unit: 4, prio: 1);
        D("amb.bamboo.creak", Cat(S("bamboo_creak", 3), K("creak", 3)), AudioBus.Ambience, -17, .1f, maxDist: 30, unit: 4, prio: 1);
        // maxDist 600 and unit 60 are far above every other entry.
        D("amb.temple_bell", One("synth/temple_bell"),     AudioBus.Ambience, -4, .01f, maxDist: 600, unit: 60, prio: 3);
    }

    /// <summary>
    /// Returns false for an unknown id, leaving def at its default.
    /// </summary>
    public static bool TryGet(string id, out SoundDef def) => Defs.TryGetValue(id, out def);

    /// <summary>Load every file for a definition, once. Missing files are skipped, loudly.</summary>
    public static AudioStream[] Load(SoundDef def)
    {
        // Cache hit returns the same array instance on every call.
        if (Streams.TryGetValue(def.Id, out var cached)) return cached;
        var list = new List<AudioStream>();
        foreach (string f in def.Files)
        {
            string path = Root + f + ".ogg";
            // A missing file is reported and skipped, so the result can hold fewer streams than
            // def.Files, or none.
            if (!ResourceLoader.Exists(path)) { GD.PrintErr($"[audio] missing {path}"); continue; }
            var stream = GD.Load<AudioStream>(path);
            // Only Ogg Vorbis streams get Loop set; other stream types are added unchanged even
            // when def.Loop is true.
            if (def.Loop && stream is AudioStreamOggVorbis v) v.Loop = true;
            list.Add(stream);
        }
        var arr = list.ToArray();
        // Cached even when empty, so an id with no files present keeps returning an empty array
        // without printing the error again.
        Streams[def.Id] = arr;
        return arr;
    }

    /// <summary>
    /// The default arm sends Music, and any other value, to "Music".
    /// </summary>
    public static string BusName(AudioBus b) => b switch
    {
        AudioBus.Sfx => "SFX",
        AudioBus.Ambience => "Ambience",
        AudioBus.Ui => "UI",
        _ => "Music",
    };
}
