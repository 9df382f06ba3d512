/*
 * Builds the group productivity panel of the boost overview window and supplies the layout helpers
 * for its member table. AddGroupStatsPanel resolves each member id to a Machine through the
 * entities manager and sums the yearly rolling productivity counters. It turns the sums into whole
 * percentages and appends a header, a summary line, a four-segment bar and a legend to
 * _groupDetailContainer, using AddBarSegment and AddLegendItem. The static helpers style member
 * rows, fixed-width cells, name and column labels and button cells so columns line up across rows,
 * and SyncScrollContentWidth pins the scroll content to the viewport width.
 */
using System;
using System.Reflection;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Factory;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Maintenance;
using Mafi.Core.Prototypes;
using Mafi.Unity;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;

namespace BoostPP {
public partial class BoostOverviewWindow : Mafi.Unity.UiToolkit.Library.Window {

    /// <summary>
    /// Only appends to _groupDetailContainer and never clears it, so anything already in the
    /// container stays above this panel.
    /// </summary>
    private void AddGroupStatsPanel(BoostGroup g) {
        // Header always visible, even with 0 members
        Mafi.Unity.UiToolkit.Library.Row header = new Mafi.Unity.UiToolkit.Library.Row();
        header.RootElement.style.backgroundColor = (StyleColor)HEADER_BG;
        header.Height(new Px(32));
        header.AlignItemsCenter();
        header.RootElement.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
        { Mafi.Unity.UiToolkit.Library.Label _tmp = new Mafi.Unity.UiToolkit.Library.Label(Loc("  Group production rate"));
            _tmp.Color(COLOR_NAME); _tmp.FontSize(14); header.Add((Mafi.Unity.UiToolkit.Component.UiComponent)_tmp); }
        _groupDetailContainer.Add(header);

        // Aggregate yearly rolling productivity across the group's machines.
        long aw = 0, shortc = 0, spring = 0, remainc = 0; int n = 0;
        // Any exception ends the loop but keeps the sums and n gathered so far, so the panel still
        // renders from partial data.
        try {
            foreach (int machineId in g.Members) {
                Machine m;
                if (!_entitiesManager.TryGetEntity<Machine>(new EntityId(machineId), out m)) continue;
                n++;
                ProductivityCounterHistory.Data sod = m.ProductivityCounterHistory.YearlyRolling;
                aw += sod.CategoryA;
                shortc += sod.CategoryB;
                spring += sod.CategoryC;
                remainc += sod.CategoryD;
            }
        } catch (Exception) {
        }
        long total = aw + shortc + spring + remainc;
        // This is checked before total because with no resolved machines total is also 0, and this
        // message explains the empty case instead of showing the waiting message.
        if (n == 0) {
            { Mafi.Unity.UiToolkit.Library.Label _tmp = new Mafi.Unity.UiToolkit.Library.Label(Loc("No production machines in this group (belts & pipes have no productivity stats).")); _tmp.Color(COLOR_STATS); _tmp.FontSize(14); _groupDetailContainer.Add((Mafi.Unity.UiToolkit.Component.UiComponent)_tmp); }
            return;
        }
        // Machines exist but have no recorded counts yet, and returning here also keeps a zero
        // total out of the divisions below.
        if (total == 0) {
            { Mafi.Unity.UiToolkit.Library.Label _tmp = new Mafi.Unity.UiToolkit.Library.Label(Loc(ModTranslation.GetFmt("{0} machines — collecting productivity data...", n))); _tmp.Color(COLOR_STATS); _tmp.FontSize(14); _groupDetailContainer.Add((Mafi.Unity.UiToolkit.Component.UiComponent)_tmp); }
            return;
        }

        // Shares: A (Working), B (Missing input), C (Output full), remainder (Cannot work)
        int pctWorking = (int)Math.Round(aw * 100.0 / total);
        int pctBasic   = (int)Math.Round(shortc * 100.0 / total);
        int pctOutput  = (int)Math.Round(spring * 100.0 / total);
        // The last share is the remainder rather than its own rounded value, so the four usually
        // add to 100: counts 50, 25, 24, 1 give 50/25/24/1. Rounding can still skew it: counts 1,
        // 1, 1, 0 give 33/33/33 with a remainder of 1 even though D is zero, while 167, 167, 666,
        // 0 round to 17/17/67, which sums to 101, and Max clamps the remainder to 0.
        int pctCannot  = Math.Max(0, 100 - pctWorking - pctBasic - pctOutput);
        { Mafi.Unity.UiToolkit.Library.Label _tmp = new Mafi.Unity.UiToolkit.Library.Label(Loc(ModTranslation.GetFmt("{0} machines  —  {1}% working", n, pctWorking))); _tmp.Color(new Mafi.ColorRgba(90, 200, 120, 255)); _tmp.FontSize(17); _groupDetailContainer.Add((Mafi.Unity.UiToolkit.Component.UiComponent)_tmp); }

        // Colored bar: 4 segments in order [A][B][C][remainder]
        Mafi.Unity.UiToolkit.Library.Row bar = new Mafi.Unity.UiToolkit.Library.Row();
        // Segment widths are percentages of this fixed 480-pixel width, so when the rounded shares
        // exceed 100, as in the 17/17/67 case, the segments together run past the bar.
        bar.RootElement.style.width  = new StyleLength(480f);
        bar.RootElement.style.height = 28f;
        AddBarSegment(bar, pctWorking, STAT_WORKING);
        AddBarSegment(bar, pctBasic,   STAT_MISSING);
        AddBarSegment(bar, pctOutput,  STAT_OUTPUT);
        AddBarSegment(bar, pctCannot,  STAT_CANNOT);
        _groupDetailContainer.Add(bar);

        // Legend (A, B, C, remainder)
        Mafi.Unity.UiToolkit.Library.Row legend = new Mafi.Unity.UiToolkit.Library.Row(new Px(20));
        legend.AlignItemsCenter();
        AddLegendItem(legend, STAT_WORKING, ModTranslation.GetFmt("Working {0}%",        pctWorking));
        AddLegendItem(legend, STAT_MISSING, ModTranslation.GetFmt("Missing input {0}%", pctBasic));
        AddLegendItem(legend, STAT_OUTPUT,  ModTranslation.GetFmt("Output full {0}%",   pctOutput));
        AddLegendItem(legend, STAT_CANNOT,  ModTranslation.GetFmt("Cannot work {0}%",      pctCannot));
        _groupDetailContainer.Add(legend);
    }

    private static void AddBarSegment(Mafi.Unity.UiToolkit.Library.Row bar, int pct, Color col) {
        // Zero shares add no element, so the bar holds only nonzero categories, and the order of
        // the calls sets the left-to-right order of the segments.
        if (pct <= 0) return;
        Mafi.Unity.UiToolkit.Library.Label seg = new Mafi.Unity.UiToolkit.Library.Label(Loc(" "));
        seg.RootElement.style.width  = new StyleLength(new Length((float)pct, LengthUnit.Percent));
        seg.RootElement.style.height = 28f;
        seg.RootElement.style.backgroundColor = (StyleColor)col;
        bar.Add(seg);
    }

    /// <summary>
    /// Each item adds two children to the legend row: a 15-pixel square swatch in the category
    /// colour, followed by its text.
    /// </summary>
    private static void AddLegendItem(Mafi.Unity.UiToolkit.Library.Row legend, Color col, string text) {
        Mafi.Unity.UiToolkit.Library.Label swatch = new Mafi.Unity.UiToolkit.Library.Label(Loc(" "));
        swatch.Width(new Px(15));
        swatch.RootElement.style.height = 15f;
        swatch.RootElement.style.backgroundColor = (StyleColor)col;
        legend.Add(swatch);
        { Mafi.Unity.UiToolkit.Library.Label _tmp = new Mafi.Unity.UiToolkit.Library.Label(Loc(text)); _tmp.Color(COLOR_NAME); _tmp.FontSize(13); legend.Add((Mafi.Unity.UiToolkit.Component.UiComponent)_tmp); }
    }

    /// <summary>Locking contentContainer width to viewport makes horizontal elements extend to 100% width,
    /// so justify-content:space-between spans the full viewport.</summary>
    private static void SyncScrollContentWidth(Mafi.Unity.UiToolkit.Library.ScrollColumn scroll) {
        // Returns without changing anything when the root is not a ScrollView or when its viewport
        // or content is missing.
        ScrollView sv = scroll.RootElement as ScrollView;
        if (sv == null) return;
        VisualElement viewport = sv.contentViewport;
        VisualElement content  = sv.contentContainer;
        if (viewport == null || content == null) return;
        float vpWidth = viewport.resolvedStyle.width;
        // A width of one pixel or less, or NaN before layout has resolved, fails this test, so an
        // unresolved viewport never collapses the content. The width only takes effect on a call
        // made after layout.
        if (vpWidth > 1f)
            content.style.width = vpWidth;
    }

    /// <summary>
    /// Stretches a member row to the full container width, and minWidth keeps it from shrinking
    /// below that while its fixed-width cells refuse to shrink.
    /// </summary>
    private static void ApplyMemberTableRowLayout(Mafi.Unity.UiToolkit.Library.Row row) {
        row.AlignItemsCenter();
        row.RootElement.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
        row.RootElement.style.minWidth = new StyleLength(new Length(100f, LengthUnit.Percent));
        row.RootElement.style.alignSelf = Align.Stretch;
    }

    /// <summary>
    /// A fixed pixel width with flexShrink 0 keeps each column the same width in every row, so the
    /// columns line up. gapBefore adds MEM_COL_GAP as a left margin.
    /// </summary>
    private static Mafi.Unity.UiToolkit.Library.Row MakeMemberTableCell(Px width, bool gapBefore = false) {
        Mafi.Unity.UiToolkit.Library.Row r = new Mafi.Unity.UiToolkit.Library.Row();
        r.AlignItemsCenter();
        r.RootElement.style.width = (StyleLength)width.Pixels;
        r.RootElement.style.flexShrink = 0f;
        if (gapBefore)
            ApplyMemberColumnGap(r.RootElement);
        return r;
    }

    /// <summary>
    /// Fills the name cell's width and cuts long names off with an ellipsis instead of letting them
    /// widen the row.
    /// </summary>
    private static void ApplyMemberNameColumn(Mafi.Unity.UiToolkit.Library.Label label) {
        label.RootElement.style.flexShrink = 0f;
        label.RootElement.style.overflow = Overflow.Hidden;
        label.RootElement.style.textOverflow = TextOverflow.Ellipsis;
        label.RootElement.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
    }

    private static void ApplyMemberColumnLabel(Mafi.Unity.UiToolkit.Library.Label label, bool center = false) {
        label.RootElement.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
        label.RootElement.style.flexShrink = 0f;
        if (center)
            label.RootElement.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
    }

    private static void ApplyMemberColumnGap(VisualElement el) {
        el.style.marginLeft = (StyleLength)MEM_COL_GAP.Pixels;
    }

    /// <summary>
    /// Unlike MakeMemberTableCell, button cells default to a leading gap, and they center the
    /// button within the MEM_COL_BTN width.
    /// </summary>
    private static Mafi.Unity.UiToolkit.Library.Row MemberButtonCell(Mafi.Unity.UiToolkit.Library.ButtonText btn, bool gapBefore = true) {
        Mafi.Unity.UiToolkit.Library.Row cell = MakeMemberTableCell(MEM_COL_BTN, gapBefore);
        cell.RootElement.style.justifyContent = (StyleEnum<Justify>)Justify.Center;
        cell.Add(btn);
        return cell;
    }
}
}
