using System.Numerics;

namespace LORNEREX.Sim;

/// <summary>One phase of the storm.</summary>
/// <param name="Wait">Idle seconds before this phase starts shrinking.</param>
/// <param name="Shrink">Seconds taken to reach <paramref name="EndRadius"/>.</param>
/// <param name="Dps">Damage per second outside the safe circle.</param>
public readonly record struct ZonePhase(float Wait, float Shrink, float EndRadius, float Dps);
