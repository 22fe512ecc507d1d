namespace Briledex.Players.Building;

/// <summary>
///     One piece of a saved build: its prefab and where it sits.
/// </summary>
internal sealed class Part
{
    internal string Prefab;
    internal float X, Y, Z;
    internal float Qx, Qy, Qz, Qw;
    internal string Extra;

    /// <summary>
    /// Written and read together with Extra as the optional ninth field of a template line.
    /// </summary>
    internal string Marks;

    internal bool Skip;
}
