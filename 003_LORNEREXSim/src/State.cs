/*
 * Defines the per-tick input command and the complete per-player state that PlayerSim.Step mutates
 * by ref. Spawn builds a fresh living, grounded, idle player at full health and stamina. All other
 * fields start at zero.
 */
using System;
using System.Numerics;

namespace LORNEREX.Sim;

/// <summary>One fixed simulation tick of player intent.</summary>
public struct InputCmd {
	public uint Seq;
	public uint ViewTick;
	public float MoveForward; // -1 back, +1 fwd
	public float MoveRight;   // -1 left, +1 right
	public float Yaw;         // radians
	public float Pitch;       // radians
	public Buttons Buttons;

	/// <summary>
	/// True if any bit of b is held, not necessarily all of them.
	/// </summary>
	public readonly bool Has(Buttons b) => (Buttons & b) != 0;
}

/// <summary>Authoritative player state.</summary>
public struct PlayerState {
	public Vector3 Pos;
	public Vector3 Vel;
	public float Yaw;
	public float Pitch;
	public bool Grounded;
	public Life Life;

	public ActionState Action;
	/// <summary>
	/// ActionTime counts up within the current action phase, and the phase ends once it reaches
	/// ActionDur.
	/// </summary>
	public float ActionTime;
	public float ActionDur;
	public AttackType Attack;
	public byte AttackSide; // 0 = R->L, 1 = L->R; alternates across slash combos
	/// <summary>
	/// Incremented on each attack or kick start and wraps at 255, so a change in value marks a new
	/// swing.
	/// </summary>
	public byte AttackSerial;
	public PlayerFlags Flags;
	public ItemKind UsingItem;
	/// <summary>
	/// While above zero, the next attack gets a shorter windup and the Riposte flag. It counts down
	/// each tick of combat.
	/// </summary>
	public float RiposteWindow;
	public float Health;
	public float Armor;
	public float DownedHealth;
	public float Stamina;
	/// <summary>
	/// Seconds left before stamina begins to regenerate. Each spend resets it.
	/// </summary>
	public float StaminaDelay;
	public float ReviveProgress;
	public WeaponId Weapon;
	public byte Plates;    // inventory
	public byte Bandages;
	/// <summary>
	/// Last tick's buttons, used to detect fresh presses.
	/// </summary>
	public Buttons PrevButtons;

	public static PlayerState Spawn(Vector3 pos, float yaw, WeaponId weapon) => new()
	{
		Pos = pos, Yaw = yaw, Grounded = true, Life = Life.Alive, Action = ActionState.Idle,
		Health = SimConst.MaxHealth, Stamina = SimConst.MaxStamina, Weapon = weapon
	};

	public readonly bool
		IsAlive { get => Life == Life.Alive; }

	/// <summary>
	/// Recovery is not counted as attacking; only Windup and Release are.
	/// </summary>
	public readonly bool IsAttacking { get => Action is ActionState.Windup or ActionState.Release; }
	/// <summary>
	/// Downed players get a fixed eye height of 0.5.
	/// </summary>
	public readonly Vector3 EyePos { get => Pos + new Vector3(0f, Life == Life.Downed ? 0.5f : SimConst.EyeHeight, 0f); }
}
