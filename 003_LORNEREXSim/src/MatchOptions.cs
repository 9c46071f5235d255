namespace LORNEREX.Sim;

/// <summary>Tunables for a match.</summary>
public sealed class MatchOptions
{
    /// <summary>Arena preset: squads of two, four players, short timers.</summary>
    public static MatchOptions Arena(int seed = 1337) => new()
    {
        Seed = seed, Mode = MatchMode.Arena, SquadSize = 2, FillBotsTo = 4,
        WarmupTime = 10f, CountdownTime = 3f, EndedTime = 8f, RespawnTime = 2f,
    };

    public int Seed = 1337;

    // --- match flow ---
    public MatchMode Mode = MatchMode.BattleRoyale;
    /// <summary>
    /// In Arena this is the exact player count; in BattleRoyale a cap on humans plus bots.
    /// </summary>
    public int FillBotsTo = 60;           // BattleRoyale: humans + bots <= this. Arena: total players = this.
    public int MinHumansToStart = 1;
    public bool AllowBotOnlyMatch = false;
    public float WarmupTime = 45f;
    public float CountdownTime = 5f;
    public float EndedTime = 12f;
    public bool AutoRestart = true;
    public float ZoneTimeScale = 1f;

    // --- gameplay ---
    public float FriendlyFireMult = 0.5f; // squad-mates deal this fraction
    public float RespawnTime = 4f;
    /// <summary>
    /// Bot skill is drawn from this range; BotBrain clamps it into 0..1 anyway.
    /// </summary>
    public float BotSkillMin = 0.3f, BotSkillMax = 0.9f;
    public int MaxRewindTicks = 18;
    public int MaxQueuedInputs = 8;
    public int SquadSize = 4;
    /// <summary>Arena: first to this many round wins takes the match.</summary>
    public int RoundsToWin = 5;

    /// <summary>Arena: enclosure radius.</summary>
    public float ArenaRadius = 22f;
    /// <summary>Arena: round-over dwell time.</summary>
    public float RoundOverTime = 4f;
}
