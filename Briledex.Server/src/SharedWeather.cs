/*
 * Holds one weather override for all players, set by admins and handed out over routed RPCs. An
 * empty value means the world's own weather; a changed value is broadcast to everybody, while
 * asking, or setting the same value again, answers only the sender.
 */
using Briledex.Core.Net;

namespace Briledex.Server
{
    internal sealed class SharedWeather
    {
        /// <summary>
        /// Per instance and empty until an admin sets a different known value.
        /// </summary>
        private string _env = "";
        private ZRoutedRpc _listening;

        internal static string Describe()
        {
            return "Weather: what an admin sets reaches every player; the world's own until one does.";
        }

        internal void Tick()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _listening) return;
            _listening = rpc;
            rpc.Register("Briledex_AskWeather", OnAsk);
            rpc.Register<string>("Briledex_SetWeather", OnSet);
        }

        private void OnAsk(long sender)
        {
            var peer = Senders.SenderPeer();
            if (peer != 0L) ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Briledex_Weather", _env);
        }

        private void OnSet(long sender, string env)
        {
            env = env ?? "";
            bool admin = Senders.FromAdmin(out var who);
            if (!admin)
            {
                Plugin.Log.LogWarning("Weather «" + env + "» asked by " + who + ", who is not an admin — refused.");
                return;
            }
            // A name Weather.Known does not accept is refused without an answer.
            if (!Weather.Known(env))
            {
                // Only names the mod knows are kept and sent out.
                Plugin.Log.LogWarning("Weather «" + env + "» asked by " + who + " is not one of ours — refused.");
                return;
            }
            // Setting the current value again only answers the sender and does not broadcast.
            if (env == _env)
            {
                OnAsk(sender);
                return;
            }
            _env = env;
            Plugin.Log.LogInfo("Weather for everyone: " + (env.Length > 0 ? env : "the world's own") + ", set by " + who + ".");
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "Briledex_Weather", _env);
        }
    }
}
