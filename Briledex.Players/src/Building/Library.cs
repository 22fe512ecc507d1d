using System;
using System.Collections.Generic;
using System.IO;
using Briledex.Core;
using Briledex.Core.Builds;
using Briledex.Core.Net;
using Briledex.Core.Ui;
using UnityEngine;

namespace Briledex.Players.Building;

// The library page of player building: the saved builds listed by category, and what can
// be done with the chosen one.
internal static class Library
{
    internal const string Empty = "Пока пусто: «Скопировать»\nв «Постройках» сохраняет сюда";
    private const string ChooseFirst = "Выбери постройку в списке";

    // A second press within this many seconds deletes, anything after that starts over.
    private const float DeleteConfirm = 5f;

    // The list's section, which holds the chosen row's key.
    internal static MenuTabs.Section Section;
    private static string _deleteArmed;
    private static float _deleteArmedUntil;

    internal static IReadOnlyList<MenuTabs.Row> Rows()
    {
        IReadOnlyList<BuildFiles.Heading> files = Templates.List();
        var rows = new List<MenuTabs.Row>(files.Count + 8);
        for (int i = 0; i < files.Count; i++)
        {
            string category = files[i].Category;
            // A heading row is added wherever the category changes, compared without case. This
            // assumes List() gives builds grouped by category; a category split in the list would
            // get two headings.
            if (i == 0 || !string.Equals(category, files[i - 1].Category, StringComparison.OrdinalIgnoreCase))
            {
                int count = 0;
                for (int j = i; j < files.Count && string.Equals(files[j].Category, category, StringComparison.OrdinalIgnoreCase); j++)
                {
                    count++;
                }

                // Heading rows have a null key, so choosing one leaves Chosen() finding nothing.
                rows.Add(new MenuTabs.Row(category, null, count.ToString()));
            }

            // Each build's row is keyed by its file's path.
            rows.Add(new MenuTabs.Row(files[i].Name, files[i].Path));
        }

        return rows;
    }

    internal static string ChosenName()
    {
        return Chosen()?.Name;
    }

    internal static string ChosenCategory()
    {
        return Chosen()?.Category;
    }

    // The chosen build's piece count, category and author, and what it costs.
    internal static string Info()
    {
        BuildFiles.Heading heading = Chosen();
        if (heading == null)
        {
            return ChooseFirst;
        }

        return Words.Pieces(heading.Pieces)
               + " · " + heading.Category
               + (heading.Author.Length > 0 ? "\nавтор: " + heading.Author : "")
               + CostLine(heading.Pieces, share: true);
    }

    // The price of placing, and with share the charge for putting it on the server, on a
    // line of their own; empty when nothing is charged.
    internal static string CostLine(int pieces, bool share, string served = null, int own = -1)
    {
        var said = new List<string>();
        string price = Builder.PriceSays(pieces, served, own);
        if (price.Length > 0)
        {
            said.Add(price);
        }

        if (share && !Access.IsAdmin && Rules.PlayersShare && Limits.PriceShare.Value > 0)
        {
            said.Add("выложить на сервер — " + Words.Runes(Limits.PriceShare.Value));
        }

        if (said.Count == 0)
        {
            return "";
        }

        string line = string.Join(", ", said.ToArray());
        // The first letter is capitalised and the line starts on a new line, so callers can append
        // it straight after other text.
        return "\n" + char.ToUpperInvariant(line[0]) + line.Substring(1);
    }

    internal static void Place()
    {
        Place(false);
    }

    internal static void PlaceForRunes()
    {
        Place(true);
    }

    private static void Place(bool forRunes)
    {
        BuildFiles.Heading heading = Chosen();
        if (heading == null)
        {
            Notice.Say(ChooseFirst);
            return;
        }

        // One build at a time: the last one has to finish first.
        if (Builder.Running)
        {
            Notice.Say("Подожди: ещё строится прошлая постройка");
            return;
        }

        // A file that can't be read is reported, and nothing is put in hand.
        List<Part> parts;
        int skipped;
        try
        {
            parts = Templates.Load(heading.Path, out skipped);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Could not read {heading.Path}: {e.Message}");
            Notice.Say($"Не удалось прочитать «{heading.Name}» — подробности в логе");
            return;
        }

        if (parts.Count == 0)
        {
            Notice.Say($"В «{heading.Name}» нет ни одной детали");
            return;
        }

        PutInHand(parts, heading.Name, skipped, forRunes: forRunes);
    }

    // The one way a build gets into hand, whether from a local file or from the server.
    // served marks a build the server gave, shared under its name; forRunes pays for it
    // in runes.
    internal static void PutInHand(List<Part> parts, string name, int skipped, bool served = false, bool forRunes = false)
    {
        if (skipped > 0)
        {
            Plugin.Log.LogWarning($"«{name}»: {skipped} lines are not pieces and were left out.");
        }

        // A build paid in runes that can't be had is refused up front, with the reason.
        string refused = forRunes ? Builder.RunesRefusal(parts, proper: true, label: name, served: served ? name : null) : null;
        if (refused != null)
        {
            Notice.Say(refused);
            return;
        }

        // Holding happens only once the rune refusal check has passed.
        Builder.Hold(parts, name, 0f, 0f, null, true, served ? name : null, null, false, forRunes: forRunes);
        // For a served build, its server listing's price, or −1 when it isn't listed; local builds
        // always pass −1.
        int own = served ? ServerBuildList.Find(name)?.Price ?? -1 : -1;
        string price = Builder.HandSays(parts.Count, forRunes, served ? name : null, own);
        Notice.Say($"«{name}»: {Words.Pieces(parts.Count)}{(price.Length > 0 ? "\n" + price : "")}\nЛКМ — поставить, Esc — отмена, P — закрепить{Builder.HeightSaid()}");
    }



    // Renames the chosen build to what was typed, and keeps it chosen under its new path.
    // A refusal is shown as it comes.
    internal static void Rename(string typed)
    {
        BuildFiles.Heading heading = Chosen();
        if (heading == null)
        {
            Notice.Say(ChooseFirst);
            return;
        }

        // Compared after the same one-line cleaning the new name will get, so an unchanged name is
        // refused before touching the file.
        if (string.Equals(BuildText.OneLine(typed, ""), heading.Name, StringComparison.Ordinal))
        {
            Notice.Say($"«{heading.Name}» уже так называется");
            return;
        }

        try
        {
            string path = Templates.Rename(heading.Path, typed, out string refusal);
            if (path == null)
            {
                Notice.Say(refusal);
                return;
            }

            string name = Templates.Find(path)?.Name ?? typed;
            // The row is keyed by path, so the new path has to be chosen again or the selection is
            // lost.
            Section.ChosenKey = path;
            Plugin.Log.LogInfo($"Renamed «{heading.Name}» to «{name}»: {Path.GetFileName(path)}.");
            Notice.Say($"«{heading.Name}» теперь «{name}»");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Could not rename {heading.Path}: {e.Message}");
            Notice.Say("Не удалось переименовать — подробности в логе");
        }

        // Refreshed after a failure too, so the list shows the files as they stand.
        MenuTabs.Refresh();
    }

    // Moves the chosen build into the category that was typed.
    internal static void Move(string typed)
    {
        BuildFiles.Heading heading = Chosen();
        if (heading == null)
        {
            Notice.Say(ChooseFirst);
            return;
        }

        if (string.IsNullOrWhiteSpace(typed))
        {
            Notice.Say("Впиши категорию, например Дома");
            return;
        }

        string category = Templates.KnownCategory(typed);
        if (string.Equals(category, heading.Category, StringComparison.Ordinal))
        {
            Notice.Say($"«{heading.Name}» и так в «{category}»");
            return;
        }

        try
        {
            Templates.Recategorise(heading.Path, category);
            Plugin.Log.LogInfo($"Moved «{heading.Name}» from «{heading.Category}» to «{category}».");
            Notice.Say($"«{heading.Name}» теперь в «{category}»");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Could not move {heading.Path}: {e.Message}");
            Notice.Say("Не удалось перенести — подробности в логе");
        }

        MenuTabs.Refresh();
    }

    internal static void Delete()
    {
        BuildFiles.Heading heading = Chosen();
        if (heading == null)
        {
            Notice.Say(ChooseFirst);
            return;
        }

        // Asking again for a different build, or after DeleteConfirm seconds, only re-arms.
        if (_deleteArmed != heading.Path || Time.time > _deleteArmedUntil)
        {
            _deleteArmed = heading.Path;
            _deleteArmedUntil = Time.time + DeleteConfirm;
            Notice.Say($"Удалить «{heading.Name}»?\nНажми ещё раз");
            return;
        }

        // Disarmed before trying, so a failed delete needs two presses again.
        _deleteArmed = null;
        try
        {
            string kept = Templates.Delete(heading.Path);
            Plugin.Log.LogInfo($"Deleted «{heading.Name}»: {heading.Path} went to {kept}.");
            Notice.Say($"«{heading.Name}» удалена\nфайл лежит в briledex-templates/deleted");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Could not delete {heading.Path}: {e.Message}");
            Notice.Say("Не удалось удалить — подробности в логе");
        }

        MenuTabs.Refresh();
    }

    private static BuildFiles.Heading Chosen()
    {
        return Templates.Find(Section?.ChosenKey);
    }
}
