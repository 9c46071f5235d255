/*
 * Lists eight terrain surface kinds, each stored in one byte with a fixed value.
 */
namespace LORNEREX.Client.World;

public enum Surface : byte
{
    Seabed = 0,
    Sand = 1,
    Grass = 2,
    DryGrass = 3,
    Dirt = 4,
    Rock = 5,
    Snow = 6,
    Alpine = 7,
}
