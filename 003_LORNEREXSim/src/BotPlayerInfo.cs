namespace LORNEREX.Sim;

/// <summary>What a bot sees of one player: its id, its squad and its state.</summary>
public readonly record struct BotPlayerInfo(int Id, int Squad, PlayerState State);
