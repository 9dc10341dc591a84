using System.IO;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;

namespace BloodborneLauncher.Views;

// The Cheats page: blood vials and bullets from the engine's cheat hooks. The choices are
// launcher settings under cheat_, so a shared settings code carries them; safe mode leaves them out.
public sealed class CheatsPage : LauncherPage
{
    /// <summary>
    /// Whether the engine's bb-probe.exe has the cheat hooks: such a build holds the names of the
    /// variables it reads, found the way trophy hooks are. Read once, when the page type is first used.
    /// </summary>
    public static bool Supported { get; } = GameEnvironment.CheatVariables.All(c =>
        TrophyTracker.BinaryHolds(Path.Combine(Paths.BinariesDir, "bb-probe.exe"), c.Variable));

    public CheatsPage()
        : base("Cheats", "Given by the engine when the game starts; a start in safe mode leaves them out.")
    {
        Group("Items");
        SettingToggle(SymbolRegular.Add24, "Blood vials", "The engine gives you the amount below", "cheat_vials");
        SliderRow(SymbolRegular.NumberSymbol24, "Blood vials to give", null, 1, 99, 1,
            () => S.Int("cheat_vials_amount"), v => S.Set("cheat_vials_amount", (int)v), "0");
        SettingToggle(SymbolRegular.Add24, "Quicksilver bullets", "The engine gives you the amount below", "cheat_bullets");
        SliderRow(SymbolRegular.NumberSymbol24, "Bullets to give", null, 1, 99, 1,
            () => S.Int("cheat_bullets_amount"), v => S.Set("cheat_bullets_amount", (int)v), "0");
    }
}
