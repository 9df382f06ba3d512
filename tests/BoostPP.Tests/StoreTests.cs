/*
 * Writes the mod's per-save text files by hand and checks what the stores load from them: boosts,
 * transport speeds, throughput multipliers, renames, groups and comments. Each store reads its
 * file on Reload from the save's folder under BoostManager.BaseConfigDir. Files sitting directly
 * in that base folder are legacy: they move into the first save loaded without its own copy, and a
 * failed move must still leave every store on the new save. The last test checks the belt
 * inventory ramp against belt speed.
 */
using System.IO;
using System.Linq;
using Mafi;
using Mafi.Core;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Transports;
using Xunit;

namespace BoostPP.Tests;

public class StoreTests : HostTest
{
    private static void Write(string dir, string file, params string[] lines)
    {
        // The save's folder may not exist yet, so it is created first.
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, file), lines);
    }

    /// <summary>
    /// Both look up a raw id, so no entity is needed.
    /// </summary>
    private static float Speed(int id) => TransportSpeedPatch.GetMultiplier(new EntityId(id));
    private static float Throughput(int id) => ThroughputBoostPatch.GetMultiplier(new EntityId(id));

    [Fact]
    public void StoreFilesSkipMalformedLinesKeepTheLastRepeatedIdAndColonsInText()
    {
        string dir = TestSupport.SaveDir(SaveName);
        // Lines are id, colon, text: lines with no numeric id or no colon are dropped, only the
        // first colon splits, and the repeated id 1 keeps its last text; id 2 has no line and
        // reads empty.
        Write(dir, "boost_comments.txt", "1:first", "x:bad", ":no id", "no colon", "1:note: with colon", "3:after");
        // "abc" has no colon and "-" is no id, so both lines are dropped.
        Write(dir, "boost_renames.txt", "1:Old", "abc", "-:x", "1:Main: line 1", "4:Four");
        // SEL, SORT and SSORT give the selected group and the two sort modes; a group line is id,
        // locked, colour, comma-separated members and name: "x" is dropped from the members, "bad"
        // and the nameless group 3 are dropped, and the name keeps everything after its tab.
        Write(dir, "boost_groups.txt", "SEL\t2", "SORT\t1", "SSORT\t0", "1\t1\t3\t1,2,x\tAlpha: one", "bad\t0\t0\t\tBad",
            "3\t0\t0\t4", "2\t0\t5\t3\tTabbed\tname");
        // The last "1=" wins; 0, "abc" and "120=5" are refused and read as 100; "garbage" has no
        // "=".
        Write(dir, "boosts.txt", "1=150", "2=0", "3=abc", "4=120=5", "garbage", "1=180", "6=130");
        // "x", -1 and Infinity are refused, so id 8 reads 1; "=2" has no id; id 7 keeps its last
        // value, 2.25.
        Write(dir, "transport_speeds.txt", "7=1.5", "8=x", "8=-1", "8=Infinity", "=2", "7=2.25");
        Write(dir, "throughput_boosts.txt", "9=1.5", "10=abc", "11=2", "11=1.25");
        Reload();

        Assert.Equal(("note: with colon", "", "after"), (BoostCommentStore.GetComment(1), BoostCommentStore.GetComment(2), BoostCommentStore.GetComment(3)));
        Assert.Equal(("Main: line 1", "Four"), (BoostRenameStore.GetRawRename(1), BoostRenameStore.GetRawRename(4)));
        Assert.Equal(new[] { "1 True 3 1,2 Alpha: one", "2 False 5 3 Tabbed\tname" },
            BoostGroupStore.Groups.Select(g => $"{g.Id} {g.Locked} {g.ColorIndex} {string.Join(",", g.Members)} {g.Name}"));
        Assert.Equal((2, 1, 0), (BoostGroupStore.Selected.Id, BoostGroupStore.MemberSortMode, BoostGroupStore.SettingsSortMode));
        // Group 3's line was dropped, so id 3 is free for the new group.
        Assert.Equal(3, BoostGroupStore.CreateGroup().Id);
        Assert.Equal(new[] { 180, 100, 100, 100, 130 }, new[] { 1, 2, 3, 4, 6 }.Select(id => BoostManager.GetBoostPercent(new EntityId(id))));
        Assert.Equal((2.25f, 1f), (Speed(7), Speed(8)));
        Assert.Equal((1.5f, 1f, 1.25f), (Throughput(9), Throughput(10), Throughput(11)));
    }

    [Fact]
    public void LegacyFilesMoveIntoTheFirstSaveFolderWithoutOne()
    {
        // The base folder is the parent of every save folder.
        string baseDir = Path.GetDirectoryName(TestSupport.SaveDir(SaveName))!;
        Write(baseDir, "boosts.txt", "1=150");
        Write(baseDir, "transport_speeds.txt", "7=2");
        Write(baseDir, "throughput_boosts.txt", "9=1.5");
        Write(baseDir, "boost_renames.txt", "1:Legacy");
        Write(baseDir, "boost_groups.txt", "1\t0\t0\t1\tOld");
        Write(baseDir, "boost_comments.txt", "1:legacy note");
        // This save already has its own comments file, so the legacy one stays in the base folder.
        Write(TestSupport.SaveDir(SaveName), "boost_comments.txt", "1:own note");
        Reload();
        Assert.Equal((150, 2f, 1.5f, "Legacy", "Old"), (BoostManager.GetBoostPercent(new EntityId(1)), Speed(7), Throughput(9),
            BoostRenameStore.GetRawRename(1), BoostGroupStore.Groups.Single().Name));
        Assert.Equal("own note", BoostCommentStore.GetComment(1));
        Assert.Equal(new[] { "boost_comments.txt" }, Directory.GetFiles(baseDir).Select(Path.GetFileName));

        // The other save gets nothing from the moved files but takes the legacy comments, which
        // leave the base folder.
        Reload("Other " + SaveName);
        Assert.Equal((100, 1f, 1f, "", 0), (BoostManager.GetBoostPercent(new EntityId(1)), Speed(7), Throughput(9),
            BoostRenameStore.GetRawRename(1), BoostGroupStore.Groups.Count));
        Assert.Equal("legacy note", BoostCommentStore.GetComment(1));
        Assert.Empty(Directory.GetFiles(baseDir));
    }

    [Fact]
    public void ALegacyMoveThatFailsStillSwitchesEveryStoreToTheNewSave()
    {
        string dir = TestSupport.SaveDir(SaveName), baseDir = Path.GetDirectoryName(dir)!;
        string[] files = { "boosts.txt", "transport_speeds.txt", "throughput_boosts.txt", "boost_renames.txt", "boost_groups.txt", "boost_comments.txt" };
        string[][] own = { new[] { "1=150" }, new[] { "7=2" }, new[] { "9=1.5" }, new[] { "1:Mine" }, new[] { "1\t0\t0\t1\tMine" }, new[] { "1:mine" } };
        // Each store file exists in both places, so the first Reload keeps the save's own lines
        // and moves nothing.
        for (int i = 0; i < files.Length; i++) { Write(dir, files[i], own[i]); Write(baseDir, files[i], "1:legacy"); }
        Reload();
        // A file where the next save's folder would go makes creating that folder, and so each move, fail.
        string blocker = Path.Combine(baseDir, "Other " + SaveName);
        File.WriteAllText(blocker, "");
        try
        {
            Reload("Other " + SaveName);
            // With the move failed, every store reads empty defaults for the new save instead of
            // the previous save's values.
            Assert.Equal((100, 1f, 1f, "", 0, ""), (BoostManager.GetBoostPercent(new EntityId(1)), Speed(7), Throughput(9),
                BoostRenameStore.GetRawRename(1), BoostGroupStore.Groups.Count, BoostCommentStore.GetComment(1)));
            BoostManager.TrySetBoostRate(One<Machine>(), 200.Percent(), out _);
            TransportSpeedPatch.SetMultiplier(One<Transport>(), 3f);
            BoostRenameStore.SetName(1, "Other");
            BoostGroupStore.CreateGroup();
            BoostCommentStore.SetComment(1, "other");
            // None of the writes after the switch reach the first save's files.
            for (int i = 0; i < files.Length; i++) Assert.Equal(own[i], File.ReadAllLines(Path.Combine(dir, files[i])));
        }
        finally
        {
            // The other tests expect an empty base folder.
            File.Delete(blocker);
            foreach (string f in files) File.Delete(Path.Combine(baseDir, f));
        }
    }

    [Fact]
    public void BeltInventoryRampGivesNothingBelowItsStartPartInsideAndAllPastItsEnd()
    {
        var belt = One<Transport>();
        // MaxBoostPercent 260: the ramp runs from 180% to 244%; spacing 10 over 40 waypoints shrinks to 5 at most (bonus 100)
        foreach (var (pct, bonus, maxProducts) in new[] { (180, 0, 4), (181, 11, 5), (212, 43, 6), (244, 100, 8), (400, 100, 8) })
        {
            TransportSpeedPatch.SetMultiplier(belt, pct / 100f);
            // Setting the multiplier updates Trajectory.MaxProducts at once; pct is in the tuple
            // only to name a failing case.
            Assert.Equal((pct, bonus, maxProducts), (pct, BeltInventoryPatch.GetActualBonusPct(pct, 10), belt.Trajectory.MaxProducts));
        }
    }
}
