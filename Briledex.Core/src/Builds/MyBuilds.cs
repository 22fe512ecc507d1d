/*
 * Gives the template folder inside the BepInEx config directory. The path is not created here.
 */
using System.IO;
using BepInEx;

namespace Briledex.Core.Builds;

internal static class MyBuilds
{
	internal static string Folder
	{
		get { return Path.Combine(Paths.ConfigPath, "briledex-templates"); }
	}
}
