namespace Briledex.Players.Building;

using System.Collections.Generic;
using Briledex.Core.Placement;
using Briledex.Players.Terrain;
using UnityEngine;

// Levels the land under the footprint before the piece goes in.
internal static class Groundwork
{
    internal enum Shape
    {
        None,

        Circle,

        Square
    }

    // Added to the farthest part's distance from the centre.
    private const float Margin = 1.5f;

    private static Shape _shape;

    internal static bool On
    {
        get
        {
            // Levelling is on only when a shape is chosen and the server allows it, so a shape
            // stays chosen but has no effect while disallowed.
            return _shape != Shape.None && Levelling.Allowed;
        }
    }

    internal static Shape Chosen
    {
        get
        {
            return _shape;
        }
    }

    internal static string Caption()
    {
        if (!Levelling.Allowed)
        {
            return "Выравнивание: только админу";
        }

        return _shape switch
        {
            Shape.Circle => "Выравнивание: кругом",
            Shape.Square => "Выравнивание: квадратом",
            _ => "Выравнивание: нет",
        };
    }



    internal static void Next()
    {
        if (!Levelling.Allowed)
        {
            Briledex.Core.Ui.Notice.Say("Ровнять землю игрокам нельзя — так решил админ\nПостройки встают на землю как есть");
            return;
        }

        // Cycles None → Circle → Square → None. The % 3 depends on Shape having exactly these
        // three members in this order.
        _shape = (Shape)(((int)_shape + 1) % 3);
        Briledex.Core.Ui.Notice.Say(
            On
                ? "Под постройкой земля выровняется " + (_shape == Shape.Square ? "квадратом" : "кругом") + "\nдо её основания, когда поставишь"
                : "Постройки встают на землю как есть");
        Briledex.Core.Ui.MenuTabs.Refresh();
    }

    // The pad under the held build: centred on its root, rounded to whole metres, and wide
    // enough for its farthest part plus a margin. yaw is only for the square: a circle is
    // round whichever way it is turned.
    internal static void Pad(IList<Part> parts, Projection held, out Vector3 centre, out float radius, out bool square, out float yaw)
    {
        Pad(parts, held, _shape, out centre, out radius, out square, out yaw);
    }

    internal static void Pad(IList<Part> parts, Projection held, Shape shape, out Vector3 centre, out float radius, out bool square, out float yaw)
    {
        square = shape == Shape.Square;
        Transform root = held.Root;
        Vector3 at = root.position;
        // The centre is snapped to the nearest whole metre in X and Z: 3.5 becomes 4, −2.5 becomes
        // −2. Height is kept.
        centre = new Vector3(Mathf.Floor(at.x + 0.5f), at.y, Mathf.Floor(at.z + 0.5f));
        yaw = square ? root.eulerAngles.y : 0f;
        float far = 0f;
        foreach (Part p in parts)
        {
            // For a square, the Chebyshev distance is used so the square covers every part. For a
            // circle, the Euclidean one.
            far = Mathf.Max(far, square ? Mathf.Max(Mathf.Abs(p.X), Mathf.Abs(p.Z)) : Mathf.Sqrt((p.X * p.X) + (p.Z * p.Z)));
        }

        // A part 2.3 m out gives Ceil(3.8) = 4. The result is never below 1, nor above what
        // Levelling allows.
        radius = Mathf.Clamp(Mathf.Ceil(far + Margin), 1f, Levelling.MostRadius());
    }
}
