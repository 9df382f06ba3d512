/*
 * Drives the group manager window through its UI: creating, renaming, locking, colouring and
 * deleting groups, and keeping them in the save. It also covers picking members by click and by
 * drag, applying and resetting speeds with type filters, and the Ungrouped view with its one-time
 * migration group. Elements are found by the text they show and clicked through the ManagerTest
 * helpers. Member ids are entity ids, so id n is Host.World[n - 1].
 */
using System.Linq;
using BoostPP.Example;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace BoostPP.Tests;

public class GroupTests : ManagerTest
{
    [Fact]
    public void GroupsAreCreatedRenamedLockedColouredDeletedAndKeptPerSave()
    {
        OpenManager();
        Click("+ New Group");
        Click("+ New Group");
        Retype(Field("Group 2"), "Ores");
        Host.Run(0.5f);
        Assert.NotNull(FindUi("Ores"));

        // The 8th swatch (second row of six): the member is highlighted in the swatch's colour.
        BoostGroupStore.AddMember(2, 1);
        Click("Color");
        // [2][1] is the second swatch of the second row, palette index 7, which the reload later
        // reads back as ColorIndex.
        VisualElement swatch = FindUi("Choose group color").parent[2][1];
        Color c = swatch.style.backgroundColor.value;
        Click(swatch);
        Assert.Null(Find(Ui, "Choose group color"));
        var (entity, color) = Assert.Single(Host.Rendering.Highlights.Values);
        // The highlight colour is compared as bytes: the swatch's 0..1 channels are scaled by 255
        // and rounded.
        Assert.Equal((Host.World[0], Mathf.RoundToInt(c.r * 255), Mathf.RoundToInt(c.g * 255), Mathf.RoundToInt(c.b * 255)),
            (entity, (int)color.R, (int)color.G, (int)color.B));

        // The lock button shows the current state, so clicking "Unlocked" locks the group, and a
        // locked group loses its select buttons.
        Click("Unlocked");
        Assert.NotNull(FindUi("[L]"));
        Assert.NotNull(FindUi("This group is LOCKED — unlock it to add entities."));
        Assert.Null(Find(Ui, "Click to select"));

        Click("Group 1");
        Click("Delete Group");
        Assert.Null(Find(Ui, "Group 1"));
        Assert.NotNull(FindUi("Ores"));

        Reload();
        OpenManager();
        Assert.NotNull(FindUi("[L]"));
        Assert.Null(Find(Ui, "Group 1"));
        var g = Assert.Single(BoostGroupStore.Groups);
        // After the reload one group remains.
        Assert.Equal((2, "Ores", true, 7), (g.Id, g.Name, g.Locked, g.ColorIndex));
        Click("+ New Group");
        // A new group takes id 3, past the kept id 2, while its default name reads "Group 2".
        Assert.Equal(3, BoostGroupStore.Selected.Id);
        Assert.NotNull(FindUi("Group 2"));
    }

    /// <summary>
    /// The banner is the last label drawn through GUI.
    /// </summary>
    private static string? Banner => GUI.Drawn.LastOrDefault(r => r.Kind == "Label")?.Text;

    private bool Highlighted(IEntity e) => Host.Rendering.Highlights.Values.Any(h => h.Entity == e && h.Color == BoostHighlighter.PickYellow);

    [Fact]
    public void ClickAndDragSelectionAddMembersAndEscapeReturnsToTheWindow()
    {
        var (m1, m2, ore) = (Host.World[0], Host.World[1], Host.World[2]);
        OpenManager();
        Click("+ New Group");
        Click("Click to select");
        Assert.False(WindowOpen);
        Host.Frame();
        // An earlier save's pick feedback may still follow: its end is kept in level time, which a load starts again.
        Assert.StartsWith("BOOST++ — selecting entities for 'Group 1' — click to add, Esc to finish", Banner);
        ClickEntity(m1);
        ClickEntity(m2);
        Assert.EndsWith("      Added to Group 1", Banner);
        Assert.True(Highlighted(m1));
        // Clicking a member again removes it, and no pick click opens the game's inspector.
        ClickEntity(m1);
        Assert.EndsWith("      Removed from Group 1", Banner);
        Assert.False(Highlighted(m1));
        Assert.Null(Host.Inspectors.GetFirstActiveEntityOrNull());
        PressKey(KeyCode.Escape);
        Assert.True(WindowOpen);
        Assert.NotNull(FindUi("  Assembly I (#2)"));

        Click("+ New Group");
        Click("Drag to select");
        // Entities 1..3 show at x 1160, 1360, 1560 and y 540: tile 10·id is 20·id units, 10 px a unit from the centre.
        MoveMouse(new Vector2(1100f, 500f));
        Input.SetMouseButton(0, true);
        Host.Frame();
        MoveMouse(new Vector2(1600f, 580f));
        Host.Frame();
        // The rectangle from the press point to the cursor is drawn: 500 × 80 from (1100, 500).
        Assert.Contains(GUI.Drawn, r => r.Kind == "DrawTexture" && r.Rect == new Rect(1100f, 500f, 500f, 80f));
        Assert.StartsWith("BOOST++ — drag-selecting entities for 'Group 2' — drag to add, Esc to finish", Banner);
        Assert.True(Highlighted(ore));
        Input.SetMouseButton(0, false);
        Host.Frame();
        // Releasing the button ends the drag, and the rectangle is no longer drawn.
        Assert.DoesNotContain(GUI.Drawn, r => r.Kind == "DrawTexture");
        PressKey(KeyCode.Escape);
        Assert.True(WindowOpen);
        Assert.NotNull(FindUi("  Members (3)"));
        // Group 1 now shows 0 members: entity 2, which it held, moved to Group 2 with the drag.
        Assert.Equal("(0)", ((TextElement)FindUi("Group 1").parent[3]).text);
        Assert.Equal(new[] { 1, 2, 3 }, BoostGroupStore.Selected.Members.Order());
    }

    private int[] Percents(params int[] ids) => ids.Select(id => GameHost.BoostPercent(Host.World[id - 1])).ToArray();

    /// <summary>The member row whose name label reads "  name (#id)": [4] speed field, [6] rename, [7] remove.</summary>
    private VisualElement Row(string name, int id) => FindUi($"  {name} (#{id})").parent.parent;

    [Fact]
    public void GroupActionsApplyWithTheTypeFilterResetChangeRemoveAndRename()
    {
        var g = BoostGroupStore.CreateGroup();
        foreach (int id in new[] { 1, 7, 8, 9 }) BoostGroupStore.AddMember(g.Id, id);
        OpenManager();
        // A type button toggles its filter: the first click limits Apply to belts, and the second
        // lifts it.
        Click("Belts");
        Retype(Field("150"), "200");
        Click("Apply to group");
        Assert.Equal(new[] { 100, 200, 100, 100 }, Percents(1, 7, 8, 9));
        Click("Belts");
        // 260 is the default MaxBoostPercent, the cap of machines, transports and sorters alike.
        Retype(Field("200"), "500");
        Click("Apply to group");
        Assert.Equal(new[] { 260, 260, 260, 260 }, Percents(1, 7, 8, 9));
        Click("Pipes");
        Click("Reset group to 100%");
        Click("Pipes");
        // With the Pipes filter on, only entity 8 is reset.
        Assert.Equal(new[] { 260, 260, 100, 260 }, Percents(1, 7, 8, 9));

        Retype((TextField)Row("Sorter", 9)[4][0], "130");
        Assert.Equal(130, Percents(9)[0]);
        // Removing a member from a group leaves its boost as it was.
        Click(Row("Assembly I", 1)[7][0]);
        Assert.Equal(new[] { 7, 8, 9 }, BoostGroupStore.Selected.Members.Order());
        Assert.Equal(260, Percents(1)[0]);

        Click(Row("Flat conveyor", 7)[6][0]);
        Assert.NotNull(FindUi("Rename: Flat conveyor (#7)"));
        TypeText("Main line");
        PressKey(KeyCode.Return);
        // Return commits the rename; after half a second the dialog is gone and the row shows the
        // new name.
        Host.Run(0.5f);
        Assert.Null(Find(Ui, "Rename: Flat conveyor (#7)"));
        Assert.NotNull(Row("Main line", 7));
    }

    [Fact]
    public void UngroupedViewAppliesAndResetsAndTheMigrationGroupIsMadeOnce()
    {
        BoostManager.TrySetBoostRate((IStaticEntity)Host.World[0], 150.Percent(), out _);
        TransportSpeedPatch.SetMultiplier((Transport)Host.World[6], 1.5f);
        // 21 s lets the migration group be built from the two boosted entities, one set through
        // BoostManager and one through the transport multiplier.
        Host.Run(21f);
        OpenManager();
        Click("Old Migrated Boosted Items");
        Assert.NotNull(FindUi("  Members (2)"));
        Click("Delete Group");
        Reload();
        Host.Run(21f);
        // After the group is deleted and the save reloaded, another 21 s does not build it again.
        Assert.Empty(BoostGroupStore.Groups);

        OpenManager();
        Click("Ungrouped");
        Assert.NotNull(FindUi("Ungrouped boosted entities (2)"));
        Click("Buildings");
        Retype(Field("150"), "300");
        Click("Apply to ungrouped");
        // With only Buildings on, 300 is capped to 260 on entity 1 and the conveyor keeps 150.
        Assert.Equal(new[] { 260, 150 }, Percents(1, 7));
        Click(Row("Flat conveyor", 7)[7][0]);
        // Removing from the Ungrouped view resets the entity to 100 and takes it off the list.
        Assert.Equal(100, Percents(7)[0]);
        Assert.NotNull(FindUi("Ungrouped boosted entities (1)"));
        Click("Buildings");
        Click("Reset all to 100%");
        Assert.Equal(100, Percents(1)[0]);
        Assert.NotNull(FindUi("All boosted entities are assigned to groups."));
    }
}
