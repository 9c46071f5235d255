/*
 * Gives each packet kind a one-byte code, split by direction.
 */
using System.Numerics;
using LORNEREX.Sim;

namespace LORNEREX.Net;

public enum MsgType : byte
{
    // Client → server
    Input = 1,
    // Server → client
    Welcome = 10,
    Snapshot = 11,
    Events = 12,
    Roster = 13,
}
