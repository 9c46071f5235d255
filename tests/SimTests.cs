/*
 * Tests the simulation directly, without the engine: the same seed gives the same world, and the
 * battle royale, arena and sandbox matches are stepped tick by tick to their outcomes. Further
 * tests cover the yaw and box frame conventions, weapon sweeps against hit zones, where watchtower
 * loot spots lie, and a bot's heading while it heals. RunUntil steps a match the way a host would,
 * with a tick budget set in seconds, and collects every event along the way.
 */
using System.Numerics;
using LORNEREX.Sim;
using Xunit;

namespace LORNEREX.Tests;

public class SimTests
{
    /// <summary>World generation is slow, so the tests share one map.</summary>
    internal static readonly WorldMap World = WorldMap.Generate(1337);

    /// <summary>Steps the match as a host does, clearing each tick's events after looking at them.</summary>
    static List<GameEvent> RunUntil(Match m, Func<bool> done, float seconds)
    {
        var seen = new List<GameEvent>();
        // The budget is seconds times TickRate, truncated; at a 30 Hz rate, 10 s would give 300
        // steps.
        int ticks = (int)(seconds * SimConst.TickRate);
        // done is checked before each step, so a condition that is already true takes no steps.
        for (int i = 0; i < ticks && !done(); i++)
        {
            // Clearing before Step leaves only this tick's events, so each event lands in seen
            // once.
            m.Events.Clear();
            m.Step();
            seen.AddRange(m.Events);
        }
        // The failure message carries the phase and tick the match had reached.
        Assert.True(done(), $"not reached within {seconds}s (phase {m.Phase}, tick {m.Tick})");
        return seen;
    }

    [Fact]
    public void WorldFromASeedIsTheSameEachTime()
    {
        // A second generation from seed 1337 must match the shared map in heights, boxes, trees
        // and POI names.
        var again = WorldMap.Generate(1337);
        Assert.Equal(World.Heights, again.Heights);
        Assert.Equal(World.Boxes.Select(b => b.Center), again.Boxes.Select(b => b.Center));
        Assert.Equal(World.Trees.Select(t => t.Pos), again.Trees.Select(t => t.Pos));
        Assert.Equal(World.Pois.Select(p => p.Name), again.Pois.Select(p => p.Name));
    }

    [Fact]
    public void BattleRoyaleFillsWithBotsPlaysToAWinnerAndRestarts()
    {
        // One human plus FillBotsTo 40 gives the 39 bots checked below; the short warmup and ended
        // times keep the phases within their budgets.
        var m = new Match(World, new MatchOptions { FillBotsTo = 40, WarmupTime = 2f, ZoneTimeScale = 0.2f, EndedTime = 2f });
        m.AddPlayer("Knight", "alpha", false);
        RunUntil(m, () => m.Phase == MatchPhase.Countdown, 10);
        Assert.Equal(39, m.BotCount);
        RunUntil(m, () => m.Phase == MatchPhase.Live, 10);
        var events = RunUntil(m, () => m.Phase == MatchPhase.Ended, 600);
        Assert.Contains(events, e => e.Kind == EventKind.Hit);
        // There must be exactly one MatchWon event, and its A field carries the winning squad.
        var won = Assert.Single(events, e => e.Kind == EventKind.MatchWon);
        Assert.Equal(m.WinnerSquad, won.A);
        Assert.True(m.WinnerSquad >= 0);
        // After Ended the match goes back to Warmup with every active player alive.
        RunUntil(m, () => m.Phase == MatchPhase.Warmup, 10);
        Assert.All(m.ActivePlayers, p => Assert.Equal(Life.Alive, p.State.Life));
    }

    [Fact]
    public void ArenaPlaysRoundsToAMatchWin()
    {
        var m = new Match(World, MatchOptions.Arena());
        m.AddPlayer("Knight", "alpha", false);
        var events = RunUntil(m, () => m.Phase == MatchPhase.Ended, 600);
        // The human and the bots come to four active players.
        Assert.Equal(4, m.ActivePlayers.Count());
        var rounds = events.Where(e => e.Kind == EventKind.RoundWon).ToList();
        // The winner's RoundWon events and its RoundWins entry must both equal RoundsToWin.
        Assert.Equal(m.Options.RoundsToWin, rounds.Count(r => r.A == m.WinnerSquad));
        Assert.Equal(m.Options.RoundsToWin, m.RoundWins[m.WinnerSquad]);
        Assert.Contains(events, e => e.Kind == EventKind.Hit);
    }

    [Fact]
    public void SandboxRespawnsTheFallen()
    {
        var m = new Match(World, new MatchOptions { Mode = MatchMode.Sandbox, FillBotsTo = 4 });
        for (int i = 0; i < 3; i++) m.AddPlayer($"Sparring{i + 1}", null!, isBot: true);
        int me = m.AddPlayer("Knight", "alpha", false);
        // The human walks up to the sparring bots, which then fight it down.
        uint seq = 0;
        int fallen = -1;
        RunUntil(m, () =>
        {
            // Besides testing for a death, the condition steers the human at the first bot each
            // tick, with its yaw aimed along the offset between them.
            var s = m.Players[me]!.State;
            var bot = m.ActivePlayers.First(p => p.IsBot).State.Pos;
            m.EnqueueInput(me, new InputCmd { Seq = ++seq, ViewTick = m.Tick, MoveForward = 1, Yaw = SimMath.YawOf(bot - s.Pos) });
            fallen = m.ActivePlayers.FirstOrDefault(p => p.State.Life == Life.Dead)?.Id ?? -1;
            return fallen >= 0;
        }, 300);
        // The fallen player must come back within 30 s while the phase is still Warmup.
        RunUntil(m, () => m.Players[fallen]!.State.Life == Life.Alive, 30);
        Assert.Equal(MatchPhase.Warmup, m.Phase);
    }

    [Fact]
    public void YawZeroFacesMinusZAndMatchesTheBoxFrame()
    {
        // At yaw 0, forward is −Z and right is +X.
        Assert.Equal(-1f, SimMath.Forward(0).Z, 5);
        Assert.Equal(1f, SimMath.Right(0).X, 5);
        var box = new Box(Vector3.Zero, Vector3.One, 0.7f, BoxKind.Wall);
        var local = new Vector3(1, 2, 3);
        // A box rotated by 0.7 turns a local direction the same way LocalToWorld does at yaw 0.7.
        Assert.True(Vector3.Distance(box.ToWorldDir(local), SimMath.LocalToWorld(local, 0.7f)) < 1e-5f);
        Assert.Equal(0.7f, SimMath.YawOf(SimMath.Forward(0.7f)), 5);
        // AngleDiff wraps: from −3 to 3 the raw gap is 6 rad, but the result is 2π − 6, about
        // 0.28.
        Assert.Equal(2 * MathF.PI - 6f, SimMath.AngleDiff(-3f, 3f), 5);
    }

    [Fact]
    public void ASweepStrikesTheZoneItCrossesAndOnlyDuringRelease()
    {
        var pose = new BodyPose(Vector3.Zero, 0f, Life.Alive);
        // Builds a sweep whose segment passes through the body at the origin at height y; 1.65
        // hits the head, 1.2 the torso and 0.4 the legs.
        HitZone At(float y) => Hitboxes.Sweep(new(-1, y, 0), new(0, y, 0), new(1, y, -1), new(1, y, 0), in pose, out _);
        Assert.Equal(HitZone.Head, At(1.65f));
        Assert.Equal(HitZone.Torso, At(1.2f));
        Assert.Equal(HitZone.Legs, At(0.4f));
        // The same sweep moved 3 m along Z misses the body entirely.
        Assert.Equal(HitZone.None, Hitboxes.Sweep(new(-1, 1, 3), new(0, 1, 3), new(1, 1, 2), new(1, 1, 3), in pose, out _));
        // A dead pose takes no hit even where the torso would be.
        Assert.Equal(HitZone.None, Hitboxes.Sweep(new(-1, 1.2f, 0), new(0, 1.2f, 0), new(1, 1.2f, -1), new(1, 1.2f, 0), new BodyPose(Vector3.Zero, 0f, Life.Dead), out _));

        var s = PlayerState.Spawn(Vector3.Zero, 0f, WeaponId.Katana);
        // When the previous and current states are the same idle spawn state, there is no sweep.
        Assert.False(WeaponPose.SweepThisStep(in s, in s, out _, out _, out _, out _));
        var cur = s;
        // Puts the katana halfway through its release, so the tip moves during this step.
        cur.Action = ActionState.Release; cur.ActionDur = 0.3f; cur.ActionTime = 0.15f;
        Assert.True(WeaponPose.SweepThisStep(in s, in cur, out var tipStart, out _, out var hilt, out var tip));
        Assert.NotEqual(tipStart, tip);
        // The hilt-to-tip distance equals the katana's length to three decimals.
        Assert.Equal(Weapons.Get(WeaponId.Katana).Length, Vector3.Distance(hilt, tip), 3);
    }

    [Fact]
    public void NoWatchtowerLootSpotIsBuriedInABox()
    {
        // A point counts as buried only if it lies strictly within every half extent in the box's
        // own frame.
        static bool Inside(in Box b, Vector3 p)
        {
            var l = b.ToLocal(p);
            return MathF.Abs(l.X) < b.Half.X && MathF.Abs(l.Y) < b.Half.Y && MathF.Abs(l.Z) < b.Half.Z;
        }
        var towers = World.Pois.Where(p => p.Kind == PoiKind.Watchtower).ToList();
        // A loot spot belongs to a tower if it lies within 20 m of the tower's centre.
        var spots = World.LootSpots.Where(s => towers.Any(t => Vector3.Distance(t.Center, s.Pos) < 20f)).ToList();
        // Each tower must have at least two spots on average, so the check below is not vacuous.
        Assert.True(towers.Count > 0 && spots.Count >= 2 * towers.Count);
        Assert.DoesNotContain(spots, s => World.Boxes.Any(b => Inside(in b, s.Pos)));
    }

    [Fact]
    public void ABotTurnedByAWallHoldsItsHeadingWhenItStopsToHeal()
    {
        // A downed bot crawls toward a mate on the far side of a wall, so its probe meets the wall
        // and it turns aside; back on its feet it stands still to put on a plate.
        var wall = World.Boxes.First(b => b.Kind == BoxKind.Wall && b.Half.Y > 1.5f && MathF.Min(b.Half.X, b.Half.Z) < 0.3f && MathF.Max(b.Half.X, b.Half.Z) > 3f);
        // across is the wall's thin axis turned into world space, so moving along it goes through
        // the wall.
        var across = wall.ToWorldDir(wall.Half.X < wall.Half.Z ? Vector3.UnitX : Vector3.UnitZ);
        float thick = MathF.Min(wall.Half.X, wall.Half.Z);
        // Both players stand 0.6 m below the wall's centre height.
        var foot = new Vector3(wall.Center.X, wall.Center.Y - 0.6f, wall.Center.Z);
        // The bot stands 1.2 m off one face and looks straight at the wall.
        var self = PlayerState.Spawn(foot + across * (thick + 1.2f), SimMath.YawOf(-across), WeaponId.Katana);
        // Its mate stands 3 m off the far face.
        var mate = PlayerState.Spawn(foot - across * (thick + 3f), 0f, WeaponId.Katana);
        self.Life = Life.Downed;
        var w = new BotPerception { World = World };
        w.Players.Add(new BotPlayerInfo(0, 0, self));
        w.Players.Add(new BotPlayerInfo(1, 0, mate));
        var brain = new BotBrain(7, 0.5f);
        // The first Think runs while the bot is downed, so it crawls toward its mate and meets the
        // wall.
        brain.Think(w, 0, SimConst.Dt);
        // Standing again with no armour and one plate, the bot should switch to healing.
        self.Life = Life.Alive; self.Armor = 0; self.Plates = 1;
        w.Players[0] = new BotPlayerInfo(0, 0, self);
        float yaw = brain.Think(w, 0, SimConst.Dt).Yaw;
        // Over 30 more ticks the yaw must stay within 1e-4 of the first value, so healing keeps
        // the heading the wall gave it.
        for (int i = 0; i < 30; i++) Assert.Equal(yaw, brain.Think(w, 0, SimConst.Dt).Yaw, 4);
        Assert.Equal(BotBrain.Mode.Heal, brain.Current);
    }
}
