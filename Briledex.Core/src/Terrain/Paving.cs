/*
 * Holds two static delegate hooks that stay null until assigned, so callers must check them before
 * invoking.
 */
using System;
using UnityEngine;

namespace Briledex.Core.Terrain;

internal static class Paving
{
	internal static Func<Vector3, float, float, bool, bool, string, bool> Circle;
	internal static Func<Vector3, float, bool, bool, bool, string, bool> Fence;
}
