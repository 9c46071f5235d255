using System.Numerics;

namespace LORNEREX.Sim;

// Per-body state.
public readonly record struct BodyPose(
    Vector3 Pos,
    float Yaw,
    Life Life
);
