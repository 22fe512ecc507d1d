/*
 * Manages build text files in one folder. It lists and sorts their header data, edits headers,
 * renames a build by both its name header and its file name, and moves discarded builds to a
 * deleted subfolder. Header edits go through Rewrite, which stages the new text beside the file
 * and swaps it in. Rename checks names against a list of headings supplied by the caller and
 * refuses rather than overwrites.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Briledex.Core.Builds;

internal static class BuildFiles
{
	/// <summary>
	/// Holds one file's header data. Name, Category and Author fall back to the file stem, the
	/// default category and an empty string when headers lack them.
	/// </summary>
	internal sealed class Heading
	{
		internal string Path;
		internal string Name;
		internal string Category;
		internal string Author;
		internal int Pieces;
		internal Dictionary<string, string> Headers;
	}

	internal static Heading Read(string path)
	{
		var text = File.ReadAllText(path);
		var headers = BuildText.Headers(text, out int pieces);
		return new Heading
		{
			Path = path,
			Name = headers.TryGetValue("name", out var name) ? name : Path.GetFileNameWithoutExtension(path),
			Category = headers.TryGetValue("category", out var category) ? category : BuildText.DefaultCategory,
			Author = headers.TryGetValue("author", out var author) ? author : "",
			Pieces = pieces,
			Headers = headers,
		};
	}

	/// <summary>
	/// Files that throw while being read are skipped and passed to unreadable if it is given. The
	/// result is sorted by category, then by name, ignoring case.
	/// </summary>
	internal static List<Heading> List(string folder, Action<string, Exception> unreadable)
	{
		var notes = new List<Heading>();
		if (!Directory.Exists(folder)) return notes;

		foreach (var path in Directory.GetFiles(folder, "*.txt", SearchOption.TopDirectoryOnly))
		{
			try
			{
				notes.Add(Read(path));
			}
			catch (Exception exception)
			{
				if (unreadable != null) unreadable(path, exception);
			}
		}

		notes.Sort((a, b) =>
		{
			int different = string.Compare(a.Category, b.Category, StringComparison.OrdinalIgnoreCase);
			return different != 0
				? different
				: string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
		});
		return notes;
	}

	internal static void SetHeader(string path, string key, string value)
	{
		Rewrite(path, BuildText.WithHeader(File.ReadAllText(path), key, value));
	}

	internal static void DropHeader(string path, string key)
	{
		Rewrite(path, BuildText.WithoutHeader(File.ReadAllText(path), key));
	}

	/// <summary>
	/// Returns the new path, or null with refusal saying why. The name header is written before the
	/// move, so a failed move leaves the new name in the old file.
	/// </summary>
	internal static string Rename(
		string folder,
		string path,
		string name,
		IEnumerable<Heading> builds,
		out Refusal refusal,
		out string clash)
	{
		refusal = Refusal.None;
		clash = null;

		name = BuildText.OneLine(name, "");
		if (name.Length == 0)
		{
			refusal = Refusal.Empty;
			return null;
		}

		foreach (var build in builds)
		{
			// The build being renamed may keep its own name, including when only the case changes.
			if (SamePath(build.Path, path)) continue;
			if (!string.Equals(build.Name, name, StringComparison.OrdinalIgnoreCase)) continue;

			refusal = Refusal.NameTaken;
			clash = build.Name;
			return null;
		}

		// Different names can clean up to the same file name in FileName, so the file is checked
		// separately.
		var target = Path.Combine(folder, BuildText.FileName(name) + ".txt");
		if (!SamePath(target, path) && File.Exists(target))
		{
			refusal = Refusal.FileTaken;
			clash = Path.GetFileName(target);
			return null;
		}

		SetHeader(path, "name", name);
		Move(path, target);
		return target;
	}

	internal static string Discard(string path)
	{
		// Earlier discards survive because FreePath appends " 2", " 3" and so on to the name.
		var folder = Path.Combine(Path.GetDirectoryName(path) ?? "", "deleted");
		Directory.CreateDirectory(folder);

		var target = BuildText.FreePath(folder, Path.GetFileNameWithoutExtension(path));
		File.Move(path, target);
		return target;
	}

	internal static void Rewrite(string path, string text)
	{
		// The new text is fully written to a sibling file first, so the build file is never left
		// half-written by this step.
		var staging = path + ".briledex-new";
		File.WriteAllText(staging, text, NoMark);

		try
		{
			File.Replace(staging, path, null);
		}
		catch (Exception exception) when (
			exception is PlatformNotSupportedException || exception is IOException)
		{
			// Where Replace is unsupported or fails with an IO error, the staged text is copied
			// over and the staging file is deleted.
			File.Copy(staging, path, true);
			File.Delete(staging);
		}
	}

	private static void Move(string path, string target)
	{
		if (string.Equals(path, target, StringComparison.Ordinal)) return;

		// A change only in letter case goes through a parked name, so the rename takes effect even
		// where paths ignore case.
		if (SamePath(path, target))
		{
			var parked = path + ".briledex-rename";
			File.Move(path, parked);
			File.Move(parked, target);
		}
		else
		{
			File.Move(path, target);
		}
	}

	private static bool SamePath(string a, string b)
	{
		return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// UTF-8 without a byte order mark.
	/// </summary>
	internal static readonly UTF8Encoding NoMark = new UTF8Encoding(false);

	internal enum Refusal
	{
		None,
		Empty,
		NameTaken,
		FileTaken,
	}
}
