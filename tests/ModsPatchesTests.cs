/*
 * Tests that mod folders and patch choices survive a save and a reload, with Mods and Patches
 * keeping their profiles on disk.
 */
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Tests;

public class ModsPatchesTests
{
    [Fact]
    public void ModsKeepOrderAndChoicesAcrossSaves()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir["mods/A/dvdroot_ps4"]);
        Directory.CreateDirectory(dir["mods/B/chr"]);
        dir.File("mods/notes/readme.txt");
        // Only folders holding dvdroot_ps4 or chr count; notes, with just a text file, is left
        // out, and each mod found starts enabled.
        Assert.Equal([new("A", true), new("B", true)], Mods.Load(dir["mods"]));

        Mods.Save([new("B", true), new("A", false)]);
        Assert.True(File.Exists(Mods.ProfilePath));
        // A folder gone drops out; a new one comes last, enabled.
        Directory.Delete(dir["mods/B"], true);
        // A dvdroot_ps4 one level deeper, under app0, still counts.
        Directory.CreateDirectory(dir["mods/C/app0/dvdroot_ps4"]);
        Assert.Equal([new("A", false), new("C", true)], Mods.Load(dir["mods"]));
    }

    [Fact]
    public void PatchChoicesAreStoredAgainstTheirDefaults()
    {
        using var dir = new TempDir();
        dir.File("patches/mine.xml", """
            <Patch><TitleID><ID>CUSA03173</ID></TitleID>
              <Metadata Name="One" AppVer="1.09" isEnabled="true"><PatchList><Line Type="bytes" Address="0x10" Value="00" /></PatchList></Metadata>
              <Metadata Name="Two" AppVer="1.09"><PatchList /></Metadata>
              <Metadata Name="Old" AppVer="1.08"><PatchList /></Metadata>
            </Patch>
            """);
        dir.File("patches/other.xml", """<Patch><TitleID><ID>CUSA99999</ID></TitleID><Metadata Name="X" AppVer="1.09" /></Patch>""");
        var found = Patches.Discover(dir["patches"]);
        // Keys are the file name and the patch name; Old is for another AppVer and other.xml for
        // another title, so neither is found.
        Assert.Equal(["mine.xml/One", "mine.xml/Two"], found.Select(p => p.Key));
        var (one, two) = (found[0], found[1]);

        // Only choices that differ from a patch's isEnabled default are stored: One is on by
        // default, Two off.
        Patches.Save([(one, false), (two, true)]);
        var profile = Patches.LoadProfile();
        Assert.False(Patches.IsOn(one, profile));
        Assert.True(Patches.IsOn(two, profile));

        // Back at its default, One is no longer stored; Two, not shown this time, keeps its choice.
        Patches.Save([(one, true)]);
        profile = Patches.LoadProfile();
        Assert.Empty(profile.Disabled);
        Assert.Equal(["mine.xml/Two"], profile.Enabled);
    }
}
