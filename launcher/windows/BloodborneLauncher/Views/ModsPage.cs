/*
 * Builds a page that lists mods from one folder and shadPS4-format XML patches from another, each
 * as a card with an on/off toggle. Each list is read on a worker thread and redrawn only when its
 * content differs from what is already drawn. A per-list read counter discards results from reads
 * that a later one has overtaken. Toggles save at once, and moving a mod swaps it with its
 * neighbour, saves and redraws. Both lists are reread when the page is shown, when the port
 * changes and after a folder is picked.
 */
using System.Windows;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using Entry = BloodborneLauncher.Core.Mods.Entry;
using Patch = BloodborneLauncher.Core.Patches.Patch;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BloodborneLauncher.Views;

// Two folders, two lists, one load order.
public sealed class ModsPage : LauncherPage
{
    private readonly StackPanel _modList = new();
    private readonly TextBlock _modsHint;
    /// <summary>
    /// Numbers each mod read as it starts. A finished read whose number no longer matches has been
    /// overtaken and drops its result.
    /// </summary>
    private int _modReads;
    private int _patchReads;
    /// <summary>
    /// Key of the mod cards currently drawn. It is null until the first draw, so the first
    /// successful read always draws.
    /// </summary>
    private string? _modsShown;
    private string? _patchesShown;

    // What gets drawn against what was drawn is what keeps a refresh from
    // redrawing every card on every refresh.
    private List<Entry> _mods = [];
    private readonly StackPanel _patchList = new();
    private List<(Patch Patch, bool On)> _patches = [];
    private readonly TextBlock _patchesHint;

    public ModsPage() : base("Mods & patches",
        "Extract each mod into its own folder (with dvdroot_ps4, or straight chr/, parts/ and so on). Applied when the game starts.")
    {
        Group("Mods");
        SettingToggle(SymbolRegular.Puzzle24, "Load mods",
            "When two mods replace the same file, the one lower in the list wins",
            "mods_enabled");

        Add(Card(SymbolRegular.Folder24, "Mods folder", "",
            Row(
                SmallButton("Browse", SymbolRegular.FolderOpen24, (_, _) =>
                {
                    // The pattern matches only a non-null result, so a cancelled picker changes
                    // nothing.
                    if (PickFolder("Mods folder", GameEnvironment.ModsDir(S)) is { } d)
                    {
                        S.Set("mods_dir", d);
                        Ws.SaveSoon();
                        RefreshMods();
                    }
                }, ControlAppearance.Secondary),
                IconButton(SymbolRegular.Open24, "Open in Explorer",
                    (_, _) => Paths.OpenFolder(GameEnvironment.ModsDir(S))),
                IconButton(SymbolRegular.ArrowSync24, "Refresh the list", (_, _) => RefreshMods())),
            out _modsHint));

        Body.Children.Add(_modList);

        Group("Third-party patches");
        Body.Children.Add(Text("shadPS4-format XML patches for version 01.09 from the patches folder, and the port's " +
                               "built-in ones (Bloodborne.xml, off until you switch them on; frame rate, effects and " +
                               "resolution have their own settings). Put your own patches in a file of their own: " +
                               "Bloodborne.xml is replaced on every update.",
            "Faint"));
        Add(Card(SymbolRegular.Folder24, "Patches folder", "",
            Row(
                SmallButton("Browse", SymbolRegular.FolderOpen24, (_, _) =>
                {
                    if (PickFolder("Patches folder", GameEnvironment.PatchesDir(S)) is { } d)
                    {
                        S.Set("patches_dir", d);
                        Ws.SaveSoon();
                        RefreshPatches();
                    }
                }, ControlAppearance.Secondary),
                IconButton(SymbolRegular.Open24, "Open in Explorer",
                    (_, _) => Paths.OpenFolder(GameEnvironment.PatchesDir(S))),
                IconButton(SymbolRegular.ArrowSync24, "Refresh the list", (_, _) => RefreshPatches())),
            out _patchesHint));

        Body.Children.Add(_patchList);

        // A port change rereads both lists, just as showing the page does.
        Ws.PortChanged += OnShown;
    }

    public override void OnShown()
    {
        RefreshMods();
        RefreshPatches();
    }

    private async void RefreshMods()
    {
        // If reads 3 and 4 are running and 3 finishes last, 3 no longer equals _modReads and is
        // dropped, so older data never replaces newer.
        var read = ++_modReads;
        var dir = GameEnvironment.ModsDir(S);
        List<Entry> found;
        try
        {
            found = await Task.Run(() => Mods.Load(dir));
        }
        catch (Exception e)
        {
            // A failed read only logs a warning. The previous list and cards stay as they were.
            Ws.Log($"Could not read the mods folder: {e.Message}", LogLevel.Warn);
            return;
        }
        if (read != _modReads)
        {
            return;
        }
        _mods = found;
        // The count reads, for example, "1 mod" or "3 mods".
        SetHint(_modsHint, _mods.Count == 0
            ? $"{dir} — no mods"
            : $"{dir} — {_mods.Count} mod{(_mods.Count == 1 ? "" : "s")}");
        // Only names, enabled flags and their order make up the key, so a reorder or toggle
        // redraws but a change to any other field does not.
        var shown = string.Join("|", _mods.Select(m => $"{m.Name}={m.Enabled}"));
        if (shown == _modsShown)
        {
            return;
        }
        DrawMods();
    }

    private void DrawMods()
    {
        // The key is recorded here rather than in RefreshMods because Move also calls DrawMods
        // directly.
        _modsShown = string.Join("|", _mods.Select(m => $"{m.Name}={m.Enabled}"));
        _modList.Children.Clear();
        for (var i = 0; i < _mods.Count; i++)
        {
            // The loop variable is copied because the handlers below capture it. Capturing i
            // itself would leave every handler seeing its final value, _mods.Count.
            var index = i;
            var mod = _mods[i];
            var toggle = new ToggleSwitch
            {
                IsChecked = mod.Enabled,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            toggle.Click += (_, _) =>
            {
                // Replaces the entry with a copy that differs only in Enabled. No redraw is
                // needed, since the switch already shows the new state.
                _mods[index] = mod with { Enabled = toggle.IsChecked == true };
                SaveMods();
            };

            var up = IconButton(SymbolRegular.ChevronUp24, "Load earlier", (_, _) => Move(index, -1));
            var down = IconButton(SymbolRegular.ChevronDown24, "Load later", (_, _) => Move(index, +1));
            // The first card cannot move earlier and the last cannot move later.
            up.IsEnabled = i > 0;
            down.IsEnabled = i < _mods.Count - 1;

            var card = Card(SymbolRegular.Puzzle24, mod.Name, $"Load order {i + 1}",
                Row(up, down, toggle), out _);
            card.Margin = new Thickness(24, 0, 0, 4);
            _modList.Children.Add(card);
        }
    }

    private void Move(int index, int direction)
    {
        var other = index + direction;
        if (other < 0 || other >= _mods.Count)
        {
            return;
        }
        (_mods[index], _mods[other]) = (_mods[other], _mods[index]);
        SaveMods();
        DrawMods();
    }

    private void SaveMods()
    {
        try
        {
            Mods.Save(_mods);
        }
        catch (Exception e)
        {
            // A save failure is logged, not thrown, so the on-screen order stays even when the
            // file is not written.
            Ws.Log($"Could not save mods.json: {e.Message}", LogLevel.Bad);
        }
    }

    private async void RefreshPatches()
    {
        var read = ++_patchReads;
        var dir = GameEnvironment.PatchesDir(S);
        List<(Patch Patch, bool On)> found;
        try
        {
            found = await Task.Run(() =>
            {
                // The profile is loaded once per read, and every discovered patch is checked
                // against it.
                var profile = Patches.LoadProfile();
                return Patches.Discover(dir).Select(p => (p, Patches.IsOn(p, profile))).ToList();
            });
        }
        catch (Exception e)
        {
            Ws.Log($"Could not read the patches folder: {e.Message}", LogLevel.Warn);
            return;
        }
        if (read != _patchReads)
        {
            return;
        }
        _patches = found;
        SetHint(_patchesHint, _patches.Count == 0 ? $"{dir} — no patches" : dir);
        // The key covers every field the cards display plus the on flag, so a change to any
        // displayed text redraws.
        var shown = string.Join("\x01",
            _patches.Select(p => $"{p.Patch.Key}|{p.Patch.Name}|{p.Patch.File}|{p.Patch.Author}|{p.Patch.Note}={p.On}"));
        if (shown == _patchesShown)
        {
            return;
        }
        // The key is stored before the cards are rebuilt, and patches are drawn inline because
        // nothing else redraws them.
        _patchesShown = shown;
        _patchList.Children.Clear();
        for (var i = 0; i < _patches.Count; i++)
        {
            var index = i;
            var (patch, on) = _patches[i];
            var toggle = new ToggleSwitch { IsChecked = on, VerticalAlignment = VerticalAlignment.Center };
            toggle.Click += (_, _) =>
            {
                // Stores the new state and saves the whole list, not just this patch.
                _patches[index] = (patch, toggle.IsChecked == true);
                try
                {
                    Patches.Save(_patches);
                }
                catch (Exception e)
                {
                    Ws.Log($"Could not save patches.json: {e.Message}", LogLevel.Bad);
                }
            };
            // A file "a.xml" with author "b" shows "a.xml · by b"; an empty author leaves just the
            // file name.
            var detail = patch.File + (patch.Author.Length > 0 ? " · by " + patch.Author : "");
            var card = Card(SymbolRegular.Code24, patch.Name, detail, toggle, out _);
            card.Margin = new Thickness(24, 0, 0, 4);
            // A tooltip is set only when the note is non-empty.
            if (patch.Note.Length > 0)
            {
                card.ToolTip = patch.Note;
            }

            _patchList.Children.Add(card);
        }
    }
}
