/*
 * Builds the in-match overlay as a stack of controls under one full-screen root, then lets the
 * owning code drive it through three entry points. OnWorldReady gives both map views one shared
 * texture, OnEvent turns game events into kill-feed lines and centre feedback, and Refresh runs
 * every frame to rewrite the phase text and prompt, set the vignette strength and repaint the
 * panels. Key presses toggle the enlarged map, the pause menu and the network readout. _Ready must
 * run before the other entry points because it creates every child control. The squad placement
 * carries over between calls: an elimination event records it and Refresh clears it when a new
 * match number appears.
 */
using System;
using System.Linq;
using Godot;
using LORNEREX.Sim;
using LORNEREX.Net;
using LORNEREX.Client.Character;
using LORNEREX.Client.Game;

namespace LORNEREX.Client.UI;

/// <summary>The in-match HUD: phase banner, status, squad, maps, kill feed, prompts and overlays.</summary>
public partial class Hud : CanvasLayer
{
    /// <summary>
    /// The one session object, passed to every child panel, so they all read the same client,
    /// roster and player state.
    /// </summary>
    readonly GameSession _s;
    Control _root;
    StatusPanel _status;
    CenterOverlay _center;
    Nameplates _plates;
    SquadPanel _squad;
    KillFeed _feed;
    MapView _mini;
    MapView _big;
    Label _phase, _phaseSub, _prompt, _net;
    DownedOverlay _downed;
    ColorRect _vignette;
    ShaderMaterial _vignetteMat;
    Scoreboard _scores;
    PauseMenu _pause;
    /// <summary>
    /// Our squad's finishing place, taken from the SquadEliminated event for our squad; 0 means not
    /// known, and the Ended banner then leaves it out.
    /// </summary>
    int _placement;
    /// <summary>
    /// Starts at -1 so the first Refresh treats its match number as new, unless that number is
    /// itself -1.
    /// </summary>
    int _lastMatchNumber = -1;

    /// <summary>
    /// The fragment shader scales distance from the centre by 1.45, so the screen centre stays
    /// clear and tint starts about 0.31 UV out. At an edge midpoint d = 0.5 × 1.45 = 0.725, which
    /// is halfway from 0.45 to 1.0, so smoothstep gives 0.5 and alpha is 0.5 × strength. Corners
    /// exceed 1.0 and get the full strength.
    /// </summary>
    const string VignetteShader = @"
shader_type canvas_item;
uniform float strength = 0.0;
void fragment() {
    float d = length(UV - vec2(0.5)) * 1.45;
    float a = smoothstep(0.45, 1.0, d) * strength;
    COLOR = vec4(0.75, 0.08, 0.04, a);
}";

    /// <summary>
    /// Layer 10 draws this overlay above any canvas layer with a lower number.
    /// </summary>
    public Hud(GameSession s) { _s = s; Layer = 10; }

    public override void _Ready()
    {
        // Godot draws later siblings on top, so the add order below sets stacking: the vignette
        // lies under everything and the pause menu, added last, covers the rest.
        _root = Ui.FullRect(new Control());
        AddChild(_root);

        _vignette = Ui.FullRect(new ColorRect());
        _vignetteMat = new ShaderMaterial { Shader = new Shader { Code = VignetteShader } };
        _vignette.Material = _vignetteMat;
        _root.AddChild(_vignette);

        _plates = Ui.FullRect(new Nameplates(_s));
        _root.AddChild(_plates);

        _center = Ui.FullRect(new CenterOverlay(_s));
        _root.AddChild(_center);

        _status = new StatusPanel(_s);
        _status.SetAnchorsPreset(Control.LayoutPreset.BottomLeft);
        _status.Position = new Vector2(24, -156);
        _status.Size = new Vector2(StatusPanel.W, StatusPanel.H);
        _root.AddChild(_status);

        _squad = new SquadPanel(_s);
        _squad.SetAnchorsPreset(Control.LayoutPreset.CenterLeft);
        _squad.Position = new Vector2(20, -140);
        _squad.Size = new Vector2(250, 260);
        _root.AddChild(_squad);

        _mini = new MapView(_s, false);
        _mini.SetAnchorsPreset(Control.LayoutPreset.TopRight);
        _mini.Position = new Vector2(-250, 20);
        _mini.Size = new Vector2(230, 230);
        _root.AddChild(_mini);

        _feed = new KillFeed();
        _feed.SetAnchorsPreset(Control.LayoutPreset.TopRight);
        _feed.Position = new Vector2(-440, 262);
        _feed.Size = new Vector2(420, 200);
        _root.AddChild(_feed);

        _phase = Ui.Label("", 26, Ui.Paper, true, true); _phase.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        _phase.HorizontalAlignment = HorizontalAlignment.Center;
        _phase.Position = new Vector2(-400, 14); _phase.Size = new Vector2(800, 34);
        _root.AddChild(_phase);
        _phaseSub = Ui.Label("", 17, Ui.Ink); _phaseSub.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        _phaseSub.HorizontalAlignment = HorizontalAlignment.Center; _phaseSub.Position = new Vector2(-400, 48);
        _phaseSub.Size = new Vector2(800, 26);
        _root.AddChild(_phaseSub);

        _prompt = Ui.Label("", 20, Ui.Ink);
        _prompt.SetAnchorsPreset(Control.LayoutPreset.CenterBottom);
        _prompt.HorizontalAlignment = HorizontalAlignment.Center;
        _prompt.Position = new Vector2(-400, -190); _prompt.Size = new Vector2(800, 30);
        _root.AddChild(_prompt);

        _downed = Ui.FullRect(new DownedOverlay(_s));
        _root.AddChild(_downed);

        _net = Ui.Label("", 13, Ui.Ink);
        // A fixed-width font list, tried in order, keeps the columns of the stats text aligned.
        _net.AddThemeFontOverride("font", new SystemFont { FontNames = new[] { "Menlo", "Monaco", "monospace" } });
        _net.Position = new Vector2(16, 16);
        _net.Visible = false;
        _root.AddChild(_net);

        // Enlarged M overlay
        _big = new MapView(_s, true);
        _big.SetAnchorsPreset(Control.LayoutPreset.Center);
        _big.Visible = false;
        _root.AddChild(_big);

        _scores = new Scoreboard(_s);
        _scores.SetAnchorsPreset(Control.LayoutPreset.Center);
        _scores.Visible = false;
        _root.AddChild(_scores);

        _pause = new PauseMenu(_s);
        _pause.Visible = false;
        _root.AddChild(_pause);
    }

    /// <summary>
    /// Builds the map texture once and gives both map views the same texture.
    /// </summary>
    public void OnWorldReady(WorldMap map)
    {
        var tex = MapView.BuildTexture(map);
        _mini.SetMap(map, tex);
        _big.SetMap(map, tex);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only fresh key-down events pass, so holding M or F3 does not toggle the view again on
        // each key repeat.
        if (e is not InputEventKey k || !k.Pressed || k.Echo) return;
        switch (k.PhysicalKeycode)
        {
            case Key.M: _big.Visible = !_big.Visible; break;
            // Marks Escape as handled so no other node acts on the same press.
            case Key.Escape: TogglePause(); GetViewport().SetInputAsHandled(); break;
            case Key.F3: _net.Visible = !_net.Visible; break;
        }
    }

    /// <summary>
    /// While the menu is shown, game input is disabled. Capture is passed true only when the game
    /// is unpaused and no autopilot is set.
    /// </summary>
    public void TogglePause()
    {
        _pause.Visible = !_pause.Visible;
        _s.Input.Enabled = !_pause.Visible;
        _s.Input.Capture(!_pause.Visible && _s.Client.Autopilot == null);
    }

    // ---- events ----

    public void OnEvent(in GameEvent e)
    {
        // In these cases A is the acting player and B the one affected. SquadEliminated instead
        // carries a squad id in A and the placement in Value.
        int me = _s.Client.LocalId, squad = _s.Client.SquadId;
        string an = _s.NameOf(e.A), dn = _s.NameOf(e.B);
        switch (e.Kind)
        {
            case EventKind.Hit:
                // The first HitMarker argument is true when Extra is 1; the second says whether we
                // hit a squadmate.
                if (e.A == me) _center.HitMarker(e.Extra == 1, _s.RelationOf(e.B) == Relation.Squad);
                if (e.B == me) _center.DamageFrom(AttackerPos(e));
                break;
            case EventKind.Parry:
                if (e.B == me) _center.Feedback("PARRIED — riposte!", Ui.Gold);
                else if (e.A == me) _center.Feedback("Parried by " + dn, new Color(1f, 0.6f, 0.3f));
                break;
            case EventKind.GuardBreak:
                if (e.B == me) _center.Feedback("GUARD BROKEN — out of stamina", Ui.EnemyColor);
                else if (e.A == me) _center.Feedback("Guard broken!", Ui.Gold);
                break;
            case EventKind.Glance:
                if (e.A == me) _center.Feedback("Your blade struck the wall", Ui.Dim);
                break;
            case EventKind.Kick:
                if (e.B == me)
                {
                    _center.Feedback(e.Extra == 1 ? "Kicked through your parry!" : "Kicked!", new Color(1f, 0.6f, 0.3f));
                    _center.DamageFrom(AttackerPos(e));
                }
                else if (e.A == me)
                {
                    _center.HitMarker(false, false);
                    if (e.Extra == 1) _center.Feedback("Parry broken!", Ui.Gold);
                }
                break;
            case EventKind.Downed:
                // A negative A means no attacker, so the line names only the victim.
                _feed.Add(e.A >= 0 ? $"{an}  downed  {dn}" : $"{dn}  went down", FeedColor(e.A, e.B));
                if (e.B == me) _center.Feedback("YOU ARE DOWN — crawl to your squad", Ui.EnemyColor);
                break;
            case EventKind.Killed:
                // Suicides and kills with no attacker both read as the victim falling.
                _feed.Add(e.A >= 0 && e.A != e.B ? $"{an}  slew  {dn}" : $"{dn}  fell", FeedColor(e.A, e.B));
                break;
            case EventKind.Revived:
                _feed.Add($"{an}  revived  {dn}", Ui.SquadColor);
                if (e.B == me) _center.Feedback($"Revived by {an}", Ui.SquadColor);
                break;
            case EventKind.SquadEliminated:
                if (e.A == squad) _placement = (int)e.Value;
                _feed.Add($"Squad eliminated — #{(int)e.Value}", e.A == squad ? Ui.EnemyColor : Ui.Dim);
                break;
            case EventKind.ZonePhase:
                // A Value of 0 marks the first zone phase; any other value is reported as a move.
                _center.Feedback(e.Value == 0 ? "The zone is forming" : "The zone has moved", new Color(1f, 0.55f, 0.25f));
                break;
            case EventKind.ItemUsed:
                if (e.A == me) _center.Feedback(e.Extra == 1 ? "+50 armor" : "+40 health", Ui.Armor);
                break;
        }
    }

    /// <summary>
    /// Uses the attacker's current position when its state is known, and otherwise the position
    /// stored in the event.
    /// </summary>
    Vector3 AttackerPos(in GameEvent e) =>
        _s.TryGetState(e.A, out var st) ? Conv.ToGodot(st.Pos) : Conv.ToGodot(e.Pos);

    /// <summary>
    /// The colour is chosen by the victim first. If the victim is anyone other than an enemy
    /// (ourselves or a squadmate), the line uses EnemyColor. If only the attacker is on our side,
    /// it uses SquadColor, and otherwise Ink. For example, a squadmate killing an enemy gives rb
    /// Enemy and ra Squad, so SquadColor.
    /// </summary>
    Color FeedColor(int a, int b)
    {
        Relation ra = a >= 0 ? _s.RelationOf(a) : Relation.Enemy, rb = _s.RelationOf(b);  // no attacker: the victim alone picks the colour
        if (rb != Relation.Enemy) return Ui.EnemyColor;
        if (ra != Relation.Enemy) return Ui.SquadColor;
        return Ui.Ink;
    }

    // ---- per-frame ----

    public void Refresh(float dt)
    {
        GameClient c = _s.Client;
        PlayerState me = _s.LocalDisplayed;

        // The placement belongs to one match and is cleared when a new match number appears.
        // Otherwise the previous round's result would show in the next Ended phase.
        if (c.MatchInfo.MatchNumber != _lastMatchNumber) { _lastMatchNumber = c.MatchInfo.MatchNumber; _placement = 0; }

        // The scoreboard shows only while Tab is held, checked every frame, and never over the
        // pause menu.
        bool showScoreboard = Godot.Input.IsPhysicalKeyPressed(Key.Tab) && !_pause.Visible;
        _scores.Visible = showScoreboard;
        // Pausing clears the big map's flag, so it stays closed after unpausing until M is pressed
        // again.
        _big.Visible = _big.Visible && !_pause.Visible;

        UpdatePhase(c, me);
        UpdatePrompt(me);

        bool outOfZone = (me.Flags & PlayerFlags.OutOfZone) != 0;
        // While the OutOfZone flag is set (the zone is hurting us), strength pulses between 0.35
        // and 0.85. The sine input advances one radian every 180 ms, so one full pulse takes about
        // 1.13 s.
        float zonePulse = outOfZone ? 0.6f + 0.25f * Mathf.Sin(Time.GetTicksMsec() / 180f) : 0f;
        // Tint grows as health falls below 40: 0 at 40 or more, 0.25 at 20 and 0.5 at 0. Downed
        // players get a fixed 0.55 and dead players none. The larger of this tint and the zone
        // pulse wins.
        float healthTint = me.Life == Life.Alive ? Mathf.Clamp(1f - me.Health / 40f, 0f, 1f) * 0.5f
                      : me.Life == Life.Downed ? 0.55f : 0f;
        _vignetteMat.SetShaderParameter("strength", Mathf.Max(zonePulse, healthTint));

        _status.Visible = me.Life != Life.Dead;
        // The stats string is built only while F3 has the readout open.
        if (_net.Visible) _net.Text = NetText();

        // Each custom-drawn panel is asked to repaint every frame so it shows current session
        // state; the big map and scoreboard only when visible.
        _status.QueueRedraw();
        _center.QueueRedraw(); _plates.QueueRedraw();
        _squad.QueueRedraw(); _mini.QueueRedraw();
        if (_big.Visible) _big.QueueRedraw();
        _downed.QueueRedraw();
        _feed.Tick(dt);
        if (showScoreboard) _scores.QueueRedraw();
        _center.Tick(dt);
    }

    void UpdatePhase(GameClient c, in PlayerState me)
    {
        var m = c.MatchInfo;
        string line1 = "", line2 = "";
        // Arena mode has its own banner logic and skips this switch entirely.
        if (c.Mode == MatchMode.Arena) { YardPhase(c, me); return; }
        switch (m.Phase)
        {
            case MatchPhase.Warmup:
                if (c.Mode == MatchMode.Sandbox) { line1 = "SANDBOX"; line2 = "practice freely · respawns on"; }
                else { line1 = $"WARMUP — match starts in {Mathf.CeilToInt(m.PhaseTimer)}s"; line2 = $"{m.AlivePlayers} players · respawns on"; }
                break;
            case MatchPhase.Countdown: line1 = $"Get ready… {Mathf.CeilToInt(m.PhaseTimer)}"; line2 = "Loot, stay with your squad, stay inside the zone"; break;
            case MatchPhase.Live:
                var z = c.Zone;
                if (!z.Active) line1 = "LIVE";
                else if (z.Phase >= ZoneRules.DefaultPhases.Length) line1 = "FINAL ZONE";
                else line1 = z.Shrinking ? $"ZONE {z.Phase + 1} — SHRINKING {Ui.Time(z.Timer)}" : $"ZONE {z.Phase + 1} — closes in {Ui.Time(z.Timer)}";
                line2 = $"{m.AlivePlayers} alive · {m.AliveSquads} squads";
                if (me.Life == Life.Dead)
                {
                    // A negative spectate target means there is no one to watch, and only
                    // "eliminated" is added.
                    int t = _s.Rig.SpectateTarget;
                    line2 += t >= 0 ? $" · eliminated — spectating {_s.NameOf(t)} (LMB: next)" : " · eliminated";
                }
                break;
            case MatchPhase.Ended:
                // A negative WinnerSquad means no squad won, so the banner reads "No survivors".
                line1 = m.WinnerSquad >= 0 && m.WinnerSquad == c.SquadId ? "VICTORY — your squad stands alone!"
                    : m.WinnerSquad >= 0 ? $"Squad of {SquadLeaderName(m.WinnerSquad)} wins" : "No survivors";
                // The placement appears only if an elimination event for our squad set it during
                // this match.
                line2 = _placement > 0 ? $"Your squad placed #{_placement} · next round in {Mathf.CeilToInt(m.PhaseTimer)}s"
                    : $"next round in {Mathf.CeilToInt(m.PhaseTimer)}s";
                break;
        }
        _phase.Text = line1; _phaseSub.Text = line2;
    }

    void YardPhase(GameClient c, in PlayerState me)
    {
        var m = c.MatchInfo;
        string score = YardScore(c);
        string l1, l2;
        switch (m.Phase)
        {
            case MatchPhase.Warmup:
                l1 = "DUELING YARD — 2v2";
                // The round count shows at least 1 even if RoundsToWin is 0. The countdown text
                // appears once two squads or two players are alive.
                l2 = m.AliveSquads >= 2 || m.AlivePlayers >= 2 ? $"first to {Math.Max(m.RoundsToWin, 1)} rounds · starts in {Mathf.CeilToInt(m.PhaseTimer)}s"
                    : "waiting for opponents… (squad code = your team)";
                break;
            case MatchPhase.Countdown:
                l1 = $"ROUND {m.Round} — {Mathf.CeilToInt(m.PhaseTimer)}";
                l2 = score + " · weapon rack behind you: [E] to swap";
                break;
            case MatchPhase.Live:
                var z = c.Zone;
                l1 = $"ROUND {m.Round}   {score}";
                l2 = !z.Active ? "" : z.Shrinking ? $"the yard closes in — " + Ui.Time(z.Timer) : $"yard shrinks in {Ui.Time(z.Timer)}";
                if (me.Life == Life.Dead)
                {
                    int t = _s.Rig.SpectateTarget;
                    l2 = t >= 0 ? $"you fell — watching {_s.NameOf(t)} (LMB: next)" : "you fell";
                }
                break;
            case MatchPhase.RoundOver:
                l1 = $"ROUND {m.Round} OVER   {score}";
                l2 = $"next round in {Mathf.CeilToInt(m.PhaseTimer)}s";
                break;
            // Covers Ended and any phase not handled above.
            default:
                l1 = m.WinnerSquad == c.SquadId ? "VICTORY" : $"{SquadLeaderName(m.WinnerSquad)}'s team wins";
                l2 = $"{score} · new match in {Mathf.CeilToInt(m.PhaseTimer)}s";
                break;
        }
        _phase.Text = l1; _phaseSub.Text = l2;
    }

    string YardScore(GameClient c)
    {
        if (c.MatchInfo.Scores == null || c.MatchInfo.Scores.Length == 0) return "";
        // If our squad has no score entry, FirstOrDefault returns a default tuple, so our score
        // reads 0.
        int mine = c.MatchInfo.Scores.FirstOrDefault(s => s.Item1 == c.SquadId).Item2;
        var others = c.MatchInfo.Scores.Where(s => s.Item1 != c.SquadId).ToArray();
        // With one opponent this gives a head-to-head line such as "You 3 – 1 Name". With more
        // opponents, each one is listed after our score.
        if (others.Length == 1) return $"You {mine} – {others[0].Item2} {SquadLeaderName(others[0].Item1)}";
        return $"You {mine} · " + string.Join(" · ", others.Select(o => $"{SquadLeaderName(o.Item1)} {o.Item2}"));
    }

    string SquadLeaderName(int squad)
    {
        // A squad is named after its member with the lowest id. If the roster has no member of
        // that squad, it falls back to "#" plus the squad number.
        var leaders = _s.Client.Roster.Values.Where(r => r.Squad == squad).OrderBy(r => r.Id).Select(r => r.Name).ToArray();
        return leaders.FirstOrDefault() ?? $"#{squad}";
    }

    void UpdatePrompt(in PlayerState me)
    {
        _prompt.Text = "";
        // The prompt is cleared first, so downed or dead players see no prompt.
        if (me.Life != Life.Alive) return;
        // Revive prompt first
        foreach (var r in _s.Client.Remotes.Values)
        {
            if (_s.RelationOf(r.Id) != Relation.Squad || r.Render.Life != Life.Downed) continue;
            if (System.Numerics.Vector3.Distance(r.Render.Pos, me.Pos) > SimConst.ReviveRange) continue;
            // Progress as a percentage of ReviveTime; half the revive time shows 50%. Before any
            // progress, the hold-E hint shows instead.
            int pc = Mathf.RoundToInt(r.Render.ReviveProgress / SimConst.ReviveTime * 100);
            _prompt.Text = pc > 0 ? $"Reviving {_s.NameOf(r.Id)}… {pc}%" : $"[Hold E] Revive {_s.NameOf(r.Id)}";
            return;
        }
        // Pickup prompts appear only when the player is idle.
        if (me.Action != ActionState.Idle) return;
        // bestD starts at the squared pickup range, so only pickups inside range can win.
        // Comparing squared distances avoids a square root.
        Pickup best = default; float bestD = SimConst.PickupRange * SimConst.PickupRange; bool found = false;
        foreach (var p in _s.Client.Pickups)
        {
            // Pickups more than 2 units above or below the player are ignored even if they are
            // close horizontally.
            if (!p.Active || Mathf.Abs(p.Pos.Y - me.Pos.Y) > 2f) continue;
            float d = SimMath.HorizontalDistanceSq(p.Pos, me.Pos);
            // Among pickups in range that Match.Useful accepts for this player, the nearest one is
            // kept.
            if (d < bestD && Match.Useful(me, p)) { bestD = d; best = p; found = true; }
        }
        if (found) _prompt.Text = $"[E] Pick up {Describe(best)}";
    }

    /// <summary>
    /// Any kind other than Weapon or Plate is described as bandages.
    /// </summary>
    public static string Describe(in Pickup p) => p.Kind switch
    {
        PickupKind.Weapon => Weapons.Get(p.Weapon).Name,
        PickupKind.Plate => p.Count > 1 ? $"{p.Count} armor plates" : "armor plate",
        _ => p.Count > 1 ? $"{p.Count} bandages" : "bandage",
    };

    string NetText()
    {
        var c = _s.Client;
        var st = c.Stats;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"FPS {Engine.GetFramesPerSecond():F0}  frame {Godot.Performance.GetMonitor(Godot.Performance.Monitor.TimeProcess) * 1000:F1} ms  draws {RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.TotalDrawCallsInFrame)}");
        sb.AppendLine($"rtt {st.RttMs} ms  loss {st.LossPercent:F1}%  in {st.BytesInPerSec / 1024f:F1} kB/s  out {st.BytesOutPerSec / 1024f:F1} kB/s");
        sb.AppendLine($"snapshots {st.SnapshotsPerSec}/s  interp {st.InterpDelayMs:F0} ms  offset {st.TickOffset:F1} ticks");
        sb.AppendLine($"corrections {st.CorrectionsPerSec}/s  avg {st.AvgCorrection:F3} m  max {st.MaxCorrection:F3} m  total {st.TotalCorrections}");
        sb.AppendLine($"remotes {st.Remotes}  extrapolating {st.ExtrapolatingEntities}  unacked {st.UnackedInputs}  server queue {st.ServerInputQueue}");
        var p = c.Predicted;
        sb.AppendLine($"me #{c.LocalId} squad {c.SquadId}  {p.Life}/{p.Action} t={p.ActionTime:F2}/{p.ActionDur:F2}  pos {p.Pos.X:F1},{p.Pos.Y:F1},{p.Pos.Z:F1}");
        // A local host is present, so its server's tick time, bandwidth and player counts are
        // added as a last line.
        if (_s.Host != null)
        {
            var hs = _s.Host.Server.Stats;
            sb.AppendLine($"server tick {hs.TickMsAvg:F2} ms (max {hs.TickMsMax:F2})  out {hs.BytesOutPerSec / 1024f:F0} kB/s  players {hs.Players} bots {hs.Bots}  snap {hs.SnapshotBytesAvg:F0} B");
        }
        return sb.ToString();
    }
}
