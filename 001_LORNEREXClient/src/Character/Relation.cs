/*
 * Lists the three relations a character can have, with fixed values: self, squad or enemy.
 */
namespace LORNEREX.Client.Character;

public enum Relation
{
    Self = 0,
    Squad = 1,
    Enemy = 2,
}
