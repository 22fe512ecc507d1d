// Stands in for Splatform (the game's platform layer: who the local user is) and for Steamworks' game server
// switch the server calls. The local user is set when the client joins (ZNet.Join), from its host name.
namespace Splatform
{
    public struct PlatformUserID
    {
        private readonly string _id;

        public PlatformUserID(string id)
        {
            _id = id;
        }

        public override string ToString() => _id ?? "";
    }

    public interface IUser
    {
        PlatformUserID PlatformUserID { get; }
    }

    public sealed class User : IUser
    {
        public User(PlatformUserID id)
        {
            PlatformUserID = id;
        }

        public PlatformUserID PlatformUserID { get; }
    }

    public sealed class DistributionPlatform
    {
        public IUser LocalUser { get; set; } = new User(default(PlatformUserID));
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; } = new DistributionPlatform();
    }
}

namespace Steamworks
{
    public static class SteamGameServer
    {
        /// <summary>Whether the server answers the server list.</summary>
        internal static bool Advertised;

        public static void SetAdvertiseServerActive(bool active) => Advertised = active;
    }
}
