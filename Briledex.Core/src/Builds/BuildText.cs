/*
 * Reads and edits the plain text format of a build. Lines starting with '#' are key/value headers,
 * and every other non-empty line is a piece whose ninth ';' field may hold contents and, after
 * '~', marks. Header edits keep the file's line endings and touch only the leading block of blank
 * and '#' lines. The class also turns display names into file names and finds unused paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Briledex.Core.Builds;

internal static class BuildText
{
	internal const string DefaultName = "Без имени";

	internal const string DefaultCategory = "Разное";

	internal const char MarksAt = '~';
	private const int MostMarks = 64;

	/// <summary>
	/// Later duplicates of a key overwrite earlier ones.
	/// </summary>
	internal static Dictionary<string, string> Headers(string text, out int pieces)
	{
		var headers = new Dictionary<string, string>();
		pieces = 0;

		foreach (var raw in (text ?? "").Split('\n'))
		{
			var line = raw.TrimEnd('\r');
			if (line.Length == 0) continue;

			if (line[0] == '#')
			{
				Header(line, headers);
				continue;
			}

			pieces++;
		}
		return headers;
	}

	/// <summary>
	/// For example, "#name My Bridge" stores "My Bridge" under "name". A header without a value is
	/// ignored.
	/// </summary>
	internal static void Header(string line, Dictionary<string, string> headers)
	{
		var key = KeyOf(line);
		var space = line.IndexOf(' ');
		var value = space < 0 ? "" : line.Substring(space + 1).Trim();

		if (key.Length > 0 && value.Length > 0) headers[key] = value;
	}

	/// <summary>
	/// The key is lower-cased, so a caller's key matches only if it is lower-case as well.
	/// </summary>
	internal static string KeyOf(string line)
	{
		var space = line.IndexOf(' ');
		return (space < 0 ? line.Substring(1) : line.Substring(1, space - 1)).ToLowerInvariant();
	}

	internal static string WithHeader(string text, string key, string value)
	{
		text = text ?? "";
		// A single CRLF anywhere makes the whole output use CRLF.
		var style = text.Contains("\r\n") ? "\r\n" : "\n";

		var lines = new List<string>(text.Replace("\r\n", "\n").Split('\n'));
		var line = "#" + key + " " + OneLine(value, "");

		// The header block is the leading run of blank and '#' lines.
		int headerEnd = 0;
		while (headerEnd < lines.Count && (lines[headerEnd].Length == 0 || lines[headerEnd][0] == '#'))
			headerEnd++;

		var set = false;
		for (int i = 0; i < headerEnd; i++)
		{
			if (lines[i].Length == 0) continue;
			if (lines[i][0] != '#') break;
			if (KeyOf(lines[i]) != key) continue;

			lines[i] = line;
			set = true;
			break;
		}

		if (!set)
		{
			// New headers go at the end of the block but before its trailing blank lines. For
			// "#name A", a blank line, then a piece, "#author" lands directly after "#name A".
			int to = headerEnd;
			while (to > 0 && lines[to - 1].Length == 0) to--;
			lines.Insert(to, line);
		}

		return string.Join(style, lines.ToArray());
	}

	internal static string WithoutHeader(string text, string key)
	{
		text = text ?? "";
		var style = text.Contains("\r\n") ? "\r\n" : "\n";

		var lines = new List<string>(text.Replace("\r\n", "\n").Split('\n'));
		int headerEnd = 0;
		while (headerEnd < lines.Count && (lines[headerEnd].Length == 0 || lines[headerEnd][0] == '#'))
			headerEnd++;

		// Walks backwards so that removing a line keeps earlier indices valid. Every copy of the
		// key is removed.
		for (int i = headerEnd - 1; i >= 0; i--)
		{
			if (lines[i].Length == 0 || lines[i][0] != '#') continue;
			if (KeyOf(lines[i]) != key) continue;
			lines.RemoveAt(i);
		}

		return string.Join(style, lines.ToArray());
	}

	/// <summary>
	/// Keeps only a-z, 0-9, '=' and ',' after the first '~', up to 64 characters. "box~x=1, Y"
	/// gives "x=1", and null comes back if nothing is kept.
	/// </summary>
	internal static string MarksOf(string ninth)
	{
		int at = ninth != null ? ninth.IndexOf(MarksAt) : -1;
		if (at < 0) return null;

		var marks = new StringBuilder();
		for (int i = at + 1; i < ninth.Length && marks.Length < MostMarks; i++)
		{
			char sign = ninth[i];
			bool mark = (sign >= 'a' && sign <= 'z')
			         || (sign >= '0' && sign <= '9')
			         || sign == '=' || sign == ',';
			if (mark) marks.Append(sign);
		}

		return marks.Length > 0 ? marks.ToString() : null;
	}

	internal static string ContentsOf(string ninth)
	{
		if (string.IsNullOrEmpty(ninth)) return null;

		int at = ninth.IndexOf(MarksAt);
		var contents = at < 0 ? ninth : ninth.Substring(0, at);
		return contents.Length > 0 ? contents : null;
	}

	internal static string Ninth(string contents, string marks)
	{
		return contents + (string.IsNullOrEmpty(marks) ? "" : "~" + marks);
	}

	/// <summary>
	/// "a;b;c;d;e;f;g;h;box~x=1;z" becomes "a;b;c;d;e;f;g;h;~x=1". Any fields after the ninth are
	/// dropped as well.
	/// </summary>
	internal static string WithoutContents(string line)
	{
		var parts = line.Split(';');
		if (parts.Length <= 8) return line;

		var marks = MarksOf(parts[8]);
		return string.Join(";", parts, 0, 8) + (marks != null ? ";" + MarksAt + marks : "");
	}

	internal static string OneLine(string value, string fallback)
	{
		var line = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
		return line.Length > 0 ? line : fallback;
	}

	internal static string FileName(string name)
	{
		var characters = new StringBuilder((name ?? "").Length);
		var invalid = Path.GetInvalidFileNameChars();

		foreach (var character in name ?? "")
			characters.Append(Array.IndexOf(invalid, character) >= 0 ? '_' : character);

		// Invalid characters become '_', and trailing dots and spaces go. An empty result falls
		// back to DefaultName.
		var trimmed = characters.ToString().Trim().TrimEnd('.');
		return trimmed.Length > 0 ? trimmed : DefaultName;
	}

	internal static string FreePath(string folder, string name)
	{
		var stem = FileName(name);
		var path = Path.Combine(folder, stem + ".txt");

		// Tries "stem.txt", then "stem 2.txt", "stem 3.txt" and so on until the name is unused.
		for (int copy = 2; File.Exists(path); copy++)
			path = Path.Combine(folder, stem + " " + copy + ".txt");

		return path;
	}
}
