/*
 * Checks two behaviours under a live host. The mod keeps one out-of-order Escape-handler error out
 * of the console log while other errors still pass. A translations file for the current language
 * replaces texts in the inspector, the Boost Manager window and the group pick message. Console
 * output is captured in a StringWriter so the log can be searched.
 */
using System;
using System.IO;
using System.Linq;
using Mafi;
using Mafi.Localization;
using UnityEngine;
using Xunit;

namespace BoostPP.Tests;

public class LogAndTranslationTests : HostTest
{
    [Fact]
    public void OutOfOrderEscHandlerErrorIsKeptOutOfTheLogWhileOtherErrorsPass()
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        // Output is redirected before any clicks so every log line they cause lands in log; the
        // finally restores it even when an assert fails.
        Console.SetOut(log);
        try
        {
            ClickHudButton();
            // The T2 ore sorter is drawn right of the window: its inspector's Escape handler goes on top of the window's.
            ClickEntity(Host.World[3]);
            // The second HUD click closes the window, leaving only the inspectors' handler on the
            // Escape stack.
            ClickHudButton();
            Assert.Null(Find(Ui, "Boost Manager"));
            Assert.Same(Host.Inspectors, Assert.Single(Host.Escape.Handlers));
            Log.Error("Another error");
        }
        finally { Console.SetOut(console); }
        Assert.DoesNotContain("Clearing esc handlers out of order", log.ToString());
        Assert.Contains("[Error] Another error", log.ToString());
    }

    [Fact]
    public void TranslationFileForTheCurrentLanguageTranslatesWindowInspectorAndPickTexts()
    {
        Directory.CreateDirectory(Path.Combine(ModDir, "translations"));
        // Each line is source text, a tab, then the translation; the "#" line is a comment, and \n
        // in the file becomes a line break, as the later two-line check shows.
        File.WriteAllLines(Path.Combine(ModDir, "translations", "de.txt"), new[] {
            "# Boost++ auf Deutsch", "Boost Manager\tBoost-Verwaltung", "Settings\tEinstellungen", "Groups: {0}\tGruppen: {0}",
            "1. CLICK SAVE SETTINGS BELOW\\n2. SAVE GAME → MAIN MENU → LOAD SAVE\t1. UNTEN SPEICHERN\\n2. SPIEL SPEICHERN UND LADEN",
            "Sorting boost: +{0}%\tSortierbonus: +{0}%", "Added to {0}\t{0} ergänzt" });
        LocalizationManager.CurrentLanguage = "de";
        // The reload makes the mod read de.txt; the finally puts the language back to English for
        // later tests.
        try { Reload(); }
        finally { LocalizationManager.CurrentLanguage = "en"; }
        ClickEntity(Host.World[3]);
        Assert.NotNull(FindUi("Sortierbonus: +0%"));
        ClickHudButton();
        Assert.NotNull(FindUi("Boost-Verwaltung"));
        Assert.NotNull(FindUi($"Gruppen: {BoostGroupStore.Groups.Count}"));
        Click("Einstellungen");
        Assert.NotNull(FindUi("1. UNTEN SPEICHERN\n2. SPIEL SPEICHERN UND LADEN"));
        // "Mass Select" has no line in the file, so it stays in English.
        Assert.NotNull(FindUi("Mass Select"));

        Click("Groups");
        Click("+ New Group");
        Click("Click to select");
        ClickEntity(Host.World[0]);
        // The pick message is the last label drawn through immediate-mode GUI: leading spaces,
        // then the selected group's name.
        Assert.EndsWith($"      {BoostGroupStore.Selected.Name} ergänzt", GUI.Drawn.Last(r => r.Kind == "Label").Text);
    }
}
