namespace BloodborneLauncher.Core;

/// <summary>One of the game's trophies.</summary>
public sealed record Trophy(int Id, string Name, string Description, Grade Grade, bool Dlc)
{
    /// PSN point value of the trophy's grade.
    public int Points => Grade switch { Grade.Platinum => 180, Grade.Gold => 90, Grade.Silver => 30, _ => 15 };
}
