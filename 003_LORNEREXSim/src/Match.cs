/*
 * Runs one fixed-step melee match: it owns the roster, per-player input queues, squads, pickups,
 * the zone and an event log that every state change appends to. Callers queue commands with
 * EnqueueInput and advance time with Step. Each Step fills bots, lets bots think, applies queued
 * commands in a rotating player order, then runs revives, bleed and zone damage, respawns and the
 * phase machine, and finally records body poses. Swings, kicks and body collision are resolved
 * against those recorded poses at the client's view tick. Battle royale, arena and sandbox modes
 * share the damage, down, death and loot rules but take different phase paths.
 */
using System.Numerics;

namespace LORNEREX.Sim;

public sealed class Match
{
    /// <summary>
    /// The map is used for terrain height, ground and blocking tests, points of interest and tree
    /// queries throughout spawning, combat and site selection.
    /// </summary>
    public readonly WorldMap World;
    public readonly MatchOptions Options;

    /// <summary>
    /// Fixed-size roster indexed by player id; a null entry is a free slot, and AddPlayer always
    /// takes the lowest free index.
    /// </summary>
    public readonly PlayerSlot[] Players = new PlayerSlot[SimConst.MaxPlayers];
    public readonly List<Squad> Squads = new();
    public readonly List<Pickup> Pickups = new();
    /// <summary>
    /// Every emitted event is appended here and stamped with the current tick; nothing in this
    /// class clears the list.
    /// </summary>
    public readonly List<GameEvent> Events = new();
    public readonly MatchStats Stats = new();

    /// <summary>
    /// Moves only through SetPhase, which also emits PhaseChanged, so observers see every
    /// transition.
    /// </summary>
    public MatchPhase Phase { get; private set; } = MatchPhase.Warmup;
    /// <summary>
    /// Counts down in timed phases and is reset to the full warmup time on each tick the room is
    /// not ready to start.
    /// </summary>
    public float PhaseTimer { get; private set; }
    public ZoneState Zone;
    public int MatchNumber { get; private set; }
    /// <summary>
    /// Stays -1 until a match is won, and also when a battle royale ends with no squad standing.
    /// </summary>
    public int WinnerSquad { get; private set; } = -1;
    public uint Tick { get; private set; }

    /// <summary>Tick the live phase started.</summary>
    public uint LiveStartTick { get; private set; }
    /// <summary>
    /// Seconds elapsed since the live phase began, derived from ticks; for example 300 ticks at a
    /// 1/60 s step gives 5 s. Any other phase, including arena countdown and round-over, reports 0.
    /// </summary>
    public float LiveDuration => (Phase is MatchPhase.Live or MatchPhase.Ended)
        ? (Tick - LiveStartTick) * SimConst.Dt : 0f;

    /// <summary>
    /// Every random choice made here (bot skill, spawns, drops, zone, loot) draws from this one
    /// stream, so it advances in call order.
    /// </summary>
    internal SimRng _rng;
    /// <summary>
    /// Zone phase timings for the chosen mode, already scaled by the option's time scale.
    /// </summary>
    private readonly ZonePhase[] _zonePhases;

    // Body history per tick for swing rewind. Ring of HistoryLen ticks.
    public const int HistoryLen = 32;
    /// <summary>
    /// Flat table: the pose of player id recorded at tick t sits at (t % HistoryLen) * MaxPlayers +
    /// id, so each tick overwrites the slot it shares with the tick HistoryLen earlier.
    /// </summary>
    private readonly BodyPose[] _history = new BodyPose[HistoryLen * SimConst.MaxPlayers];
    /// <summary>
    /// The tick each history slot holds; PoseAt compares against it so it never reads a slot that
    /// has been overwritten by another tick.
    /// </summary>
    private readonly uint[] _historyTick = new uint[HistoryLen];

    // One shared brain scratch for all bots; the simulation is single-threaded
    private readonly BotPerception _perception = new();

    // Arena: centre of the duel site.
    public Vector3 ArenaCenter { get; private set; }
    // Arena: rounds won per squad.
    public readonly Dictionary<int, int> RoundWins = new();
    /// <summary>
    /// Arena round counter: set to 0 when a match starts or restarts and incremented by StartRound.
    /// </summary>
    public int Round { get; private set; }

    public Match(WorldMap world, MatchOptions options)
    {
        World = world;
        Options = options;
        // The match stream is seeded from the option seed mixed with a constant.
        _rng = new SimRng(options.Seed ^ 0x5EED);
        _zonePhases = ZoneRules.Scaled(
            options.Mode == MatchMode.Arena ? ZoneRules.ArenaPhases : ZoneRules.DefaultPhases,
            options.ZoneTimeScale);

        // The warmup gathering point is the point of interest closest to the map origin in the
        // horizontal plane, or terrain height at the origin when the map has none.
        var start = world.Pois.OrderBy(p => new Vector2(p.Center.X, p.Center.Z).Length()).FirstOrDefault();
        _warmupCenter = start?.Center ?? new Vector3(0, world.TerrainHeight(0, 0), 0);
        // The warmup timer starts full; UpdatePhase holds it there until the room is ready.
        PhaseTimer = options.WarmupTime;

        // Arena picks its duel site and fixed zone and moves the warmup point onto the site; other
        // modes scatter map loot immediately.
        if (options.Mode == MatchMode.Arena)
        {
            InitArena();
            _warmupCenter = ArenaCenter;
        }
        else SpawnLoot();
    }

    private Vector3 _warmupCenter;

    public ZonePhase[] ZonePhases => _zonePhases;

    /// <summary>
    /// Counts occupied slots by their bot flag; empty slots match neither pattern.
    /// </summary>
    public int HumanCount => Players.Count(p => p is { IsBot: false });
    public int BotCount => Players.Count(p => p is { IsBot: true });
    public IEnumerable<PlayerSlot> ActivePlayers => Players.Where(p => p != null)!;

    // ---- roster

    public int AddPlayer(string name, string squadCode, bool isBot, float botSkill = -1f)
    {
        // Lowest free slot; -1 tells the caller the roster is full and nothing was changed.
        int id = Array.FindIndex(Players, p => p == null);
        if (id < 0) return -1;

        var slot = new PlayerSlot { Id = id, Name = name, IsBot = isBot };
        if (isBot)
        {
            // A skill of zero or more is used as given; a negative value draws one uniformly
            // between the option bounds.
            float skill = botSkill >= 0 ? botSkill : _rng.Range(Options.BotSkillMin, Options.BotSkillMax);
            // The brain seed mixes the match seed, slot id and bot counter: seed 1, id 2, counter
            // 3 gives 31 + 15838 + 3 = 15872, so bots reusing a slot still get fresh brains.
            slot.Brain = new BotBrain(Options.Seed * 31 + id * 7919 + _botCounter, skill);
        }
        // The slot is stored before squad assignment because AssignSquad and RespawnNearSquad look
        // players up through this array.
        Players[id] = slot;

        slot.Squad = AssignSquad(id, squadCode, isBot);
        // Gives the slot a complete default state before the branch below either parks it dead or
        // places it next to its squad.
        slot.State = PlayerState.Spawn(Vector3.Zero, 0f, WeaponId.Wakizashi);

        // Arena rounds are one life: a player who joins between rounds waits for the next one.
        bool arenaWaiting = Options.Mode == MatchMode.Arena &&
                            Phase is MatchPhase.Countdown or MatchPhase.RoundOver;
        // Joining mid-match, after a match ends, or between arena rounds leaves the player dead
        // until the next respawn or round start.
        if (Phase is MatchPhase.Live or MatchPhase.Ended || arenaWaiting)
        {
            slot.State.Life = Life.Dead;
            // Parked above the warmup point, away from anyone's collision and sweeps.
            slot.State.Pos = _warmupCenter + new Vector3(0, 30, 0);  // high up, out of the way
        }
        else RespawnNearSquad(slot);

        // PlayerJoined carries the slot id and the squad id.
        Emit(EventKind.PlayerJoined, id, slot.Squad);
        return id;
    }

    public void RemovePlayer(int id)
    {
        var slot = Players[id];
        // Removing an empty slot does nothing.
        if (slot == null) return;

        // A leaver dies where they stood. Keeps squads consistent for bot logic.
        if (Phase == MatchPhase.Live && slot.State.Life != Life.Dead)
            Kill(slot, killer: -1);

        // Membership is dropped before the slot is freed, so squad scans never meet an id whose
        // slot is null.
        var sq = Squads[slot.Squad];
        sq.Members.Remove(id);
        Players[id] = null;
        Emit(EventKind.PlayerLeft, id, slot.Squad);
    }

    // Numbers bot names and varies bot brain seeds.
    private int _botCounter;

    /// <summary>
    /// Arena bots top squads up instead of filling the room with four-bot squads. Eight
    /// random one-bot squads per round is the same population, but it hands the match to
    /// whoever lands with a team and ignores players who joined as solos.
    /// </summary>
    private int AssignSquad(int id, string? code, bool isBot)
    {
        // The squad is chosen by falling through the cases below in order; the first match wins.
        Squad? pick = null;
        int size = Options.SquadSize;

        // A human joining with a squad code sets out with that squad, taking a bot's place if one is there.
        if (!isBot && !string.IsNullOrEmpty(code))
        {
            // First choice for a coded human: a human squad with that code that still has room.
            pick = Squads.FirstOrDefault(s => s.Code == code && !s.IsBotSquad && s.Members.Count < size);
            if (pick == null && Options.Mode == MatchMode.Arena)
            {
                // In arena, a coded human squad that is full may swap out one of its bots for the
                // joining human.
                var withRoom = Squads.FirstOrDefault(s => s.Code == code && !s.IsBotSquad);
                if (withRoom != null)
                {
                    int bot = withRoom.Members.FindIndex(m => Players[m] is { IsBot: true });
                    if (bot >= 0)
                    {
                        // Removing the bot frees a seat before this human is added, so the squad
                        // size limit still holds.
                        RemovePlayer(withRoom.Members[bot]);
                        pick = withRoom;
                    }
                }
            }
        }

        // Arena bots first top up human squads that already have someone in them but are below
        // squad size.
        if (pick == null && isBot && Options.Mode == MatchMode.Arena)
            pick = Squads.FirstOrDefault(s => !s.IsBotSquad && s.Members.Count > 0 && s.Members.Count < size);

        // Otherwise a bot joins an unfinished bot squad with room.
        if (pick == null && isBot)
            pick = Squads.FirstOrDefault(s => s.IsBotSquad && s.Members.Count < size && !s.Eliminated);

        if (pick == null)
        {
            // A new squad reuses the first empty one before growing the list, so squad ids stay
            // equal to list indices.
            pick = Squads.FirstOrDefault(s => s.Members.Count == 0);
            if (pick == null)
            {
                pick = new Squad { Id = Squads.Count };
                Squads.Add(pick);
            }
            // Bots get a per-squad code, coded humans keep their code, and uncoded humans get a
            // per-player solo code; results from the last match are cleared on reuse.
            pick.Code = isBot ? $"bots{pick.Id}" : (string.IsNullOrEmpty(code) ? $"solo{id}" : code);
            pick.IsBotSquad = isBot;
            pick.Eliminated = false;
            pick.Placement = 0;
        }
        pick.Members.Add(id);
        return pick.Id;
    }

    public void EnqueueInput(int id, in InputCmd cmd)
    {
        var slot = Players[id];
        if (slot == null) return;
        // Server may already have consumed up to LastProcessedSeq.
        if (cmd.Seq <= slot.LastProcessedSeq) return;
        // Dedupe: transport may deliver the same cmd in several datagrams.
        foreach (var q in slot.Inputs) if (q.Seq >= cmd.Seq) return;

        slot.Inputs.Enqueue(cmd);
        // Over the limit, the oldest commands are discarded; their sequence becomes the processed
        // mark, so a late duplicate of a dropped command is still refused.
        while (slot.Inputs.Count > Options.MaxQueuedInputs)
        {
            var dropped = slot.Inputs.Dequeue();
            slot.LastProcessedSeq = dropped.Seq;
            slot.InputsDropped++;
            Stats.InputsDropped++;
        }
    }

    // ---- main loop

    public void Step()
    {
        // The tick advances first, so events and bot commands produced below carry the new tick.
        Tick++;

        // Warmup bot fill: top up so the floor always has something to fight.
        if ((Options.Mode == MatchMode.BattleRoyale && Phase == MatchPhase.Warmup) ||
            (Options.Mode == MatchMode.Arena && Phase is MatchPhase.Warmup or MatchPhase.Ended))
            MaintainBots();

        // Bots think before input processing, so their commands for this tick are queued and may
        // be applied within the same Step.
        RunBots(SimConst.Dt);

        // Player iteration order rotates each tick so no one always resolves first.
        int n = Players.Length;
        // With n slots, tick t starts at slot t mod n and wraps, so every slot takes a turn at
        // resolving first.
        _processOffset = (_processOffset + 1) % n;
        for (int k = 0; k < n; k++)
        {
            var slot = Players[(k + _processOffset) % n];
            if (slot == null) continue;
            ProcessInputs(slot, SimConst.Dt);
        }

        // Revives run before bleed, so a downed player being revived this tick is already marked
        // and does not bleed.
        UpdateRevives(SimConst.Dt);
        UpdateBleedAndZone(SimConst.Dt);
        UpdateRespawns(SimConst.Dt);
        UpdatePhase(SimConst.Dt);

        // Poses are recorded after all movement, so history holds each tick's final positions.
        RecordHistory();
    }

    private int _processOffset;

    // One command lands per tick, two when three or more are queued, so a player whose
    // link stalled catches up within a few ticks.
    //
    // An empty queue only counts a starved tick for a living player.
    private void ProcessInputs(PlayerSlot slot, float dt)
    {
        if (slot.Inputs.Count == 0)
        {
            if (slot.State.Life != Life.Dead)
            {
                slot.StarvedTicks++;
                Stats.StarvedTicks++;
            }
            return;
        }

        // Queue of 1 or 2 applies one command; a queue of 3 or more applies two, which drains a
        // backlog by one per tick.
        const int budget = 2;
        int consumed = slot.Inputs.Count >= 3 ? budget : 1;

        for (int c = 0; c < consumed && slot.Inputs.Count > 0; c++)
        {
            var cmd = slot.Inputs.Dequeue();
            // The processed mark and last command advance even for dead players, so their queues
            // drain and revive checks read fresh buttons.
            slot.LastProcessedSeq = cmd.Seq;
            slot.LastCmd = cmd;

            if (slot.State.Life == Life.Dead) continue;

            // Copy of the state before this step; the swing sweep runs from this pose to the new
            // one.
            var pre = slot.State;
            Span<Vector3> bodies = stackalloc Vector3[8];
            // At most eight nearby bodies are gathered, as seen at the command's view tick.
            int bodyCount = GatherBodies(slot, bodies, cmd.ViewTick);

            var res = PlayerSim.Step(ref slot.State, in cmd, World, bodies[..bodyCount], dt);

            if (res.StartedAttack) { Stats.Attacks++; slot.Stats.Attacks++; }
            if (res.Feinted) { Stats.Feints++; slot.Stats.Feints++; Emit(EventKind.Feint, slot.Id); }
            if (res.Morphed) Stats.Morphs++;
            if (res.ItemCompleted != ItemKind.None)
            {
                Stats.ItemsUsed++;
                Emit(EventKind.ItemUsed, slot.Id, value: 0, extra: (byte)res.ItemCompleted);
            }

            // Swing and kick are resolved after every movement step, so a double-step tick can
            // resolve two sweeps.
            ResolveSwing(slot, in pre, in res, cmd.ViewTick);
            ResolveKick(slot, cmd.ViewTick);

            if (res.InteractPressed) TryPickup(slot);
        }
    }

    /// <summary>
    /// The tick a swing resolves against: the client's view tick, bounded to the rewind window.
    /// </summary>
    private uint RewindTick(uint viewTick)
    {
        // Oldest allowed tick is Tick minus MaxRewindTicks, floored at 0. With Tick 100 and a
        // limit of 10: view 85 becomes 90, view 120 becomes 100, view 95 stays 95.
        uint oldest = Tick > (uint)Options.MaxRewindTicks ? Tick - (uint)Options.MaxRewindTicks : 0;
        if (viewTick < oldest) return oldest;
        return viewTick > Tick ? Tick : viewTick;
    }

    /// <summary>Recorded pose at a tick; the live pose when none was recorded.</summary>
    public BodyPose PoseAt(int id, uint tick)
    {
        // Tick 70 with 32 slots reads slot 6; the recorded pose is used only if that slot still
        // holds tick 70 and the tick is not the current one.
        int slot = (int)(tick % HistoryLen);
        if (_historyTick[slot] == tick && tick != Tick)
            return _history[slot * SimConst.MaxPlayers + id];

        // The current tick, and any tick whose slot has been overwritten or never filled, falls
        // back to the player's live state.
        var s = Players[id]!.State;
        return new BodyPose(s.Pos, s.Yaw, s.Life);
    }

        private void ResolveSwing(PlayerSlot a, in PlayerState pre, in StepResult res, uint viewTick)
        {
            // The attacker's state is referenced directly, so changes made here persist in the
            // slot.
            ref var st = ref a.State;

            // A new swing (first tick of the windup) clears the previous swing's state.
            if (st.AttackSerial != a.HitSerial)
            {
                a.HitSerial = st.AttackSerial;
                a.HitVictims.Clear();
                a.SwingEnded = false;
                a.KickResolved = false;
            }
            // Once a swing has glanced, been parried or reached its target limit, later steps of
            // that swing do nothing; swings also stop if the attacker is downed.
            if (a.SwingEnded || st.Life != Life.Alive) return;

            if (res.Glanced)
            {
                a.SwingEnded = true;
                Stats.Glances++;
                a.Stats.Glances++;
                Emit(EventKind.Glance, a.Id, point: res.GlancePoint);
                return;
            }

            // The weapon's sweep between the pre and post poses; no sweep this step means no hit
            // test.
            if (!WeaponPose.SweepThisStep(in pre, in st,
                    out var tipStart, out var tipMid, out var hiltEnd, out var tipEnd)) return;

            // Damage, stamina damage and target limit come from the weapon's definition for the
            // current attack.
            var def = Weapons.Get(st.Weapon).Get(st.Attack);
            uint rewindTick = RewindTick(viewTick);
            // Coarse reach is the weapon's effective range plus 1.5, then squared for comparison
            // against squared horizontal distance; a range of 2.5 gives 4 squared, 16.
            float rangeSq = (Weapons.Get(st.Weapon).EffectiveRange + 1.5f);
            rangeSq *= rangeSq;

            foreach (var v in Players)
            {
                // Victims already hit by this swing are skipped, so one swing strikes each player
                // at most once.
                if (v == null || v == a || v.State.Life == Life.Dead || a.HitVictims.Contains(v.Id))
                    continue;

                // The victim is tested where the attacker saw them, at the rewound tick, not at
                // their live position.
                var pose = PoseAt(v.Id, rewindTick);
                if (pose.Life == Life.Dead) continue;

                // Coarse range check before the sweep
                if (SimMath.HorizontalDistanceSq(pose.Pos, st.Pos) > rangeSq) continue;

                var zone = Hitboxes.Sweep(tipStart, tipMid, hiltEnd, tipEnd, in pose, out var point);

                if (zone == HitZone.None) continue;

                a.HitVictims.Add(v.Id);
                // A parried hit ends the swing at once; otherwise the swing ends when it has
                // struck MaxTargets victims.
                if (ApplySwingHit(a, v, def, zone, point)) { a.SwingEnded = true; break; }
                if (a.HitVictims.Count >= def.MaxTargets) { a.SwingEnded = true; break; }
            }
        }

        private bool ApplySwingHit(PlayerSlot a, PlayerSlot v, AttackDef def, HitZone zone, Vector3 point)
        {
            ref var vs = ref v.State;
            bool friendly = a.Squad == v.Squad;
            // With a friendly-fire multiplier of zero or less, squadmates are passed through: the
            // hit is not parried and deals nothing.
            if (friendly && Options.FriendlyFireMult <= 0f) return false;

            // A parry counts only if the victim is standing, in the parry action, and the attacker
            // lies within the parry cone around the victim's facing.
            bool effective = vs.Life == Life.Alive &&
                             vs.Action == ActionState.Parry &&
                             InCone(vs.Pos, vs.Yaw, a.State.Pos, CombatTuning.ParryConeDeg);

            if (effective)
            {
                ref var atk = ref a.State;
                // The attacker is thrown into recovery and flagged as parried, which is the
                // parry's payoff.
                PlayerSim.SetAction(ref atk, ActionState.Recovery, CombatTuning.ParriedRecovery);
                atk.Flags |= PlayerFlags.Parried;

                vs.Stamina -= def.StaminaDamage;
                vs.StaminaDelay = CombatTuning.StaminaRegenDelay;
                // Stamina at or below zero is clamped to 0 and turns the parry into a guard break
                // with a long stagger.
                if (vs.Stamina <= 0f)
                {
                    vs.Stamina = 0;
                    PlayerSim.SetAction(ref vs, ActionState.Stagger, CombatTuning.GuardBreakStagger);
                    vs.Flags |= PlayerFlags.GuardBroken;
                    Stats.GuardBreaks++;
                    Emit(EventKind.GuardBreak, a.Id, v.Id, point: point);
                }
                else
                {
                    // A held parry returns the defender to idle with a riposte window open.
                    PlayerSim.SetAction(ref vs, ActionState.Idle, 0f);
                    vs.RiposteWindow = CombatTuning.RiposteWindow;
                    Emit(EventKind.Parry, a.Id, v.Id, def.StaminaDamage, point: point);
                }
                Stats.Parries++;
                v.Stats.Parries++;
                return true;
            }

            // Damage scales by hit zone; friendly hits scale again by the friendly-fire
            // multiplier, so 40 damage at a 0.5 multiplier lands as 20 before the zone factor is
            // counted twice.
            float dmg = def.Damage * Hitboxes.ZoneMultiplier(zone);
            if (friendly)
            {
                dmg *= Options.FriendlyFireMult;
                Stats.FriendlyHits++;
            }
            Stats.Hits++;
            a.Stats.Hits++;
            v.Stats.HitsTaken++;
            if (zone == HitZone.Head) Stats.HeadHits++;
            // The Hit event carries the damage before armor and the zone in its extra byte.
            Emit(EventKind.Hit, a.Id, v.Id, dmg, (byte)zone, point);

            if (vs.Life == Life.Downed)
            {
                // Follow-ups on a downed player still grind the bleed-out down
                DamageDowned(v, dmg * CombatTuning.DownedDamageMult, a.Id);
            }
            else
            {
                // Only a windup or item use is interrupted by a hit; other actions continue
                // through it.
                if (vs.Action is ActionState.Windup or ActionState.UseItem)
                    PlayerSim.SetAction(ref vs, ActionState.Stagger, CombatTuning.FlinchStagger);

                Damage(v, dmg, a.Id);
            }

            // False tells ResolveSwing the swing may continue to further targets.
            return false;
        }

        // ---- kick

        private void ResolveKick(PlayerSlot a, uint viewTick)
        {
            ref var st = ref a.State;
            // A kick lands at most once per attack, and only during its active window after the
            // windup.
            if (st.Action != ActionState.Kick || a.KickResolved) return;
            // For example with windup 0.3 and active 0.2, action times from 0.3 to 0.5 inclusive
            // can connect.
            if (st.ActionTime < CombatTuning.KickWindup || st.ActionTime > CombatTuning.KickWindup + CombatTuning.KickActive) return;

            uint rewindTick = RewindTick(viewTick);
            PlayerSlot? victim = null;
            // Picks the nearest standing player within kick range, within 1.2 of height, and
            // inside the cone in front of the kicker, using rewound poses.
            float bestDist = CombatTuning.KickRange;
            foreach (var v in Players)
            {
                if (v == null || v == a || v.State.Life != Life.Alive) continue;
                var pose = PoseAt(v.Id, rewindTick);
                float dist = SimMath.HorizontalDistance(pose.Pos, st.Pos);
                if (dist > bestDist || MathF.Abs(pose.Pos.Y - st.Pos.Y) > 1.2f) continue;
                if (!InCone(st.Pos, st.Yaw, pose.Pos, CombatTuning.KickConeDeg)) continue;
                victim = v;
                bestDist = dist;
            }
            if (victim == null) return;

            a.KickResolved = true;
            ref var vs = ref victim.State;
            // Kicking a parrying player breaks the guard with stamina loss and a longer stagger.
            bool breaks = vs.Action is ActionState.Parry;

            Stats.Kicks++;
            a.Stats.Kicks++;
            if (breaks)
            {
                Stats.KickBreaks++;
                vs.Stamina = MathF.Max(0, vs.Stamina - CombatTuning.KickStaminaDamage);
                vs.StaminaDelay = CombatTuning.StaminaRegenDelay;
                PlayerSim.SetAction(ref vs, ActionState.Stagger, CombatTuning.KickGuardBreakStagger);
                vs.Flags |= PlayerFlags.GuardBroken;
            }
            else if (vs.Action != ActionState.Release)
            {
                PlayerSim.SetAction(ref vs, ActionState.Stagger, CombatTuning.KickStagger);
            }

            // Shove the victim along the kicker's facing
            var push = SimMath.Forward(st.Yaw) * 4.5f;
            vs.Vel.X += push.X;
            vs.Vel.Z += push.Z;

            Emit(EventKind.Kick, a.Id, victim.Id, CombatTuning.KickDamage, breaks ? (byte)1 : (byte)0, vs.Pos);
            // Kick damage goes through armor like a swing.
            Damage(victim, CombatTuning.KickDamage, a.Id, false);
        }

        private static bool InCone(Vector3 from, float yaw, Vector3 to, float coneDeg)
        {
            var d = to - from;
            // Targets closer than 0.01 in horizontal distance squared count as inside any cone,
            // since no direction can be taken from them.
            if (d.X * d.X + d.Z * d.Z < 1e-4f) return true;
            // Compares the signed yaw difference to the cone half-angle, so a 45 degree cone
            // admits targets up to 45 degrees either side.
            return MathF.Abs(SimMath.AngleDiff(SimMath.YawOf(d), yaw)) <= coneDeg * SimMath.Deg2Rad;
        }

        // ---- damage / death state machine

        private void Damage(PlayerSlot v, float amount, int attacker, bool ignoreArmor = false)
        {
            ref var s = ref v.State;
            // Only standing players take damage here; zero or negative amounts change nothing.
            if (s.Life != Life.Alive || amount <= 0f) return;

            // A new time-to-kill window starts on first damage, or when more than 600 ticks have
            // passed since the previous hit.
            if (v.TtkStartTick == 0 || Tick - v.LastDamageTick > 600)
                v.TtkStartTick = Tick;
            v.LastDamageTick = Tick;
            // Environmental damage passes -1 and keeps the last attacker as the credited one.
            if (attacker >= 0) v.LastDamager = attacker;

            float toHealth = amount;
            if (!ignoreArmor && s.Armor > 0f)
            {
                // Armor soaks first: armor 30 against 50 damage leaves armor 0 and takes 20 from
                // health.
                float plateAbsorb = MathF.Min(s.Armor, amount);
                s.Armor -= plateAbsorb;
                toHealth -= plateAbsorb;
            }
            s.Health -= toHealth;

            // Damage statistics record the full amount, including what armor absorbed.
            v.Stats.DamageTaken += amount;
            if (attacker >= 0 && Players[attacker] is { } ap) ap.Stats.DamageDealt += amount;

            if (s.Health <= 0f) Down(v, attacker);
        }

        private void DamageDowned(PlayerSlot v, float amount, int attacker)
        {
            ref var s = ref v.State;
            // Only a real attacker replaces the stored last damager, so bleed-out credits whoever
            // last hit.
            if (attacker >= 0) v.LastDamager = attacker;
            s.DownedHealth -= amount;
            // A bleed death with no attacker is credited to the last damager, which may itself be
            // -1.
            if (s.DownedHealth <= 0f) Kill(v, attacker >= 0 ? attacker : v.LastDamager);
        }

        private bool SquadHasStanding(int squadId, int exceptId)
        {
            foreach (int m in Squads[squadId].Members)
                if (m != exceptId && Players[m] is { State.Life: Life.Alive }) return true;
            return false;
        }

        private void Down(PlayerSlot v, int attacker)
        {
            ref var s = ref v.State;
            s.Health = 0f;

            // Closes the time-to-kill window opened in Damage and adds its length in seconds to
            // the totals.
            if (v.TtkStartTick != 0)
            {
                Stats.TtkSum += (Tick - v.TtkStartTick) * SimConst.Dt;
                Stats.TtkCount++;
                v.TtkStartTick = 0;
            }

            int killer = attacker >= 0 ? attacker : v.LastDamager;
            if (killer >= 0 && Players[killer] is { } k) k.Stats.Downs++;
            Stats.Downs++;

            // Outside the live phase, or with no squadmate standing, a down becomes a death
            // immediately.
            bool squadmatesStanding = Phase == MatchPhase.Live && SquadHasStanding(v.Squad, v.Id);
            if (!squadmatesStanding)
            {
                // Finish them. Solo downs and eliminations end as deaths.
                Kill(v, killer);
                // The last standing member falling also finishes every downed squadmate, which
                // eliminates the squad.
                if (Phase == MatchPhase.Live) WipeSquad(v.Squad, killer);
                return;
            }

            // Otherwise the player is downed with full downed health and no revive progress.
            s.Life = Life.Downed;
            PlayerSim.SetAction(ref s, ActionState.Idle, 0f);
            s.DownedHealth = SimConst.DownedHealthMax;
            s.ReviveProgress = 0f;
            Emit(EventKind.Downed, killer, v.Id, point: s.Pos);
        }

        private void WipeSquad(int squadId, int killer)
        {
            // Iterates a copy of the member list while killing each downed member.
            var snapshot = Squads[squadId].Members.ToArray();
            foreach (int m in snapshot)
            {
                var p = Players[m];
                if (p != null && p.State.Life == Life.Downed) Kill(p, killer);
            }
        }

        private void Kill(PlayerSlot v, int killer)
        {
            ref var s = ref v.State;
            // Killing an already dead player does nothing, so repeated calls never double-count
            // deaths.
            if (s.Life == Life.Dead) return;

            s.Life = Life.Dead;
            s.Health = 0f;
            PlayerSim.SetAction(ref s, ActionState.Idle, 0f);
            v.Stats.Deaths++;

            // Respawn remains
            v.RespawnTimer = Options.RespawnTime;

            Stats.Kills++;
            // Self-kills and kills with no attacker raise the total but credit no killer.
            if (killer >= 0 && killer != v.Id && Players[killer] is { } kp) kp.Stats.Kills++;
            Emit(EventKind.Killed, killer, v.Id, point: s.Pos);

            // Only a battle royale in its live phase drops loot on death.
            if (Phase == MatchPhase.Live && Options.Mode == MatchMode.BattleRoyale) DropLoot(v);

            CheckSquadEliminated(v.Squad);
        }

        private void CheckSquadEliminated(int squadId)
        {
            // Squads are only eliminated during the live phase, and only once.
            if (Phase != MatchPhase.Live) return;
            var sq = Squads[squadId];
            if (sq.Eliminated) return;
            foreach (int m in sq.Members)
                if (Players[m] is { State.Life: not Life.Dead }) return;

            sq.Eliminated = true;
            // Placement is the number of squads still holding a living or downed player, plus one:
            // with 3 squads left, this one places 4th.
            sq.Placement = AliveSquadCount() + 1;
            Emit(EventKind.SquadEliminated, squadId, value: sq.Placement);
        }

        public int AliveSquadCount()
        {
            int n = 0;
            foreach (var sq in Squads)
                if (sq.Members.Any(m => Players[m] is { State.Life: not Life.Dead })) n++;
            return n;
        }

        public int AlivePlayerCount() => Players.Count(p => p is { State.Life: not Life.Dead });

        /// <summary>
        /// Living bodies near the player at the rewound tick, for movement collision.
        /// </summary>
        private int GatherBodies(PlayerSlot self, Span<Vector3> into, uint viewTick)
        {
            int n = 0;
            var c = self.State.Pos;
            uint rewindTick = RewindTick(viewTick);
            foreach (var p in Players)
            {
                // Bodies beyond the span's capacity are skipped.
                if (p == null || p == self || n >= into.Length) continue;
                var pose = PoseAt(p.Id, rewindTick);
                if (pose.Life == Life.Dead) continue;
                // A body counts if it lies within 3 horizontally and within 2 vertically of the
                // player.
                if (SimMath.HorizontalDistanceSq(pose.Pos, c) > 3 * 3 || MathF.Abs(pose.Pos.Y - c.Y) > 2f) continue;
                into[n++] = pose.Pos;
            }
            return n;
        }

        // ---- revives

        private void UpdateRevives(float dt)
        {
            // Marks which downed players got revive progress this tick.
            Span<bool> beingRevived = stackalloc bool[SimConst.MaxPlayers];

            // Per-tick flags are cleared here; the lasting ones are kept.
            foreach (var s in Players)
            {
                if (s == null) continue;
                // Keeps only the listed lasting flags; every other flag, including Reviving, is
                // cleared and must be set again this tick.
                s.State.Flags &= PlayerFlags.Riposte | PlayerFlags.Combo | PlayerFlags.Parried |
                                 PlayerFlags.OutOfZone | PlayerFlags.InWater | PlayerFlags.Sprinting | PlayerFlags.GuardBroken;

                // A reviver must be standing, idle and holding interact in the last applied
                // command.
                if (s.State.Life != Life.Alive || s.State.Action != ActionState.Idle) continue;
                if (!s.LastCmd.Has(Buttons.Interact)) continue;

                PlayerSlot? target = null;
                float bestDist = SimConst.ReviveRange;
                // Each reviver works on the nearest downed squadmate strictly inside revive range.
                foreach (int m in Squads[s.Squad].Members)
                {
                    var o = Players[m];
                    if (o == null || o.State.Life != Life.Downed) continue;
                    float d = Vector3.Distance(o.State.Pos, s.State.Pos);
                    if (d < bestDist) { bestDist = d; target = o; }
                }
                if (target == null) continue;

                s.State.Flags |= PlayerFlags.Reviving;
                beingRevived[target.Id] = true;
                // Progress builds in seconds; several revivers on one target each add dt, so two
                // revivers fill it twice as fast.
                target.State.ReviveProgress += dt;
                if (target.State.ReviveProgress >= SimConst.ReviveTime)
                {
                    ref var ts = ref target.State;
                    // A completed revive stands the player up with revive health and 50 stamina.
                    ts.Life = Life.Alive;
                    ts.Health = SimConst.ReviveHealth;
                    ts.ReviveProgress = 0;
                    ts.Stamina = 50;
                    PlayerSim.SetAction(ref ts, ActionState.Idle, 0f);
                    Stats.Revives++;
                    s.Stats.Revives++;
                    Emit(EventKind.Revived, s.Id, target.Id, point: ts.Pos);
                }
            }

            // Any downed player who received no progress this tick loses all progress, so a revive
            // must be held without a break.
            foreach (var s in Players)
                if (s is { State.Life: Life.Downed } && !beingRevived[s.Id])
                    s.State.ReviveProgress = 0;
        }

        // ---- bleed and zone

        private void UpdateBleedAndZone(float dt)
        {
            // The zone only moves and burns during the live phase; every other phase clears the
            // out-of-zone flag.
            bool zoneActive = Phase == MatchPhase.Live && Zone.Active;
            if (zoneActive)
            {
                int before = Zone.Phase;
                ZoneRules.Step(ref Zone, dt, World, _zonePhases, ref _rng);
                // A ZonePhase event fires when stepping advances the zone to another phase.
                if (Zone.Phase != before) Emit(EventKind.ZonePhase, value: Zone.Phase);
            }

            foreach (var p in Players)
            {
                if (p == null || p.State.Life == Life.Dead) continue;
                bool outside = zoneActive && Zone.IsOutside(p.State.Pos);

                if (outside) p.State.Flags |= PlayerFlags.OutOfZone;
                else p.State.Flags &= ~PlayerFlags.OutOfZone;

                if (p.State.Life == Life.Downed)
                {
                    float bleed = SimConst.BleedPerSecond + (outside ? Zone.Dps : 0f);
                    // Downed players bleed the base rate plus zone damage while outside, but pause
                    // entirely while revive progress is above zero.
                    if (p.State.ReviveProgress <= 0) DamageDowned(p, bleed * dt, attacker: -1);
                }
                else if (outside)
                {
                    // Zone burn ignores armor and lands on health
                    Damage(p, Zone.Dps * dt, attacker: -1, ignoreArmor: true);
                }
            }
        }

        // ---- respawns (not while live, ended or between rounds)

        private void UpdateRespawns(float dt)
        {
            // Only warmup and other non-live states run respawn timers; arena also holds players
            // dead through its countdown.
            if (Phase is MatchPhase.Live or MatchPhase.Ended or MatchPhase.RoundOver) return;
            if (Options.Mode == MatchMode.Arena && Phase == MatchPhase.Countdown) return;

            foreach (var p in Players)
            {
                if (p == null || p.State.Life != Life.Dead) continue;
                p.RespawnTimer -= dt;
                // A timer at or below zero respawns the player; it is refilled only by the next
                // Kill.
                if (p.RespawnTimer <= 0) RespawnNearSquad(p);
            }
        }

        // ---- phase machine

        private void UpdatePhase(float dt)
        {
            // Sandbox has no phase changes.
            if (Options.Mode == MatchMode.Sandbox) return;

            // Arena uses its own round-based machine.
            if (Options.Mode == MatchMode.Arena) { UpdateArenaPhase(dt); return; }

            switch (Phase)
            {
                case MatchPhase.Warmup:
                {
                    int humans = HumanCount;
                    // Battle royale can start with enough humans, or with anyone at all when
                    // bot-only matches are allowed.
                    bool ready = humans >= Options.MinHumansToStart ||
                                 (Options.AllowBotOnlyMatch && Players.Any(p => p != null));
                    if (!ready)
                    {
                        // Until ready, the warmup timer is held full so the countdown starts
                        // fresh.
                        PhaseTimer = Options.WarmupTime;
                        break;
                    }
                    PhaseTimer -= dt;
                    if (PhaseTimer <= 0) SetPhase(MatchPhase.Countdown, Options.CountdownTime);
                    break;
                }
                case MatchPhase.Countdown:
                    PhaseTimer -= dt;
                    if (PhaseTimer <= 0) StartLive();
                    break;
                case MatchPhase.Live:
                {
                    int aliveSquads = AliveSquadCount();
                    // The match ends when at most one squad still has a non-dead member; the first
                    // such squad wins and places first.
                    if (aliveSquads <= 1)
                    {
                        var winner = Squads.FirstOrDefault(s => s.Members.Any(m => Players[m] is { State.Life: not Life.Dead }));
                        WinnerSquad = winner?.Id ?? -1;
                        if (winner != null) winner.Placement = 1;
                        Emit(EventKind.MatchWon, WinnerSquad);
                        // The ended phase lasts EndedTime and is followed by warmup only when
                        // auto-restart is on.
                        SetPhase(MatchPhase.Ended, Options.EndedTime);
                    }
                    break;
                }
                case MatchPhase.Ended:
                    PhaseTimer -= dt;
                    if (PhaseTimer <= 0 && Options.AutoRestart) ResetToWarmup();
                    break;
            }
        }

        /// <summary>
        /// Every phase change resets the timer and emits a PhaseChanged event with the timer and
        /// phase.
        /// </summary>
        internal void SetPhase(MatchPhase phase, float timer)
        {
            Phase = phase;
            PhaseTimer = timer;
            Emit(EventKind.PhaseChanged, value: timer, extra: (byte)phase);
        }

        private void StartLive()
        {
            // Starting live numbers the match, clears the winner, marks the live start tick and
            // replaces map loot.
            MatchNumber++;
            WinnerSquad = -1;
            LiveStartTick = Tick;
            SpawnLoot();

            foreach (var sq in Squads)
            {
                // Empty squads enter already eliminated so they never receive a placement.
                sq.Eliminated = sq.Members.Count == 0;
                sq.Placement = 0;
            }

            // Drop each squad together so the first fight is a team brawl.
            var dropPoints = new List<Vector3>();
            foreach (var sq in Squads)
            {
                if (sq.Members.Count == 0) continue;
                // Each squad gets its own drop point away from the ones already chosen.
                var drop = PickDropPoint(dropPoints);
                dropPoints.Add(drop);
                int k = 0;
                foreach (int m in sq.Members)
                {
                    var p = Players[m]!;
                    // Members stand on a 2.5 ring around the drop point: with squad size 4 the
                    // angles are 0, 90, 180 and 270 degrees.
                    float ang = k++ * MathF.PI * 2 / Options.SquadSize;
                    var off = new Vector3(MathF.Cos(ang) * 2.5f, 0,
                        MathF.Sin(ang) * 2.5f);
                    var pos = FindSpawn(new Vector2(drop.X + off.X, drop.Z + off.Z), radius: 4f);
                    // Each player spawns fresh with the starting weapon and a random facing, with
                    // queued input and damage tracking cleared.
                    p.State = PlayerState.Spawn(pos, _rng.Range(0, MathF.PI * 2), WeaponId.Wakizashi);
                    p.Inputs.Clear();
                    p.TtkStartTick = 0;
                    p.LastDamager = -1;
                }
            }

            // The zone is started after positions are set, then the phase goes live.
            Zone = ZoneRules.Start(World, _zonePhases, ref _rng);
            SetPhase(MatchPhase.Live, 0f);
            Emit(EventKind.ZonePhase, value: 0);
        }

        private void ResetToWarmup()
        {
            // Clearing the zone leaves it inactive, so warmup has no burn.
            Zone = default;
            foreach (var p in Players)
            {
                if (p == null) continue;
                RespawnNearSquad(p);
            }
            foreach (var sq in Squads) { sq.Eliminated = false; sq.Placement = 0; }
            SetPhase(MatchPhase.Warmup, Options.WarmupTime);
        }

        /// <summary>
        /// Keeps the room at the bot floor: bots leave while the room is over it, and one
        /// bot joins per call while it is under.
        /// </summary>
        internal void MaintainBots()
        {
            // The floor is the fill target capped at roster size.
            int floor = Math.Min(Options.FillBotsTo, SimConst.MaxPlayers);
            int total = Players.Count(p => p != null);

            // Bots leave, from the last slot down, while the room is over the floor.
            for (int i = Players.Length - 1; i >= 0 && total > floor; --i)
            {
                var p = Players[i];
                if (p is { IsBot: true })
                {
                    RemovePlayer(i);
                    total--;
                }
            }
            // Adding one bot per call fills a room gradually, one per tick while this runs each
            // Step.
            if (total < floor)
            {
                _botCounter++;
                AddPlayer($"Bot{_botCounter:D2}", null, isBot: true);
            }
        }

        private Vector3 PickDropPoint(List<Vector3> existing)
        {
            const int attempts = 200;
            for (int i = 0; i < attempts; ++i)
            {
                Vector2 p;
                // Half the attempts aim inside a random point of interest, the rest anywhere
                // within 820 of the origin.
                if (_rng.Chance(0.5f) && World.Pois.Count > 0)
                {
                    var poi = World.Pois[_rng.Range(0, World.Pois.Count)];
                    p = new Vector2(poi.Center.X, poi.Center.Z) + _rng.InsideCircle(poi.Radius);
                }
                else
                    p = _rng.InsideCircle(820f);

                // Points with terrain below 1.5 are rejected.
                if (World.TerrainHeight(p.X, p.Y) < 1.5f) continue;

                // Drops must be 120 apart for the first 150 attempts, then only 40, so crowded
                // maps still find a spot.
                float minDist = i < 150 ? 120f : 40f;
                bool ok = true;
                foreach (var d in existing)
                    if (SimMath.HorizontalDistance(d, new Vector3(p.X, 0, p.Y)) < minDist) { ok = false; break; }
                if (!ok) continue;

                return FindSpawn(p, radius: 6f);
            }
            // After 200 failed attempts a point within 600 of the origin is used with a wide 30
            // search radius.
            return FindSpawn(_rng.InsideCircle(600f), 30f);
        }

        private void RespawnNearSquad(PlayerSlot p)
        {
            Vector2 near;

            // In arena, players come back around the site centre rather than near a squadmate.
            var mate = Squads[p.Squad].Members.Select(m => Players[m]).FirstOrDefault(
                m => m != null && m != p && m.State.Life == Life.Alive);

            // Arena respawns land within 60% of the site radius; other modes join a standing
            // squadmate outside the live phase, or scatter within 110 of the warmup point.
            if (Options.Mode == MatchMode.Arena) near = new Vector2(ArenaCenter.X, ArenaCenter.Z) + _rng.InsideCircle(Options.ArenaRadius * 0.6f);
            else if (mate != null && Phase != MatchPhase.Live) near = new Vector2(mate.State.Pos.X, mate.State.Pos.Z);
            else near = new Vector2(_warmupCenter.X, _warmupCenter.Z) + _rng.InsideCircle(110f);

            var pos = FindSpawn(near, 8f);

            // During live play outside sandbox a respawn carries the starting weapon; otherwise it
            // gets a random weapon from the full list.
            WeaponId weapon = Options.Mode != MatchMode.Sandbox && Phase == MatchPhase.Live
                ? WeaponId.Wakizashi : Weapons.All[_rng.Range(0, Weapons.All.Length)].Id;

            float ang = _rng.Range(0, MathF.PI * 2);

            p.State = PlayerState.Spawn(pos, ang, weapon);

            // Each respawn starts with one plate and one bandage.
            p.State.Plates = 1;
            p.State.Bandages = 1;
            p.Inputs.Clear();
            p.TtkStartTick = 0;
        }

        /// <summary>
        /// A spawn on dry ground that is not inside geometry. After 60 tries, with a growing
        /// radius, it falls back to the terrain at the given point.
        /// </summary>
        public Vector3 FindSpawn(Vector2 near, float radius)
        {
            // Each retry widens the search by 0.5, so the 60th attempt searches radius plus 29.5.
            for (int attempt = 0; attempt < 60; ++attempt)
            {
                var p = near + _rng.InsideCircle(radius + attempt * 0.5f);
                if (!WorldMap.InBounds(p.X, p.Y)) continue;
                float h = World.TerrainHeight(p.X, p.Y);
                // Out-of-bounds points and terrain below 0.5 are rejected.
                if (h < 0.5f) continue;
                var pos = new Vector3(p.X, h, p.Y);
                // The height snaps to the ground surface just above the terrain, then the
                // player-sized capsule is tested for blocking.
                pos.Y = World.GroundHeight(pos + new Vector3(0, 0.1f, 0), 0.2f);
                if (World.IsBlocked(pos, 0.45f, SimConst.PlayerHeight)) continue;
                return pos;
            }
            // With no valid point found, the given point is used at terrain height.
            return new Vector3(near.X, World.TerrainHeight(near.X, near.Y), near.Y);
        }

        // ---- loot

        private void SpawnLoot()
        {
            Pickups.Clear();
            Emit(EventKind.PickupsReset);
            // The loot table places map pickups through AddPickup, so each one also emits a spawn
            // event.
            LootTable.Spawn(World, ref _rng, (kind, weapon, count, pos) => AddPickup(kind, weapon, count, pos));
        }

        /// <summary>Used for runtime spawns too (drops). Returns the new id.</summary>
        public ushort AddPickup(PickupKind kind, WeaponId weapon, byte count, Vector3 pos)
        {
            // The id is the list index; pickups are only cleared, never removed, so ids keep
            // matching indices until the next reset.
            var p = new Pickup
            {
                Id = (ushort)Pickups.Count,
                Kind = kind, Weapon = weapon, Count = count, Pos = pos, Active = true
            };
            Pickups.Add(p);
            Emit(EventKind.PickupSpawned, p.Id, PackPickup(in p), point: pos);
            return p.Id;
        }

        /// <summary>
        /// Packs kind into bits 0-7, weapon into 8-15 and count into 16-23: kind 2, weapon 3, count
        /// 5 gives 0x050302.
        /// </summary>
        public static int PackPickup(in Pickup p) => (byte)p.Kind | ((byte)p.Weapon << 8) | (p.Count << 16);
        public static (PickupKind, WeaponId, byte) UnpackPickup(int packed) =>
            ((PickupKind)(packed & 0xFF), (WeaponId)((packed >> 8) & 0xFF), (byte)((packed >> 16) & 0xFF));

        private void RemovePickup(int id)
        {
            var p = Pickups[id];
            // The pickup is marked inactive rather than removed, so later pickups keep ids equal
            // to their list index.
            p.Active = false;
            Pickups[id] = p;
            Emit(EventKind.PickupRemoved, id);
        }

        private void TryPickup(PlayerSlot slot)
        {
            ref var s = ref slot.State;
            // Only a standing, idle player can pick up.
            if (s.Life != Life.Alive || s.Action != ActionState.Idle) return;

            int best = -1;
            // Finds the nearest active, useful pickup within pickup range horizontally and 2
            // vertically.
            float bestDist = SimConst.PickupRange * SimConst.PickupRange;
            for (int i = 0; i < Pickups.Count; ++i)
            {
                var p = Pickups[i];
                if (!p.Active || MathF.Abs(p.Pos.Y - s.Pos.Y) > 2f) continue;
                float d = SimMath.HorizontalDistanceSq(p.Pos, s.Pos);
                if (d >= bestDist || !Useful(in s, in p)) continue;
                bestDist = d; best = i;
            }
            if (best < 0) return;

            var item = Pickups[best];
            switch (item.Kind)
            {
                case PickupKind.Weapon:
                {
                    // Swap: old weapon goes to the ground next to them
                    var old = s.Weapon;
                    // A weapon pickup swaps weapons and drops the old one 0.6 ahead of the player
                    // as a new pickup.
                    s.Weapon = item.Weapon;
                    RemovePickup(best);
                    AddPickup(PickupKind.Weapon, old, 1, s.Pos + SimMath.Forward(s.Yaw) * 0.6f + new Vector3(0, 0.05f, 0));
                    break;
                }
                case PickupKind.Plate:
                {
                    // Stacks split by remaining room: 3 plates with room for 1 takes 1 and
                    // respawns a stack of 2 at the same spot under a new id.
                    int room = SimConst.MaxPlates - s.Plates;
                    int take = Math.Min(item.Count, room);
                    s.Plates += (byte)take;
                    RemovePickup(best);
                    if (item.Count - take > 0) AddPickup(PickupKind.Plate, WeaponId.Wakizashi, (byte)(item.Count - take), item.Pos);
                    break;
                }
                case PickupKind.Bandage:
                {
                    int room = SimConst.MaxBandages - s.Bandages;
                    int take = Math.Min(item.Count, room);
                    s.Bandages += (byte)take;
                    RemovePickup(best);
                    if (item.Count - take > 0) AddPickup(PickupKind.Bandage, WeaponId.Wakizashi, (byte)(item.Count - take), item.Pos);
                    break;
                }
            }
            Stats.Pickups++;
            // PickedUp reports the index of the pickup that was taken.
            Emit(EventKind.PickedUp, slot.Id, best, point: item.Pos);
        }

        /// <summary>
        /// A pickup is useful only if it changes the player's state: a different weapon, or room
        /// for plates or bandages.
        /// </summary>
        public static bool Useful(in PlayerState s, in Pickup p) => p.Kind switch
        {
            PickupKind.Weapon  => p.Weapon != s.Weapon,
            PickupKind.Plate   => s.Plates < SimConst.MaxPlates,
            PickupKind.Bandage => s.Bandages < SimConst.MaxBandages,
            _ => false
        };

        private void DropLoot(PlayerSlot v)
        {
            // Copy of the state for reading the drops; the resets below write the slot directly.
            var s = v.State;
            var pos = s.Pos + new Vector3(0, 0.05f, 0);
            // The starting weapon is not dropped; other weapons, plates and bandages drop at small
            // offsets so they don't stack on one spot.
            if (s.Weapon != WeaponId.Wakizashi) AddPickup(PickupKind.Weapon, s.Weapon, 1, pos);
            if (s.Plates > 0) AddPickup(PickupKind.Plate, WeaponId.Wakizashi, s.Plates, pos + new Vector3(0.5f, 0, 0));
            if (s.Bandages > 0) AddPickup(PickupKind.Bandage, WeaponId.Wakizashi, s.Bandages, pos + new Vector3(-0.5f, 0, 0.3f));

            // Kitted down to defaults so loot is worth hunting again next round.
            v.State.Plates = 0;
            v.State.Bandages = 0;
        }

        // ---- bots

        private void RunBots(float dt)
        {
            bool any = false;
            // Skips perception building entirely when no slot has a brain.
            foreach (var p in Players) if (p?.Brain != null) { any = true; break; }
            if (!any) return;

            // One perception snapshot per tick is shared by every bot, taken before any bot
            // command is applied.
            FillPerception(_perception);

            foreach (var p in Players)
            {
                if (p?.Brain == null || p.State.Life == Life.Dead) continue;
                var cmd = p.Brain.Think(_perception, p.Id, dt);
                cmd.ViewTick = Tick;      // bot view is what it saw this tick, zero lag to itself
                EnqueueInput(p.Id, in cmd);
            }
        }

        public void FillPerception(BotPerception perc)
        {
            // Perception exposes the live world and pickup list and a per-player copy of id, squad
            // and state.
            perc.Tick = Tick;
            perc.Phase = Phase;
            perc.Zone = Zone;
            perc.World = World;
            perc.Pickups = Pickups;
            perc.Players.Clear();
            foreach (var p in Players)
                if (p != null) perc.Players.Add(new BotPlayerInfo(p.Id, p.Squad, p.State));
        }

        // ---- history ring for rewind

        private void RecordHistory()
        {
            // Overwrites the slot for this tick, replacing the tick HistoryLen earlier.
            int slot = (int)(Tick % HistoryLen);
            _historyTick[slot] = Tick;
            int baseIdx = slot * SimConst.MaxPlayers;
            for (int i = 0; i < Players.Length; ++i)
            {
                var p = Players[i];
                // Empty slots are recorded as dead, so rewound checks skip players who were not in
                // the match yet.
                _history[baseIdx + i] = p == null
                    ? new BodyPose(default, 0f, Life.Dead)
                    : new BodyPose(p.State.Pos, p.State.Yaw, p.State.Life);
            }
        }

        // ---- emission

        internal void Emit(EventKind kind, int a = -1, int b = -1, float value = 0, byte extra = 0, Vector3 point = default)
        {
            // Events are stamped with the current tick; unused participants default to -1.
            Events.Add(new GameEvent { Kind = kind, Tick = Tick, A = a, B = b, Value = value, Extra = extra, Pos = point });
        }

        // ---------- Arena
        private void InitArena()
        {
            // The site is chosen once at construction and kept for the whole match, with a fixed
            // zone centred on it.
            ArenaCenter = FindArenaSite(Options.ArenaRadius);
            Zone = ZoneRules.StartFixed(World, new Vector2(ArenaCenter.X, ArenaCenter.Z),
                                        Options.ArenaRadius, _zonePhases, ref _rng);
        }

        // A site that is gently level and carries at most a tree or two, so a duel reads as a duel and not a forest game.
        private Vector3 FindArenaSite(float radius)
        {
            for (int pass = 0; pass < 3; pass++)
            {
                // Each pass relaxes the rules: up to 0, 1, then 2 trees, and height tolerance 1.6,
                // 2.8, then 4.0.
                int maxTrees = pass;                       // 0, 1, then 2
                float tol = 1.6f + pass * 1.2f;            // 1.6m, 2.8m, 4.0m over the radius
                // Searches outward from 60 to 820 in 9-unit rings.
                for (float dist = 60f; dist < 820f; dist += 9f)
                {
                    // The angle step 9/dist keeps samples about 9 apart along each ring; at
                    // distance 90 that is 0.1 radians.
                    for (float a = 0f; a < MathF.PI * 2f; a += 9f / MathF.Max(dist, 9f))
                    {
                        float x = MathF.Cos(a) * dist, z = MathF.Sin(a) * dist;
                        float h = World.TerrainHeight(x, z);
                        // Candidate centres must sit between heights 3 and 45.
                        if (h < 3 || h > 45) continue;
                        // Ground is tested slightly beyond the arena radius, boxes up to 3 beyond
                        // it and trees up to 1.5 beyond it.
                        if (!GentleGround(x, z, h, radius * 1.1f, tol)) continue;
                        var c = new Vector3(x, h, z);
                        if (World.IsBlockedByBoxesOnly(c, radius + 3)) continue;
                        if (TreesWithin(c, radius + 1.5f) > maxTrees) continue;
                        return c;
                    }
                }
            }
            // If no pass succeeds, the origin at terrain height is used.
            return new Vector3(0, World.TerrainHeight(0, 0), 0);
        }

        private bool GentleGround(float x, float z, float h, float radius, float tol)
        {
            // Three rings of twelve samples, each within tol of the centre height.
            for (int d = 1; d <= 3; d++)
                for (int s = 0; s < 12; s++)
                {
                    float a = s * MathF.PI * 2f / 12f;
                    // Rings sit at one-third, two-thirds and the full radius; all 36 samples must
                    // be within tol of the centre height.
                    float r = radius * d / 3f;
                    if (MathF.Abs(World.TerrainHeight(x + MathF.Cos(a) * r, z + MathF.Sin(a) * r) - h) > tol) return false;
                }
            return true;
        }

        private int TreesWithin(Vector3 c, float radius)
        {
            Span<int> hits = stackalloc int[512];
            // The box query fills up to 512 tree indices in the square around the centre.
            int n = World.QueryTrees(c.X - radius, c.Z - radius, c.X + radius, c.Z + radius, hits);
            var seen = new HashSet<int>();

            // Only trees strictly inside the circle count, and the set counts each tree index
            // once.
            for (int i = 0; i < n; i++) if (SimMath.HorizontalDistanceSq(World.Trees[hits[i]].Pos, c) < radius * radius) seen.Add(hits[i]);
            
            return seen.Count;
        }
        private void UpdateArenaPhase(float dt)
        {
            switch (Phase)
            {
                case MatchPhase.Warmup:
                {
                    // A round needs two squads holding people, not merely two squad codes.
                    int filled = Squads.Count(s => s.Members.Count > 0);
                    // Arena needs at least two non-empty squads, plus enough humans unless
                    // bot-only matches are allowed.
                    bool ready = filled >= 2 && (HumanCount >= Options.MinHumansToStart || Options.AllowBotOnlyMatch);
                    if (!ready) { PhaseTimer = Options.WarmupTime; break; }
                    PhaseTimer -= dt;
                    // Warmup ends straight into the first round, which itself enters countdown.
                    if (PhaseTimer <= 0) StartArenaMatch();
                    break;
                }
                case MatchPhase.Countdown:
                    PhaseTimer -= dt;
                    // The live start tick is reset every round, so LiveDuration measures the
                    // current round.
                    if (PhaseTimer <= 0) { LiveStartTick = Tick; SetPhase(MatchPhase.Live, 0f); }
                    break;
                case MatchPhase.Live:
                    // A round ends when at most one squad still has a non-dead member.
                    if (AliveSquadCount() <= 1) EndRound();
                    break;
                case MatchPhase.RoundOver:
                    PhaseTimer -= dt;
                    if (PhaseTimer <= 0) StartRound();
                    break;
                case MatchPhase.Ended:
                    PhaseTimer -= dt;
                    if (PhaseTimer <= 0 && Options.AutoRestart)
                    {
                        // Auto-restart clears the score, brings everyone back around the site and
                        // restarts the fixed zone before warmup.
                        RoundWins.Clear();
                        Round = 0;
                        foreach (var p in Players) if (p != null) RespawnNearSquad(p);   // back to warmup bodies
                        Zone = ZoneRules.StartFixed(World, new Vector2(ArenaCenter.X, ArenaCenter.Z),
                                                    Options.ArenaRadius, _zonePhases, ref _rng);
                        SetPhase(MatchPhase.Warmup, Options.WarmupTime);
                    }
                    break;
            }
        }

        private void StartArenaMatch()
        {
            // A new arena match clears the score and round count before the first round.
            MatchNumber++;
            WinnerSquad = -1;
            RoundWins.Clear();
            Round = 0;
            StartRound();
        }

        private void StartRound()
        {
            Round++;
            // Each round wipes all pickups; the racks below are the only ones present.
            Pickups.Clear();
            Emit(EventKind.PickupsReset);

            // Only squads with members take part; their spawn spokes are spread evenly around the
            // site from a random rotation.
            var squads = Squads.Where(s => s.Members.Count > 0).ToList();
            float rot = _rng.Range(0, MathF.PI * 2);
            var c = new Vector2(ArenaCenter.X, ArenaCenter.Z);

            for (int si = 0; si < squads.Count; si++)
            {
                var sq = squads[si];
                sq.Eliminated = false;
                sq.Placement = 0;

                // With 4 squads the spokes are 90 degrees apart starting at the random angle.
                float a = rot + si * MathF.PI * 2f / squads.Count;
                var toward = new Vector2(MathF.Cos(a), MathF.Sin(a));           // out to the site
                var across = new Vector2(-toward.Y, toward.X);
                // Each squad lines up at 62% of the arena radius out from the centre along its
                // spoke, facing inward.
                var origin = c + toward * Options.ArenaRadius * 0.62f;
                float face = SimMath.YawOf(new Vector3(-toward.X, 0, -toward.Y)); // start looking at the melée

                int k = 0;
                foreach (int m in sq.Members)
                {
                    var p = Players[m]!;
                    // Members stand 2.2 apart across the spoke, centred: 3 members sit at -2.2, 0
                    // and 2.2.
                    var pos = FindSpawn(origin + across * ((k++ - (sq.Members.Count - 1) * 0.5f) * 2.2f), 0.5f);
                    // Arena players start with the katana and one bandage.
                    p.State = PlayerState.Spawn(pos, face, WeaponId.Katana);
                    p.State.Bandages = 1;
                    p.Inputs.Clear();
                    p.TtkStartTick = 0;
                    p.LastDamager = -1;
                }

                // A weapon rack at the squad's back, so a winner has something better than it landed with.
                var rack = origin + toward * 2.6f;
                var racks = new[] { WeaponId.Wakizashi, WeaponId.Nodachi, WeaponId.Yari, WeaponId.Kanabo };
                for (int i = 0; i < racks.Length; i++)
                {
                    // Four racked weapons sit 2.6 behind the line at offsets -1.65, -0.55, 0.55
                    // and 1.65 across.
                    var p = rack + across * ((i - 1.5f) * 1.1f);
                    AddPickup(PickupKind.Weapon, racks[i], 1, new Vector3(p.X, World.TerrainHeight(p.X, p.Y) + 0.05f, p.Y));
                }
            }

            // Each round restarts the fixed zone around the site.
            Zone = ZoneRules.StartFixed(World, c, Options.ArenaRadius, _zonePhases, ref _rng);

            // The zone restart is announced, then the round enters countdown.
            Emit(EventKind.ZonePhase, value: 0);
            SetPhase(MatchPhase.Countdown, Options.CountdownTime);
        }

        private void EndRound()
        {
            // The winner is the first squad still holding a non-dead member; none when all fell
            // together.
            var winner = Squads.FirstOrDefault(s => s.Members.Any(m => Players[m] is { State.Life: not Life.Dead }));

            if (winner != null)
            {
                // A missing entry counts as 0 wins before adding this round.
                RoundWins[winner.Id] = RoundWins.GetValueOrDefault(winner.Id) + 1;
                Emit(EventKind.RoundWon, winner.Id, value: Round);

                // Reaching the required round wins ends the match; otherwise the game pauses for
                // round-over before the next round.
                if (RoundWins[winner.Id] >= Options.RoundsToWin)
                {
                    WinnerSquad = winner.Id;
                    winner.Placement = 1;
                    Emit(EventKind.MatchWon, winner.Id);
                    SetPhase(MatchPhase.Ended, Options.EndedTime);
                    return;
                }
            }
            // A round with no surviving squad scores for no one and still moves on to the next
            // round.
            SetPhase(MatchPhase.RoundOver, Options.RoundOverTime);
        }
    }
