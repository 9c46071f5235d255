/*
 * Advances one player by one fixed tick. Step turns held buttons into fresh presses and updates
 * the view angles. It then runs the combat state machine for living players and movement for
 * living or downed ones. Next it checks whether the blade, swept from the pre-step copy to the new
 * state, hit the world. Stamina regen runs last. All steps mutate the same PlayerState by ref and
 * record events in one StepResult.
 */
using System;
using System.Numerics;

namespace LORNEREX.Sim;

public static class PlayerSim {
	public const float WalkSpeed     = 4.6f;
	public const float SprintSpeed   = 7.0f;
	public const float CrawlSpeed    = 1.1f;
	public const float GroundAccel   = 45f;
	public const float AirAccel      = 8f;
	public const float Gravity       = 22f;
	public const float JumpVelocity  = 6.6f;
	public const float MaxSlopeNormalY = 0.62f;
	public const float MaxPitch      = 80f * MathF.PI / 180f;
	public const float BodySeparation = 0.7f;

	/// <summary>Advance one player by <paramref name="cmd"/>.</summary>
	public static StepResult Step(ref PlayerState s, in InputCmd cmd, WorldMap world, ReadOnlySpan<Vector3> bodies = default, float dt = SimConst.Dt) {
		var res = new StepResult();
		// Only buttons down now but not last tick count as pressed, so holding a button triggers
		// its action once.
		var pressed = cmd.Buttons & ~s.PrevButtons;
		// PrevButtons is stored before the dead check, so a button held while dead does not fire
		// on the first tick after that.
		s.PrevButtons = cmd.Buttons;
		if (s.Life == Life.Dead)
			return res;

		// View angles work regardless of action state.
		float pitch = Math.Clamp(cmd.Pitch, -MaxPitch, MaxPitch);
		// While releasing a stroke, yaw turns toward the command at a capped rate (degrees per
		// second converted to radians per tick), so the swing cannot be flicked.
		if (s.Action == ActionState.Release)
			s.Yaw = SimMath.MoveTowardsAngle(s.Yaw, cmd.Yaw, CombatTuning.AttackTurnRateDeg * MathF.PI / 180f * dt);
		else
			s.Yaw = SimMath.WrapAngle(cmd.Yaw);
		s.Pitch = pitch;

		// The copy taken before combat and movement lets CheckGlance sweep the weapon from this
		// pose to the new one.
		var prev = s;
		if (s.Life == Life.Alive)
			StepCombat(ref s, pressed, dt, ref res);
		StepMovement(ref s, cmd, pressed, world, bodies, dt);
		// Glance at the end of the stroke when the blade meets world geometry.
		if (s.Life == Life.Alive)
			CheckGlance(ref s, prev, world, ref res);
		StepStamina(ref s, dt);
		res.InteractPressed = (pressed & Buttons.Interact) != 0;

		return res;
	}

	/// <summary>
	/// When several attack buttons are pressed in one tick, Overhead wins over Stab, and Stab over
	/// Slash.
	/// </summary>
	static AttackType? PressedAttack(Buttons pressed) {
		if ((pressed & Buttons.Overhead) != 0)
			return AttackType.Overhead;
		if ((pressed & Buttons.Stab) != 0)
			return AttackType.Stab;
		if ((pressed & Buttons.Slash) != 0)
			return AttackType.Slash;
		return null;
	}

	/// <summary>
	/// ActionTime advances before the switch. Phase changes carry any overshoot into the next
	/// phase, so timing does not drift with the tick length.
	/// </summary>
	static void StepCombat(ref PlayerState s, Buttons pressed, float dt, ref StepResult res) {
		var def = Weapons.Get(s.Weapon);
		s.ActionTime += dt;
		if (s.RiposteWindow > 0f)
			s.RiposteWindow = MathF.Max(0f, s.RiposteWindow - dt);
		var attack = PressedAttack(pressed);
		bool parry = (pressed & Buttons.Parry) != 0;

		switch (s.Action) {
			case ActionState.Idle:
				// In Idle the order of precedence is attack, parry, kick, plate, bandage. Items
				// start only if one is held and armor or health is below its maximum.
				if (attack is { } start) {
					StartAttack(ref s, def, start, false);
					res.StartedAttack = true;
				}
				else if (parry) {
					StartParry(ref s);
					res.StartedParry = true;
				}
				else if ((pressed & Buttons.Kick) != 0) {
					StartKick(ref s);
					res.StartedKick = true;
				} else if ((pressed & Buttons.UsePlate) != 0 && s.Plates > 0 && s.Armor < SimConst.MaxArmor)
					StartItem(ref s, ItemKind.Plate);
				else if ((pressed & Buttons.UseBandage) != 0 && s.Bandages > 0 && s.Health < SimConst.MaxHealth)
					StartItem(ref s, ItemKind.Bandage);
				break;

			case ActionState.Windup:
				// A parry during windup cancels the attack for the feint cost and is reported as
				// both a parry and a feint.
				if (parry && s.Stamina >= CombatTuning.FeintCost) {
					Spend(ref s, CombatTuning.FeintCost);
					StartParry(ref s);
					res.StartedParry = true;
					res.Feinted = true;
				} else if ((pressed & Buttons.Feint) != 0 && s.Stamina >= CombatTuning.FeintCost) {
					Spend(ref s, CombatTuning.FeintCost);
					SetAction(ref s, ActionState.Idle, 0f);
					res.Feinted = true;
				} else if (attack is { } morph && morph != s.Attack && s.Stamina >= CombatTuning.MorphCost) {
					Spend(ref s, CombatTuning.MorphCost);
					var attackDef = def.Get(morph);
					s.Attack = morph;
					s.AttackSide = 0;
					var windup = (s.Flags & PlayerFlags.Combo) != 0 ? attackDef.ComboWindup : attackDef.Windup;
					s.ActionTime = MathF.Min(s.ActionTime, windup * 0.5f);
					s.ActionDur = MathF.Max(windup, s.ActionTime + CombatTuning.MorphMinWindup);
					res.Morphed = true;
				} else if (s.ActionTime >= s.ActionDur) {
					// Overshoot carries over: with ActionDur 0.4 and ActionTime 0.42, Release
					// starts at 0.02.
					var at = s.ActionTime - s.ActionDur;
					s.Action = ActionState.Release;
					s.ActionTime = at;
					s.ActionDur = def.Get(s.Attack).Release;
				}
				break;

			case ActionState.Release:
				if (s.ActionTime >= s.ActionDur) {
					var at = s.ActionTime - s.ActionDur;
					s.Action = ActionState.Recovery;
					s.ActionTime = at;
					s.ActionDur = def.Get(s.Attack).Recovery;
				}
				break;

			case ActionState.Recovery: {
				// A zero duration counts as full progress. Chaining is allowed only early in
				// recovery and not after a parry or glance. A parry is allowed only late in
				// recovery.
				var progress = s.ActionDur > 0f ? s.ActionTime / s.ActionDur : 1f;
				var parried = (s.Flags & PlayerFlags.Parried) != 0;
				if (attack is { } chained && !parried && progress < CombatTuning.ComboWindowFraction) {
					StartAttack(ref s, def, chained, true);
					res.StartedAttack = true;
				}
				else if (parry && progress >= CombatTuning.RecoveryParryFraction) {
					StartParry(ref s);
					res.StartedParry = true;
				}
				else if (s.ActionTime >= s.ActionDur)
					SetAction(ref s, ActionState.Idle, 0f);
				break;
			}

			case ActionState.Parry:
				if (s.ActionTime >= s.ActionDur)
					SetAction(ref s, ActionState.ParryRecovery, CombatTuning.ParryRecovery);
				break;

			case ActionState.ParryRecovery:
			case ActionState.Kick:
			case ActionState.Stagger:
				if (s.ActionTime >= s.ActionDur)
					SetAction(ref s, ActionState.Idle, 0f);
				break;

			case ActionState.UseItem:
				// Pressing attack or parry cancels item use without spending the item.
				if (attack.HasValue || parry)
					SetAction(ref s, ActionState.Idle, 0f);
				else if (s.ActionTime >= s.ActionDur) {
					if (s.UsingItem == ItemKind.Plate && s.Plates > 0) {
						s.Plates--;
						s.Armor = MathF.Min(SimConst.MaxArmor, s.Armor + SimConst.PlateArmor);
					} else if (s.UsingItem == ItemKind.Bandage && s.Bandages > 0) {
						s.Bandages--;
						s.Health = MathF.Min(SimConst.MaxHealth, s.Health + SimConst.BandageHeal);
					}
					res.ItemCompleted = s.UsingItem;
					SetAction(ref s, ActionState.Idle, 0f);
				}
				break;
		}
	}

	/// <summary>
	/// End-of-stroke weapon-vs-world check: when the swept blade passes through
	/// world geometry the attack glances off into recovery.
	/// </summary>
	static void CheckGlance(ref PlayerState s, in PlayerState pre, WorldMap world,
							ref StepResult res) {
		// SweepThisStep returning false means there is no blade sweep to test this tick.
		if (!WeaponPose.SweepThisStep(in pre, in s, out var tipStart, out var tipMid, out var hiltEnd, out var tipEnd))
			return;
		// Two segments are tested: the tip path, and a line from 40% along the hilt-to-tip span
		// out to the tip. Either can be blocked.
		var mid = Vector3.Lerp(hiltEnd, tipEnd, 0.4f);
		if (!world.SegmentBlocked(tipMid, tipEnd, false, true) && !world.SegmentBlocked(mid, tipEnd, false, true))
			return;
		// The Parried flag set here is what stops Recovery from chaining a combo after a glance.
		SetAction(ref s, ActionState.Recovery, CombatTuning.GlanceRecovery);
		s.Flags |= PlayerFlags.Parried;
		res.Glanced = true;
		res.GlancePoint = tipEnd;
	}

	public static void SetAction(ref PlayerState s, ActionState a, float dur) {
		s.Action = a;
		s.ActionTime = 0f;
		s.ActionDur = dur;
		// Every state except UseItem clears the item in use, so the item is dropped whenever an
		// action replaces UseItem.
		if (a != ActionState.UseItem) s.UsingItem = ItemKind.None;
		// Entering Idle or Parry drops Combo, Riposte, Parried and other per-attack flags. Only
		// the four environment and status flags survive.
		if (a is ActionState.Idle or ActionState.Parry)
			s.Flags &= PlayerFlags.Reviving | PlayerFlags.OutOfZone | PlayerFlags.InWater | PlayerFlags.Sprinting;
	}

	static void StartAttack(ref PlayerState s, WeaponDef weapon, AttackType type, bool combo) {
		var attackDef = weapon.Get(type);
		var windup = combo ? attackDef.ComboWindup : attackDef.Windup;
		var flags = combo ? PlayerFlags.Combo : PlayerFlags.None;
		// A pending riposte window shortens the windup and is used up by this attack.
		if (s.RiposteWindow > 0f) {
			windup *= CombatTuning.RiposteWindupScale;
			flags |= PlayerFlags.Riposte;
			s.RiposteWindow = 0f;
		}
		byte side = 0;
		// Consecutive combo slashes alternate side, 0 → 1 → 0. Any other attack starts on side 0.
		if (type == AttackType.Slash && combo && s.Attack == AttackType.Slash)
			side = (byte)(1 - s.AttackSide);
		// Stamina is spent even when short; Spend clamps it at zero rather than refusing.
		Spend(ref s, attackDef.StaminaCost);
		s.Action = ActionState.Windup;
		s.ActionTime = 0f;
		s.ActionDur = windup;
		s.Attack = type;
		s.AttackSide = side;
		// AttackSerial is a byte, so it wraps from 255 to 0. Kicks bump it as well.
		s.AttackSerial++;
		// Clears the previous attack's flags while keeping the four status flags, then adds Combo
		// and/or Riposte.
		s.Flags = s.Flags & (PlayerFlags.Reviving | PlayerFlags.OutOfZone | PlayerFlags.InWater | PlayerFlags.Sprinting) | flags;
		s.UsingItem = ItemKind.None;
	}

	static void StartParry(ref PlayerState s) => SetAction(ref s, ActionState.Parry, CombatTuning.ParryWindow);

	static void StartKick(ref PlayerState s) {
		Spend(ref s, CombatTuning.KickCost);
		SetAction(ref s, ActionState.Kick, CombatTuning.KickTotal);
		s.AttackSerial++;
	}

	static void StartItem(ref PlayerState s, ItemKind item) {
		SetAction(ref s, ActionState.UseItem, item == ItemKind.Plate ? CombatTuning.PlateUseTime : CombatTuning.BandageUseTime);
		s.UsingItem = item;
	}

	/// <summary>
	/// Any spend, including a jump, restarts the regen delay.
	/// </summary>
	public static void Spend(ref PlayerState s, float amount) {
		s.Stamina = MathF.Max(0, s.Stamina - amount);
		s.StaminaDelay = CombatTuning.StaminaRegenDelay;
	}

	/// <summary>
	/// Regen starts only on the tick after the delay reaches zero, because the branch that counts
	/// down does not also regenerate.
	/// </summary>
	static void StepStamina(ref PlayerState s, float dt) {
		if (s.StaminaDelay > 0f)
			s.StaminaDelay = MathF.Max(0f, s.StaminaDelay - dt);
		else if (s.Stamina < SimConst.MaxStamina)
			s.Stamina = MathF.Min(SimConst.MaxStamina, s.Stamina + CombatTuning.StaminaRegen * dt);
	}

	/// <summary>How much of held movement survives each action state.</summary>
	public static float ActionMoveScale(ActionState a) => a switch {
		ActionState.Windup => 0.65f,
		ActionState.Release => 0.6f,
		ActionState.Recovery => 0.8f,
		ActionState.Parry => 0.7f,
		ActionState.ParryRecovery => 0.8f,
		ActionState.Kick => 0.35f,
		ActionState.Stagger => 0.3f,
		ActionState.UseItem => 0.45f,
		_ => 1f,
	};

	/// <summary>Push a position horizontally out of other players' bodies.</summary>
	static void PushOutOfBodies(ref Vector3 p, ReadOnlySpan<Vector3> bodies) {
		// Bodies more than 1.6 apart vertically are ignored. Closer ones push the position out to
		// exactly BodySeparation. For example, at distance 0.5 the position moves 0.2 outward.
		// Bodies are handled in order, so a later push can move the position back into an earlier
		// body.
		foreach (var body in bodies) {
			if (MathF.Abs(body.Y - p.Y) > 1.6f)
				continue;
			float dx = p.X - body.X;
			float dz = p.Z - body.Z;
			float distSq = dx * dx + dz * dz;
			if (distSq >= BodySeparation * BodySeparation)
				continue;
			float dist = MathF.Sqrt(distSq);
			// For nearly coincident positions the push direction is set to +X to avoid dividing by
			// zero.
			if (dist < 0.0001f) {
				dx = 1f;
				dz = 0f;
				dist = 1f;
			}
			p.X += dx / dist * (BodySeparation - dist);
			p.Z += dz / dist * (BodySeparation - dist);
		}
	}

	static void StepMovement(ref PlayerState s, in InputCmd cmd, Buttons pressed,
							 WorldMap world, ReadOnlySpan<Vector3> bodies, float dt) {
		bool alive = s.Life == Life.Alive;
		float fwd = Math.Clamp(cmd.MoveForward, -1f, 1f);
		float right = Math.Clamp(cmd.MoveRight, -1f, 1f);
		Vector3 intendedMove = SimMath.Forward(s.Yaw) * fwd + SimMath.Right(s.Yaw) * right;
		float len = intendedMove.Length();
		// Input is normalized only when longer than 1, so diagonal input is not faster but partial
		// stick input stays slow.
		if (len > 1f) intendedMove /= len;
		bool inWater = s.Pos.Y < -0.6f;
		bool sprint = alive && cmd.Has(Buttons.Sprint)
			&& fwd > 0.5f && s.Action == ActionState.Idle
			&& !inWater;

		float targetSpeed = sprint ? SprintSpeed : WalkSpeed;
		if (fwd < 0)
			targetSpeed *= SimMath.Lerp(1f, 0.72f, -fwd); // retreat is a bit slower

		targetSpeed *= alive ? ActionMoveScale(s.Action) : 1f;

		// Downed players crawl at a fixed speed that ignores sprint and the action scale. Water
		// still slows them afterward.
		if (s.Life == Life.Downed)
			targetSpeed = PlayerSim.CrawlSpeed;
		if (inWater)
			targetSpeed *= 0.55f; // wading

		// Acceleration toward the target velocity.
		Vector2 desired = new Vector2(intendedMove.X, intendedMove.Z) * targetSpeed;
		var accel = s.Grounded ? PlayerSim.GroundAccel : PlayerSim.AirAccel;
		// Horizontal velocity moves toward the desired velocity by at most accel*dt per tick, so
		// control in the air is much weaker.
		var vel2 = SimMath.MoveTowards(new Vector2(s.Vel.X, s.Vel.Z), desired, accel * dt);
		s.Vel.X = vel2.X;
		s.Vel.Z = vel2.Y;

		bool jump = alive && (pressed & Buttons.Jump) != 0 && s.Grounded && !inWater;
		// A jump is allowed only in Idle, Windup or Recovery, while grounded and out of water.
		if (jump && s.Action is ActionState.Idle or ActionState.Windup or ActionState.Recovery) {
			s.Vel.Y = PlayerSim.JumpVelocity;
			s.Grounded = false;
			PlayerSim.Spend(ref s, CombatTuning.JumpCost);
		}

		// Gravity is applied every tick, even when grounded. The floor snap below zeroes the
		// downward speed again.
		s.Vel.Y -= PlayerSim.Gravity * dt;

		var pos = s.Pos;
		var next = s.Pos + s.Vel * dt;

		// Don't walk off terrain edges into clipping.
		if (s.Grounded) {
			float hNow = world.TerrainHeight(pos.X, pos.Z);
			float hNext = world.TerrainHeight(next.X, next.Z);
			// Horizontal motion is cancelled when the next terrain sample is higher, the feet
			// would be within 0.3 of it, and its slope is steeper than MaxSlopeNormalY allows.
			if (hNext > hNow + 0.005f && (next.Y - hNext) < 0.3f
				&& world.TerrainNormal(next.X, next.Z).Y < MaxSlopeNormalY) {
				next.X = pos.X;
				next.Z = pos.Z;
				s.Vel.X = 0;
				s.Vel.Z = 0;
			}
		}

		float playerHeight = s.Life == Life.Downed ? 0.6f : SimConst.PlayerHeight;
		// The order is body push, then world cylinder resolve, then the play-area clamp. The world
		// and bounds therefore get the final say over body separation.
		PushOutOfBodies(ref next, bodies);
		world.ResolveCylinder(ref next, SimConst.PlayerRadius, playerHeight, s.Grounded ? SimConst.StepUp : 0.15f);
		next.X = Math.Clamp(next.X, -WorldMap.PlayableHalf, WorldMap.PlayableHalf);
		next.Z = Math.Clamp(next.Z, -WorldMap.PlayableHalf, WorldMap.PlayableHalf);

		float floor = world.GroundHeight(next, s.Grounded ? SimConst.StepUp : 0.05f);
		if (next.Y <= floor) {
			next.Y = floor;
			if (s.Vel.Y < 0) s.Vel.Y = 0;
			s.Grounded = true;
		} else if (s.Grounded && s.Vel.Y <= 0 && (next.Y - floor) < 0.45f) {
			next.Y = floor;
			s.Vel.Y = 0;
		} else {
			s.Grounded = false;
		}

		// Soft floor so a fall outside the map doesn't lose the player forever.
		if (next.Y < -1.25f) {
			next.Y = -1.25f;
			if (s.Vel.Y < 0) s.Vel.Y = 0;
			s.Grounded = true;
		}

		s.Pos = next;
		// InWater and Sprinting are recomputed every tick. Sprinting is set only while input is
		// actually moving the player.
		s.Flags = (s.Flags & ~(PlayerFlags.InWater | PlayerFlags.Sprinting)) |
			(inWater ? PlayerFlags.InWater : PlayerFlags.None) |
			(sprint && len > 0.1f ? PlayerFlags.Sprinting : PlayerFlags.None);
	}
}
