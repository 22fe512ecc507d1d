using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Briledex.Server;

/// <summary>
///     Слова из таблиц локализации игры: ключ — перевод на нужный язык.
/// </summary>
internal static class GameWords
{
    /// <summary>
    ///     Слова языка <paramref name="language"/> по ключам таблиц игры — или
    ///     null, если таблиц нет или ни в одной нет колонки этого языка.
    /// </summary>
    internal static Dictionary<string, string> In(string language)
    {
        // Все таблицы локализации, что есть у игры.
        LocalizationSettings settings =
            Resources.Load<LocalizationSettings>("LocalizationSettings");
        // Null is returned when there are no tables at all, so callers can tell "no data" from "no
        // words".
        List<TextAsset> files = settings != null ? settings.Localizations : null;
        if (files == null || files.Count == 0)
            return null;

        Dictionary<string, string> words =
            new Dictionary<string, string>(StringComparer.Ordinal);
        bool read = false;

        // Таблицы читаются по порядку; одинаковый ключ в поздней таблице
        // перекрывает ранний.
        foreach (TextAsset file in files)
        {
            // One table with the language column is enough for a result, even if the others lack
            // it.
            if (file != null && Read(file.text, language, words))
                read = true;
        }

        if (!read)
            return null;

        return words;
    }

    /// <summary>
    ///     Читает таблицу в CSV: первая строка — имена колонок, первая колонка —
    ///     ключ, вторая — английское слово. Кладёт в <paramref name="words"/>
    ///     слова колонки <paramref name="language"/>; пустая ячейка — английское
    ///     слово. Строки с ключом на // пропускаются. Ложь — если колонки
    ///     такого языка нет.
    /// </summary>
    internal static bool Read(
        string text,
        string language,
        Dictionary<string, string> words
    )
    {
        if (string.IsNullOrEmpty(text))
            return false;

        int end = text.IndexOf('\n');
        if (end < 0)
            return false;

        int column = -1;
        // The header is split on plain commas, so a language name with a quoted comma is not
        // found.
        string[] head = text.Substring(0, end).TrimEnd('\r').Split(',');
        for (int i = 0; i < head.Length; i++)
        {
            if (Bare(head[i]) == language)
            {
                column = i;
                break;
            }
        }

        if (column < 0)
            return false;

        StringBuilder key = new StringBuilder();
        StringBuilder english = new StringBuilder();
        StringBuilder wanted = new StringBuilder();
        int field = 0;
        bool quoted;

        // With column 0 or 1, the wanted cell is the key or English word itself.
        void Keep(char symbol)
        {
            if (field == 0)
                key.Append(symbol);
            else if (field == 1)
                english.Append(symbol);

            if (field == column)
                wanted.Append(symbol);
        }

        void Row()
        {
            string k = key.ToString();
            if (k.Length > 0 && !k.StartsWith("//", StringComparison.Ordinal)
                && field >= column)
            {
                string got = wanted.ToString().Trim();
                // Пустая ячейка языка — берём английское слово.
                words[k] = got.Length > 0 ? got : english.ToString();
            }

            key.Length = 0;
            english.Length = 0;
            wanted.Length = 0;
            field = 0;
        }

        quoted = false;
        // The loop runs one past the end so a last row with no newline is still stored.
        for (int i = end + 1; i <= text.Length; i++)
        {
            bool eof = i == text.Length;
            char c = eof ? '\n' : text[i];

            if (!eof && c == '"')
            {
                // Inside quotes, "" is one literal quote and both characters are consumed.
                if (quoted && i + 1 < text.Length && text[i + 1] == '"')
                {
                    Keep('"');
                    i++;
                }
                else
                {
                    quoted = !quoted;
                }

                continue;
            }

            if (!eof && c == ',' && !quoted)
            {
                field++;
                continue;
            }

            // A newline inside quotes belongs to the cell; a \r before the newline stays in the
            // cell, and language cells are trimmed while the key and English word are not.
            if (eof || (c == '\n' && !quoted))
            {
                Row();
                continue;
            }

            Keep(c);
        }

        return true;
    }

    private static string Bare(string name)
    {
        name = name.Trim();
        return name.Length >= 2 && name[0] == '"' && name[name.Length - 1] == '"'
            ? name.Substring(1, name.Length - 2)
            : name;
    }
}
