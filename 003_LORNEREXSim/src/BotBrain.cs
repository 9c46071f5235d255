/*
 * Turns one bot's per-tick view of the match into one InputCmd, the same command shape a human
 * sends. Think finds the bot's own player and picks a single mode by fixed priority: downed crawl,
 * fight, revive, zone escape, plate, bandage, loot, then roam. Each branch only fills in buttons,
 * a move target, sprint, strafe and a look point. Fight handles parry timing and attacks, FindLoot
 * and RoamGoal choose destinations, and Steer turns those wishes into yaw, pitch and forward/right
 * axes, with stuck recovery and obstacle probes. All timers count down by dt inside Think, so each
 * brain must be called once per tick with that tick's delta.
 */
using System.Numerics;

namespace LORNEREX.Sim;

/// <summary>One instance per bot. Produces a normal InputCmd each sim tick from what its BotPerception shows.</summary>
public sealed class BotBrain
{
    /// <summary>0..1. Drives reaction delay, snap speed, parry/feint rates, attack punctuality.</summary>
    public readonly float Skill;

    /// <summary>
    /// Private random stream for this bot; every roll below draws from it in call order, so adding
    /// or reordering a roll shifts all later ones.
    /// </summary>
    SimRng _rng;
    /// <summary>
    /// Incremented on every Think call, including calls that return early, and used as the
    /// command's Seq.
    /// </summary>
    uint _seq;
    float _yaw, _pitch;
    public int TargetId { get; private set; } = -1;
    public Mode Current { get; private set; }
    public int StuckEvents { get; private set; }
    Buttons _lastPressed;

    /// <summary>
    /// The parry plan is keyed by the attacker's id and its attack serial; a new pair means a new
    /// swing and triggers a fresh parry roll and timing.
    /// </summary>
    byte _parryPlannedSerial;
    int _parryPlannedFor = -1;
    float _parryAtRemaining;
    bool _willParry;
    /// <summary>
    /// This timer and the others below are counted down by dt at the top of Think and count as
    /// expired at zero or below.
    /// </summary>
    float _attackCooldown;
    bool _plannedFeint;
    float _strafeDir = 1, _strafeTimer;
    float _reaction;

    Vector3 _goal;
    float _goalTimer;
    Vector3 _stuckCheckPos;
    float _stuckTimer;
    float _unstickTimer;
    Vector2 _unstickDir;
    float _avoidSide;
    float _avoidTimer;

    /// <summary>
    /// Index into the perception's Pickups list, or -1; it is reused across ticks, so it relies on
    /// that list keeping its order.
    /// </summary>
    int _lootTarget = -1;
    /// <summary>
    /// Line-of-sight cache for PickTarget: how long the result stays valid, which target it was
    /// computed for, and the result itself.
    /// </summary>
    float _losTimer;
    int _losTarget = -1;
    bool _losCached;

    public enum Mode : byte { Roam, Loot, Fight, Revive, Zone, Heal, Downed }

    public BotBrain(int seed, float skill)
    {
        _rng = new SimRng(seed);
        Skill = Math.Clamp(skill, 0f, 1f);
        // Reaction time runs from 0.34 s at skill 0 to 0.16 s at skill 1 (0.25 s at 0.5); an enemy
        // windup must have run this long before the bot may parry it.
        _reaction = SimMath.Lerp(0.34f, 0.16f, Skill);
    }

    public InputCmd Think(BotPerception w, int selfId, float dt)
    {
        var cmd = new InputCmd { Seq = ++_seq, ViewTick = w.Tick };
        BotPlayerInfo self = default;
        bool haveSelf = false;
        foreach (var p in w.Players) if (p.Id == selfId) { self = p; haveSelf = true; break; }
        // With no entry of its own, or when dead, the bot only repeats its last yaw, though Seq
        // and ViewTick are still filled in.
        if (!haveSelf || self.State.Life == Life.Dead) { cmd.Yaw = _yaw; return cmd; }
        var s = self.State;
        // On the first call the bot takes the player's current yaw, so turning starts from where
        // the player faces rather than from zero.
        if (_seq == 1) _yaw = s.Yaw;

        // All countdowns tick here on every call, even those belonging to modes that are not
        // active this tick.
        _attackCooldown -= dt; _strafeTimer -= dt; _goalTimer -= dt; _losTimer -= dt; _avoidTimer -= dt;

        Buttons press = Buttons.None;
        Buttons hold = Buttons.None;
        Vector3 moveTo = s.Pos;
        bool wantMove = false; bool sprint = false; float strafe = 0;
        Vector3? lookAt = null;

        if (s.Life == Life.Downed)
        {
            // Crawl toward the nearest living mate; otherwise hold the spot.
            Current = Mode.Downed;
            // Only living squad-mates within 60 m count; with none, moveTo stays at the bot's own
            // position and it does not move.
            var mate = Nearest(w, s.Pos, p => p.Squad == self.Squad && p.Id != selfId
                                            && p.State.Life == Life.Alive, 60f);
            if (mate is { } bm) { moveTo = bm.State.Pos; wantMove = true; }
            Steer(w, s, moveTo, wantMove, false, 0, null, dt, ref cmd);
            return cmd;
        }

        // Pick a target: nearest valid enemy within radar range.
        BotPlayerInfo? target = PickTarget(w, self, out float dist);
        var downedAlly = Nearest(w, s.Pos, p => p.Squad == self.Squad && p.Id != selfId && p.State.Life == Life.Downed, 35f);
        bool zoneThreat = w.Zone.Active && ZoneThreat(w.Zone, s.Pos);

        // Branches are tried in priority order and the first match wins. Fight needs an alive
        // enemy within 22 m or a downed one within 30 m; PickTarget searches to 40 m, so a target
        // at 25 m leaves dist at 25 and falls through to the later branches.
        if (target is { } t && (dist < 22f || (t.State.Life == Life.Downed && dist < 30f)))
        {
            Current = Mode.Fight;
            TargetId = t.Id;
            Fight(w, self, t, dist, ref press, ref moveTo, ref wantMove, ref sprint, ref strafe);
            lookAt = t.State.Pos + new Vector3(0, t.State.Life == Life.Downed ? 0.3f : 1.3f, 0);
        }
        else if (downedAlly is { } da && (target == null || dist > 12f))
        {
            // Revive only when no target was found or the target is over 12 m away; beyond 1.4 m
            // the bot runs to the ally (sprinting past 6 m), and inside that it holds Interact and
            // looks at the ally.
            Current = Mode.Revive;
            TargetId = da.Id;
            float d = SimMath.HorizontalDistance(da.State.Pos, s.Pos);
            if (d > 1.4f) { moveTo = da.State.Pos; wantMove = true; sprint = d > 6; }
            else { hold |= Buttons.Interact; lookAt = da.State.Pos; }
        }
        else if (zoneThreat)
        {
            Current = Mode.Zone;
            // Heads for the target circle's center on the ground plane; when the zone is not
            // shrinking and its target radius is zero or less, the current center is used instead.
            moveTo = new Vector3(w.Zone.TargetCenter.X, 0, w.Zone.TargetCenter.Y);
            if (!w.Zone.Shrinking && w.Zone.TargetRadius <= 0) moveTo = new Vector3(w.Zone.Center.X, 0, w.Zone.Center.Y);
            wantMove = true; sprint = true;
        }
        else if (s.Armor < 60 && s.Plates > 0 && (target == null || dist > 15f))
        {
            // Healing leaves wantMove false, so the bot stands still; plates come first, and
            // bandages are used only once armor is at 60 or more or no plates are left.
            Current = Mode.Heal;
            if (s.Action == ActionState.Idle) press |= Buttons.UsePlate;
        }
        else if (s.Health < 70 && s.Bandages > 0 && (target == null || dist > 15f))
        {
            Current = Mode.Heal;
            if (s.Action == ActionState.Idle) press |= Buttons.UseBandage;
        }
        else if (FindLoot(w, s, out var lp))
        {
            Current = Mode.Loot;
            float d = SimMath.HorizontalDistance(lp, s.Pos);
            // Walks until within 0.8 m, sprints beyond 8 m, and tries Interact from 1.8 m once
            // idle.
            moveTo = lp; wantMove = d > 0.8f; sprint = d > 8f;
            if (d < 1.8f && s.Action == ActionState.Idle) press |= Buttons.Interact;
        }
        else
        {
            Current = Mode.Roam;
            moveTo = RoamGoal(w, self);
            float d = SimMath.HorizontalDistance(moveTo, s.Pos);
            // The bot stands still within 4 m of the roam point, so a follower already near its
            // anchor (whose goal is its own position) stays put; it sprints past 15 m.
            wantMove = d > 4f; sprint = d > 15f;
        }

        // One-shot presses only: a press is latched and cleared until released. Reviving is held instead.
        press &= ~_lastPressed;
        // A button sent last tick is masked out this tick, so a repeated wish alternates: pressed
        // on tick 1, dropped on tick 2, pressed again on tick 3. Held buttons skip this latch.
        _lastPressed = press;
        // Sprint is added here and removed again in Steer when not wanted.
        cmd.Buttons = press | hold | (sprint ? Buttons.Sprint : 0);
        Steer(w, s, moveTo, wantMove, sprint, strafe, lookAt, dt, ref cmd);
        return cmd;
    }

    /// <summary>
    /// Fills the caller's button and movement outputs for one tick against enemy e. A parry returns
    /// early and leaves moveTo at the bot's own position with wantMove false, so the bot stops on
    /// the tick it parries.
    /// </summary>
    void Fight(BotPerception w, BotPlayerInfo self, BotPlayerInfo e, float dist, ref Buttons press,
               ref Vector3 moveTo, ref bool wantMove, ref bool sprint, ref float strafe)
    {
        var s = self.State; var es = e.State;
        var wpn = Weapons.Get(s.Weapon);
        float range = wpn.EffectiveRange;

        // --- Defense: respond to incoming attacks ---
        foreach (var threat in w.Players)
        {
            // Every living enemy counts as a threat, not only the chosen target; the first one
            // that triggers a parry ends the scan.
            if (threat.Squad == self.Squad || threat.State.Life != Life.Alive) continue;
            var ts = threat.State;
            if (ts.Action != ActionState.Windup) continue;
            // Swings that cannot reach are ignored: the reach is the attacker's weapon range plus
            // 0.8 m.
            if (SimMath.HorizontalDistance(ts.Pos, s.Pos) > Weapons.Get(ts.Weapon).EffectiveRange + 0.8f) continue;
            float angTo = MathF.Abs(SimMath.AngleDiff(SimMath.YawOf(s.Pos - ts.Pos), ts.Yaw));
            if (angTo > 1.2217305f) continue;   // ~70°: must be facing us

            if (_parryPlannedFor != threat.Id || _parryPlannedSerial != ts.AttackSerial)
            {
                _parryPlannedFor = threat.Id; _parryPlannedSerial = ts.AttackSerial;
                // The chance to parry a given swing is 35% at skill 0 and 85% at skill 1. The
                // guard goes up when the remaining windup drops below a random time between 0.03 s
                // and 0.30 s (skill 0) or 0.16 s (skill 1).
                _willParry = _rng.Chance(SimMath.Lerp(0.35f, 0.85f, Skill));
                // Plan once per swing how late in the telegraph to raise the guard.
                _parryAtRemaining = _rng.Range(0.03f, SimMath.Lerp(0.30f, 0.16f, Skill));
            }

            float rem = ts.ActionDur - ts.ActionTime;
            // The bot reacts only after the windup has run for its reaction time, and only if its
            // own state allows a parry: idle, winding up, or past the tuned fraction of recovery.
            bool seen = ts.ActionTime >= _reaction;
            bool contested = s.Action == ActionState.Idle || s.Action == ActionState.Windup
                             || (s.Action == ActionState.Recovery && s.ActionTime / s.ActionDur >= CombatTuning.RecoveryParryFraction);
            // Example: with a 0.6 s windup, 0.25 s reaction and a 0.1 s plan, the parry fires on
            // the first tick where at least 0.5 s has elapsed.
            if (_willParry && seen && contested && rem <= _parryAtRemaining)
            {
                press |= Buttons.Parry;
                _willParry = false;   // one parry per swing
                return;
            }
        }

        // --- Offense ---
        if (es.Life == Life.Downed)
        {
            // Close in on a downed target.
            moveTo = es.Pos; wantMove = dist > 1.4f;
            // A downed target gets overheads only, at most every 0.2 s, once it is within 90% of
            // weapon range.
            if (dist < range * 0.9f && s.Action == ActionState.Idle && _attackCooldown <= 0)
            {
                press |= Buttons.Overhead;
                _attackCooldown = 0.2f;
            }
        }
        else
        {
            // Planned feint: cancel late in the windup.
            if (s.Action == ActionState.Windup && _plannedFeint && s.ActionTime > s.ActionDur * 0.45f)
            {
                // A planned feint cancels the bot's own windup once past 45% of it; the short
                // cooldown keeps the next attack from starting at once.
                press |= Buttons.Feint;
                _plannedFeint = false;
                _attackCooldown = _rng.Range(0.05f, 0.20f);
            }
            else if (s.Action == ActionState.Idle && _attackCooldown <= 0 && dist <= range * 0.95f)
            {
                // Against an enemy holding a parry inside kick range, the bot kicks with chance
                // 0.45 × skill (0% to 45%).
                if (es.Action == ActionState.Parry && dist < CombatTuning.KickRange && _rng.Chance(0.45f * Skill))
                    press |= Buttons.Kick;
                else
                {
                    var atk = ChooseAttack(s.Weapon);
                    // Slash is a wide horizontal arc — don't clip our own squad. Force a narrow vertical band instead.
                    if (atk == Buttons.Slash && AllyInArc(w, self, wpn.EffectiveRange + 0.3f)) atk = Buttons.Stab;
                    press |= atk;
                    // Rolls now whether this swing will be feinted later: 5% at skill 0 and 22% at
                    // skill 1.
                    _plannedFeint = _rng.Chance(SimMath.Lerp(0.05f, 0.22f, Skill));
                }
                // Cooldown after any attack or kick is random, from 0.10 s up to 0.9 s at skill 0
                // or 0.35 s at skill 1, so better bots attack more often.
                _attackCooldown = _rng.Range(0.10f, SimMath.Lerp(0.9f, 0.35f, Skill));
            }
            else if (s.Action == ActionState.Recovery && (s.Flags & PlayerFlags.Parried) == 0
                     && dist <= range && s.ActionTime / s.ActionDur < 0.5f && _rng.Chance(0.04f + 0.04f * Skill))
            {
                // Rolled on each tick of the first half of an unparried recovery, at 4% to 8% per
                // tick depending on skill.
                press |= ChooseAttack(s.Weapon);   // chained-swing aggression window, low probability
            }

            // Spacing: stay just inside our reach so targets have to close.
            float ideal = range * 0.8f;
            // Example with a 2.5 m reach: the ideal distance is 2.0 m, so the bot closes in beyond
            // 2.6 m, backs off below 1.2 m toward the point mirrored away from the enemy, and
            // holds between.
            moveTo = es.Pos;
            if (dist > ideal + 0.6f) { wantMove = true; sprint = dist > 9f; }
            else if (dist < ideal - 0.8f) { wantMove = true; moveTo = s.Pos + (s.Pos - es.Pos); }
            // The strafe side is re-rolled every 0.6 to 2.0 s but only applied within 6 m, as a
            // 0.7 lateral input.
            if (_strafeTimer <= 0) { _strafeDir = _rng.Chance(0.5f) ? 1 : -1; _strafeTimer = _rng.Range(0.6f, 2.0f); }
            if (dist < 6f) strafe = _strafeDir * 0.7f;
        }
    }

    /// <summary>
    /// Downed mates count as well as living ones; the distance is horizontal and compared squared,
    /// and the arc covers ±115° around the bot's yaw.
    /// </summary>
    static bool AllyInArc(BotPerception w, BotPlayerInfo self, float range)
    {
        // Any squad-mate that is not dead, within range and inside the wide swing arc blocks Slash.
        var sp = self.State;
        foreach (var o in w.Players)
        {
            if (o.Id == self.Id || o.Squad != self.Squad || o.State.Life == Life.Dead) continue;
            var to = o.State.Pos - sp.Pos;
            if (to.X * to.X + to.Z * to.Z > range * range) continue;
            if (MathF.Abs(SimMath.AngleDiff(SimMath.YawOf(to), sp.Yaw)) < 2.0071287f) return true;
        }
        return false;
    }

    Buttons ChooseAttack(WeaponId weapon)
    {
        // Yari is thrust-biased; Nodachi overhead-biased. A Slash roll inside a mate's arc becomes
        // a Stab (see Fight) — the weighting here is pick preference only.
        float r = _rng.NextFloat();
        // Weights are Yari 60% stab, 20% slash and 20% overhead; Nodachi and Kanabo 50% overhead,
        // 40% slash and 10% stab; all others 45% slash, 30% overhead and 25% stab.
        return weapon switch
        {
            WeaponId.Yari => r < 0.6f ? Buttons.Stab : r < 0.8f ? Buttons.Slash : Buttons.Overhead,
            WeaponId.Nodachi or WeaponId.Kanabo => r < 0.5f ? Buttons.Overhead : r < 0.9f ? Buttons.Slash : Buttons.Stab,
            _ => r < 0.45f ? Buttons.Slash : r < 0.75f ? Buttons.Overhead : Buttons.Stab
        };
    }

    BotPlayerInfo? PickTarget(BotPerception w, BotPlayerInfo self, out float dist)
    {
        // dist stays at float.MaxValue when nothing qualifies, which Think's distance checks treat
        // as far away.
        dist = float.MaxValue;
        BotPlayerInfo? best = null; float bestScore = float.MaxValue;
        foreach (var p in w.Players)
        {
            if (p.Squad == self.Squad || p.State.Life == Life.Dead) continue;
            float d = SimMath.HorizontalDistance(p.State.Pos, self.State.Pos);
            if (d > 40f) continue;
            // Prefer keeping the current target if still close, prefer closer, deprioritise downed (easy kill, but a distraction).
            float score = d + (p.State.Life == Life.Downed ? 8f : 0) + (p.Id == TargetId ? -3f : 0);
            if (score < bestScore) { bestScore = score; best = p; dist = d; }
        }
        // A target beyond 6 m without line of sight is dropped. 0.4s cache keeps the raycast off the per-frame path.
        if (best is { } b && dist > 6f)
        {
            // The raycast is redone when the 0.4 s cache has expired or the best candidate has
            // changed; otherwise the cached result is reused.
            if (_losTimer <= 0 || _losTarget != b.Id)
            {
                _losTarget = b.Id; _losTimer = 0.4f;
                _losCached = w.World.HasLineOfSight(self.State.EyePos, b.State.EyePos);
            }
            // Losing sight drops the target outright; the next-best candidate is not tried this
            // tick.
            if (!_losCached) { dist = float.MaxValue; return null; }
        }
        return best;
    }

    static BotPlayerInfo? Nearest(BotPerception w, Vector3 pos, Func<BotPlayerInfo, bool> pred, float maxDist)
    {
        // Only matches strictly closer than maxDist are kept; returns null when there are none.
        BotPlayerInfo? best = null; float bestD = maxDist;
        foreach (var p in w.Players)
        {
            if (!pred(p)) continue;
            float d = SimMath.HorizontalDistance(p.State.Pos, pos);
            if (d < bestD) { bestD = d; best = p; }
        }
        return best;
    }

    static bool ZoneThreat(in ZoneState z, Vector3 pos)
    {
        if (z.IsOutside(pos)) return true;
        float tdx = pos.X - z.TargetCenter.X, tdy = pos.Z - z.TargetCenter.Y;
        // A threat is being outside the current zone, or being beyond about 89% of the target
        // radius (0.8 on squared distance) while shrinking or with Timer under 25. Example: a
        // radius of 100 gives a threshold of about 89.4 m.
        return tdx * tdx + tdy * tdy > z.TargetRadius * z.TargetRadius * 0.8f && (z.Shrinking || z.Timer < 25f);
    }

    bool FindLoot(BotPerception w, in PlayerState s, out Vector3 pos)
    {
        pos = default;
        // The bot wants a weapon while holding tier 0, plates while below 3, and bandages while
        // below 2. With nothing wanted the search is skipped, so an upgrade weapon is only sought
        // while some want is open.
        bool wantWeapon = Weapons.Get(s.Weapon).Tier == 0;
        bool wantArmor = s.Plates < 3;
        bool wantMeds = s.Bandages < 2;
        if (!wantWeapon && !wantArmor && !wantMeds) { _lootTarget = -1; return false; }
        // Keep the current pickup while it is still there and not too far.
        if (_lootTarget >= 0 && _lootTarget < w.Pickups.Count && w.Pickups[_lootTarget].Active)
        {
            // A kept pickup is only re-checked for being active and within 60 m, not for still
            // fitting or lying inside the zone.
            pos = w.Pickups[_lootTarget].Pos;
            if (SimMath.HorizontalDistance(pos, s.Pos) < 60f) return true;
        }
        _lootTarget = -1;
        // Never chase a pickup outside the active zone or far above/below us.
        float best = 55f * 55f;
        for (int i = 0; i < w.Pickups.Count; i++)
        {
            var p = w.Pickups[i]; if (!p.Active) continue;
            // A weapon fits when a weapon is wanted or it is a higher tier than the current one;
            // plates fit while armor is wanted, and every other kind counts as meds.
            bool fits = p.Kind switch { PickupKind.Weapon => wantWeapon || Weapons.Get(p.Weapon).Tier > Weapons.Get(s.Weapon).Tier,
                                        PickupKind.Plate => wantArmor, _ => wantMeds };
            if (!fits || MathF.Abs(p.Pos.Y - s.Pos.Y) > 6f) continue;
            float d = SimMath.HorizontalDistanceSq(p.Pos, s.Pos);
            // The nearest pickup wins by squared horizontal distance under 55 m; while a zone is
            // active, only pickups inside it qualify.
            if (d < best && (!w.Zone.Active || !w.Zone.IsOutside(p.Pos))) { best = d; _lootTarget = i; }
        }
        if (_lootTarget < 0) return false;
        pos = w.Pickups[_lootTarget].Pos;
        return true;
    }

    Vector3 RoamGoal(BotPerception w, BotPlayerInfo self)
    {
        // Squad-mates keep together: follow the lowest living squad-mate id to within 8 m.
        // Only that squad-mate picks roam destinations.
        int anchorId = int.MaxValue;
        BotPlayerInfo anchor = default;
        foreach (var p in w.Players)
            if (p.Squad == self.Squad && p.State.Life == Life.Alive && p.Id < anchorId)
            {
                anchorId = p.Id;
                anchor = p;
            }

        // A bot that is not the anchor returns the anchor's position when more than 8 m away, and
        // otherwise its own position, which Think treats as already arrived.
        if (anchorId != self.Id && anchorId != int.MaxValue)
            return SimMath.HorizontalDistance(anchor.State.Pos, self.State.Pos) > 8f
                ? anchor.State.Pos : self.State.Pos;

        // A new goal is picked when the 20 to 45 s timer runs out or the bot comes within 6 m of
        // the old goal.
        if (_goalTimer <= 0 || SimMath.HorizontalDistance(_goal, self.State.Pos) < 6f)
        {
            _goalTimer = _rng.Range(20f, 45f);
            var pois = w.World.Pois.Where(p => !w.Zone.Active || !w.Zone.IsOutside(p.Center)).ToList();
            // 70% of the time the goal is a POI inside the zone; otherwise it is a random point
            // within max(10, 0.6 × target radius) of the zone's target center, or within 150 m of
            // the bot when no zone is active.
            if (pois.Count > 0 && _rng.Chance(0.7f)) _goal = pois[_rng.Range(0, pois.Count)].Center;
            else
            {
                var zc = w.Zone.Active ? w.Zone.TargetCenter : new Vector2(self.State.Pos.X, self.State.Pos.Z);
                float zr = w.Zone.Active ? MathF.Max(10f, w.Zone.TargetRadius * 0.6f) : 150f;
                var p2 = zc + _rng.InsideCircle(zr);
                _goal = new Vector3(p2.X, 0, p2.Y);
            }
        }
        return _goal;
    }

    void Steer(BotPerception w, in PlayerState s, Vector3 moveTo, bool wantMove, bool sprint, float strafe,
               Vector3? lookAt, float dt, ref InputCmd cmd)
    {
        // Desired heading from movement goal.
        var to = moveTo - s.Pos; to.Y = 0;
        // Within 0.1 m of the goal the current heading is kept, avoiding a yaw taken from a
        // near-zero vector.
        float desired = to.LengthSquared() > 0.01f ? SimMath.YawOf(to) : _yaw;

        // Stuck detection: if we want to move but barely have, jam a direction for a moment.
        _stuckTimer += dt;
        // Every 1.5 s the position is compared with the one saved at the last check. Less than 0.7
        // m of progress while wanting to move counts a stuck event and starts a 1.2 s push in a
        // random direction.
        if (_stuckTimer > 1.5f)
        {
            if (wantMove && SimMath.HorizontalDistance(_stuckCheckPos, s.Pos) < 0.7f && _unstickTimer <= 0)
            {
                StuckEvents++;
                _unstickTimer = 1.2f;
                float a = _rng.Range(0, MathF.PI * 2);
                _unstickDir = new Vector2(MathF.Cos(a), MathF.Sin(a));
            }
            _stuckTimer = 0; _stuckCheckPos = s.Pos;
        }

        float yawWant = desired;
        // Obstacle avoidance: probe ahead at chest height, then to the left and right.
        if (wantMove && _avoidTimer <= 0)
        {
            _avoidTimer = 0.25f;
            var eye = s.Pos + new Vector3(0, 0.6f, 0);
            // Probes run every 0.25 s, reaching 2.5 m ahead from 0.6 m above the feet. A block
            // sets a turn of 0.9 rad toward whichever probe 0.7 rad off is open, or ±1.6 rad at
            // random if neither is, and holds it for 0.6 s.
            bool blocked = w.World.Raycast(eye, SimMath.Forward(desired), 2.5f, out _, false, true);
            if (blocked)
            {
                bool leftOpen = !w.World.Raycast(eye, SimMath.Forward(desired + 0.7f), 2.5f, out _, false, true);
                bool rightOpen = !w.World.Raycast(eye, SimMath.Forward(desired - 0.7f), 2.5f, out _, false, true);
                _avoidSide = leftOpen ? 0.9f : rightOpen ? -0.9f : (_rng.Chance(0.5f) ? 1.6f : -1.6f);
                _avoidTimer = 0.6f;
            }
            else _avoidSide = 0;
        }
        // The held turn only steers a bot that is moving; one standing still keeps its heading.
        if (wantMove) yawWant += _avoidSide;

        // Face the look target if there is one, else the movement heading.
        float faceYaw = lookAt is { } lf && (lf - s.Pos).LengthSquared() > 0.01f ? SimMath.YawOf(lf - s.Pos) : yawWant;

        // Turn toward desired yaw at a speed matching skill.
        float turnRate = SimMath.Lerp(300f, 620f, Skill) * SimMath.Deg2Rad;
        // Turn rate runs from 300°/s at skill 0 to 620°/s at skill 1; at skill 0.5 with a dt of
        // 1/60 s that is about 7.7° per tick.
        _yaw = SimMath.MoveTowardsAngle(_yaw, faceYaw, turnRate * dt);

        float pitchWant = 0;
        // Pitch aims from the eye, with horizontal distance floored at 0.3 m, so a target almost
        // underfoot cannot force a near-vertical pitch.
        if (lookAt is { } la) { var ld = la - s.EyePos; pitchWant = MathF.Atan2(ld.Y, MathF.Max(0.3f, MathF.Sqrt(ld.X * ld.X + ld.Z * ld.Z))); }
        // Pitch eases 20% of the way toward its target on each call instead of snapping.
        _pitch = SimMath.Lerp(_pitch, pitchWant, 0.2f);

        cmd.Yaw = _yaw;
        cmd.Pitch = _pitch;

        Vector2 move = Vector2.Zero;
        // The unstick push overrides all other movement, and Jump is held during its first 0.2 s.
        if (_unstickTimer > 0) { _unstickTimer -= dt; move = _unstickDir; if (_unstickTimer > 1f) cmd.Buttons |= Buttons.Jump; }
        else if (wantMove)
        {
            var fwd = SimMath.Forward(yawWant);
            move = new Vector2(fwd.X, fwd.Z);
        }
        // strafe is a lateral bias.
        var f = SimMath.Forward(_yaw); var r = SimMath.Right(_yaw);
        // The wanted world direction is projected onto the current facing, so while the view turns
        // toward a look target the bot still moves along its path.
        cmd.MoveForward = Math.Clamp(move.X * f.X + move.Y * f.Z, -1f, 1f);
        // Strafe is added to the right axis before clamping to -1..1.
        cmd.MoveRight = Math.Clamp(move.X * r.X + move.Y * r.Z + strafe, -1f, 1f);
        if (!sprint) cmd.Buttons &= ~Buttons.Sprint;
    }
}
