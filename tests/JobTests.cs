/*
 * Drives the plug-in end to end through Host.Run. Each test passes a newline-separated script of
 * host commands, and sometimes the text of a config file, then checks the console text that comes
 * back. Load also checks the config file left in the folder. Config text uses the same sectioned
 * key = value form the plug-in writes back, so a test can fix a value such as the channel time
 * before any command runs. Many checks count matches rather than test for presence, because a
 * message must appear exactly once or twice.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ScrollOfEscape.Tests
{
    /// <summary>One test a job of the plug-in, each through the example host.</summary>
    public class JobTests
    {
        /// <summary>
        /// Sets the channel time to zero, so a read finishes without waiting. It ends inside the
        /// [Recall] section, so tests can append more Recall settings.
        /// </summary>
        private const string Instant = "[Recall]\nChannelSeconds = 0\n";

        /// <summary>
        /// Counts non-overlapping matches of the literal text; Regex.Escape keeps the brackets in
        /// [Center] and any dots from acting as pattern syntax.
        /// </summary>
        private static int Count(string output, string text)
        {
            return Regex.Matches(output, Regex.Escape(text)).Count;
        }

        [Fact]
        public void Load()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string output = Host.Run("trader Haldor", "[Vendor]\nPrice = 99999\n", folder);
            Assert.Contains("Scroll of Escape loaded.", output);
            Assert.Contains("Registered status effect SE_ScrollOfEscape_Recall", output);
            Assert.Contains("Registered status effect SE_ScrollOfEscape_Cooldown", output);
            // The config asked for 99999, yet both the offer and the saved file show 9999, so the
            // price is held at that value and written back as such.
            Assert.Contains("Haldor sells ScrollOfEscape x1 for 9999 coins", output);

            string[] file = File.ReadAllLines(Host.ConfigPath(folder));
            Assert.Equal(new[] { "[Vendor]", "[Recipe]", "[Recall]", "[Effects]" }, file.Where(l => l.StartsWith("[")));
            Assert.Equal(17, file.Count(l => l.StartsWith("## ")));
            Assert.Contains("Price = 9999", file);

            // Edits the saved file, then runs again with no config text in the same folder; the
            // offer follows the edit to 250.
            File.WriteAllLines(Host.ConfigPath(folder), file.Select(l => l == "Price = 9999" ? "Price = 250" : l));
            Assert.Contains("Haldor sells ScrollOfEscape x1 for 250 coins", Host.Run("trader Haldor", null, folder));
        }

        [Fact]
        public void ScrollItem()
        {
            string output = Host.Run("item ScrollOfEscape\nitem MooseHide\nspawn ScrollOfEscape 3\nstatus");
            Assert.Contains("Scroll of Escape: Read it to return to your bed.", output);
            Assert.Contains("type Consumable, stack 10, weight 0.5, value 0, teleportable True, food 0", output);
            // The recoloured icon comes from MooseHide's disc: opaque copper inside, faint glow outside.
            Assert.Contains("icon ScrollOfEscape_icon 16x16, middle pixel 198,173,135,255, corner pixel 76,242,209,2", output);
            Assert.Contains("model colour RGBA(0.432, 0.258, 0.132, 1.000)", output);
            // These lines are MooseHide's own stats and colour, unchanged after the scroll was
            // built.
            Assert.Contains("type Material, stack 50, weight 1, value 1, teleportable True", output);
            Assert.Contains("model colour RGBA(0.450, 0.300, 0.200, 1.000)", output);
            Assert.Contains("inventory ScrollOfEscape x3", output);
        }

        [Fact]
        public void Vendor()
        {
            string output = Host.Run("trader Haldor\nsetkey defeated_eikthyr\ntrader Haldor\ntrader Haldor\ntrader Hildir\n"
                + "spawn Coins 200\nbuy Haldor ScrollOfEscape\nstatus\nset Vendor.Enabled false\ntrader Haldor",
                "[Vendor]\nPrice = 150\nRequiredKey = defeated_eikthyr\n");
            // The scroll is on offer only in the two Haldor listings after defeated_eikthyr is set
            // and before Vendor.Enabled turns false. Hildir never offers it. Wood shows in all
            // four listings, so the scroll is added beside the trader's goods. Buying at 150 from
            // 200 coins leaves 50.
            Assert.Equal(2, Count(output, "Haldor sells ScrollOfEscape x1 for 150 coins"));
            Assert.DoesNotContain("Hildir sells ScrollOfEscape", output);
            Assert.Contains("Bought ScrollOfEscape x1 for 150 coins", output);
            Assert.Contains("inventory Coins x50", output);
            Assert.Contains("inventory ScrollOfEscape x1", output);
            Assert.Equal(4, Count(output, "Haldor sells Wood"));
        }

        [Fact]
        public void Recipe()
        {
            string output = Host.Run("craft ScrollOfEscape\nset Recipe.Enabled true\ncraft ScrollOfEscape\n"
                + "set Recipe.CraftingStation Cauldron\nset Recipe.StationLevel 3\ncraft ScrollOfEscape\n"
                + "set Recipe.CraftingStation None\nset Recipe.Requirements Nope:1\nset Recipe.Amount 4\n"
                + "set Recipe.Requirements Wood:2, Wood\nsync Recipe.Amount 2\n"
                + "sync Effects.ChannelEmote bow\nspawn Wood 3\ncraft ScrollOfEscape\nstatus");
            Assert.Contains("Recipe ScrollOfEscape: disabled, station piece_workbench level 2, needs Feathers:2, GreydwarfEye:3, SurtlingCore:1, makes 1", output);
            Assert.Contains("Cannot craft ScrollOfEscape", output);
            Assert.Contains("Recipe ScrollOfEscape: enabled, station piece_workbench level 3, needs Feathers:2, GreydwarfEye:3, SurtlingCore:1, makes 1", output);
            // Cauldron is unknown, so the Workbench stays, with the level 3 set afterwards; the
            // warning must show exactly once.
            Assert.Equal(1, Count(output, "crafting station Cauldron was not found; using the Workbench"));
            // One unknown name makes the whole list fall back to the default. Later, 'Wood:2,
            // Wood' becomes Wood:3, so a bare name counts as one.
            Assert.Equal(1, Count(output, "requirements name an unknown item 'Nope'; using Feathers:2, GreydwarfEye:3, SurtlingCore:1"));
            Assert.Contains("Effects.ChannelEmote is not synced by the server", output);
            // Amount was set to 4 locally, but the synced 2 wins. Crafting with exactly three Wood
            // uses it all, leaving no Wood line.
            Assert.Contains("Recipe ScrollOfEscape: enabled, station none, needs Wood:3, makes 2", output);
            Assert.Contains("Crafted ScrollOfEscape x2", output);
            Assert.Contains("inventory ScrollOfEscape x2", output);
            Assert.DoesNotContain("inventory Wood", output);
        }

        [Fact]
        public void Recall()
        {
            string output = Host.Run("spawn ScrollOfEscape 2\nuse ScrollOfEscape\nstatus\nwait 1.3\nstatus", "[Recall]\nChannelSeconds = 1\n");
            Assert.Contains("[Center] The scroll begins to glow. Jump to cancel", output);
            Assert.Contains("Effect fx_GP_Activation attached at (0.0, 0.0, 0.0)", output);
            Assert.Contains("Effect vfx_Potion_eitr_minor attached at (0.0, 0.0, 0.0)", output);
            // Mid-channel the player kneels with one second left and still holds both scrolls; one
            // is gone only after the recall completes.
            Assert.Contains("position (0.0, 0.0, 0.0), emote kneel\nstatus Recalling, 1.0s left\ninventory ScrollOfEscape x2", output);
            Assert.Contains("Effect vfx_odin_despawn at (0.0, 0.0, 0.0)", output);
            // After 1.3 s the channel is over: the player is at (100, 0, 50), the emote is
            // cleared, and a cooldown of just under 600 seconds runs.
            Assert.Contains("position (100.0, 0.0, 50.0), emote none\nstatus Recall weariness, 599.", output);
            Assert.Contains("inventory ScrollOfEscape x1", output);
        }

        [Fact]
        public void CancelAndInterrupt()
        {
            string output = Host.Run("spawn ScrollOfEscape\nuse ScrollOfEscape\nuse ScrollOfEscape\nwait 0.1\n"
                + "use ScrollOfEscape\nmove 5 0\njump\nwait 0.1\nstatus\nuse ScrollOfEscape\nhit 1\nwait 0.1\n"
                + "set Recall.LockMovement false\nuse ScrollOfEscape\nmove 0.5 0\nwait 0.1\nmove 1 0\nwait 0.1\nstatus",
                "[Recall]\nChannelSeconds = 5\n");
            // Four reads start and none completes. A second use and the jump cancel; the hit and
            // the later movement interrupt.
            Assert.Equal(2, Count(output, "Recall cancelled"));
            Assert.Equal(2, Count(output, "Recall interrupted"));
            Assert.Contains("[Center] The scroll begins to glow. Stand still", output);
            // With movement locked, move 5 0 leaves the player at the origin; unlocked, both moves
            // go through to 1.5.
            Assert.Contains("position (0.0, 0.0, 0.0), emote none\ninventory ScrollOfEscape x1", output);
            Assert.Contains("position (1.5, 0.0, 0.0), emote none\ninventory ScrollOfEscape x1", output);
            Assert.DoesNotContain("Recall weariness", output);
        }

        [Theory]
        [InlineData("sit\nuse ScrollOfEscape", "You cannot read the scroll right now")]
        [InlineData("setkey NoPortals\nuse ScrollOfEscape", "Something here blocks portals")]
        [InlineData("setkey NoBossPortals\nevent\nuse ScrollOfEscape", "A boss is near")]
        [InlineData("setkey NoBossPortals\nsetkey activeBosses 1\nuse ScrollOfEscape", "A boss is near")]
        [InlineData("spawn CopperOre\nuse ScrollOfEscape", "You carry something that cannot pass a portal")]
        [InlineData("dungeon on\nuse ScrollOfEscape", "The scroll's magic cannot reach you here")]
        [InlineData("drop ScrollOfEscape\nuse ScrollOfEscape chest", "The scroll must be in your inventory")]
        [InlineData("set Recall.ChannelSeconds 1\nuse ScrollOfEscape\ndrop ScrollOfEscape\nwait 1.2", "The scroll must be in your inventory")]
        public void Refusals(string commands, string reason)
        {
            // Each case starts with one scroll, zero channel time and dungeons barred. The refusal
            // must show exactly once, the player must not move, and no cooldown may start. The
            // last case is refused at the end of a one-second channel, after the drop.
            string output = Host.Run("spawn ScrollOfEscape\n" + commands + "\nstatus",
                Instant + "AllowInDungeons = false\n");
            Assert.Equal(1, Count(output, "[Center] " + reason));
            Assert.Contains("position (0.0, 0.0, 0.0)", output);
            Assert.DoesNotContain("Recall weariness", output);
        }

        [Fact]
        public void CooldownAcrossRelogs()
        {
            // CooldownMinutes 0.05 is three seconds. After the relog the cooldown still shows and
            // a read is refused with 3s left. After 3.2 s a second read succeeds, leaving one of
            // three scrolls.
            string output = Host.Run("spawn ScrollOfEscape 3\nuse ScrollOfEscape\nrelog\nstatus\nuse ScrollOfEscape\n"
                + "wait 3.2\nuse ScrollOfEscape\nstatus", Instant + "CooldownMinutes = 0.05\n");
            Assert.Contains("position (100.0, 0.0, 50.0), emote none\nstatus Recall weariness, ", output);
            Assert.Contains("[Center] You can read another scroll in 3s", output);
            Assert.Equal(2, Count(output, "Effect vfx_odin_despawn"));
            Assert.Contains("inventory ScrollOfEscape x1", output);
        }

        [Fact]
        public void BedGone()
        {
            string output = Host.Run("spawn ScrollOfEscape 3\nbed 10 10\nuse ScrollOfEscape\nwait 0.3\nstatus\n"
                + "bed remove\nuse ScrollOfEscape\nwait 0.3\nuse ScrollOfEscape\nstatus", Instant + "CooldownMinutes = 0\n");
            // The first read lands at the bed. After the bed is removed, one read reports it gone
            // and the next finds no bed; only one of three scrolls is left.
            Assert.Contains("position (10.0, 0.0, 10.0)", output);
            Assert.Equal(1, Count(output, "[Center] Your bed is gone"));
            Assert.Contains("[Center] You have no bed to return to", output);
            Assert.Contains("inventory ScrollOfEscape x1", output);
        }

        [Fact]
        public void Translations()
        {
            string output = Host.Run("language Spanish\nitem ScrollOfEscape\nspawn ScrollOfEscape\nuse ScrollOfEscape\nstatus\nuse ScrollOfEscape");
            Assert.Contains("Pergamino de escape: Léelo para volver a tu cama.", output);
            Assert.Contains("[Center] El pergamino empieza a brillar. Salta para cancelar", output);
            Assert.Contains("status Regresando", output);
            Assert.Contains("[Center] Regreso cancelado", output);
            // Both tables must hold the same keys, so every English text has a Spanish one and
            // none is left over.
            Assert.Equal(ScrollOfEscape.Translations.All["English"].Keys, ScrollOfEscape.Translations.All["Spanish"].Keys);
        }
    }
}
