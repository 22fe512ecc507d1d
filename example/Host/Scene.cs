// The game's part once BepInEx has loaded the plugins: the network, the world's managers and, on a
// player's machine, the start menu, the screen and the local player.
using UnityEngine;

namespace Host
{
    internal static class Scene
    {
        internal static void Start(bool server, string host, int port, string name, string id)
        {
            if (server)
            {
                System.Console.WriteLine("Listening on 127.0.0.1:" + ZNet.Serve(port));
            }
            else
            {
                // The start menu comes up before the world, so its Start runs with no world in; what
                // pops up over it is told before the player joins.
                var start = new GameObject("_FejdStartup").AddComponent<FejdStartup>();
                start.m_mainMenu = new GameObject("MainMenu");
                new GameObject("_StartPopups").AddComponent<UnifiedPopup>();
                Frames.Step(Program.Frame);
                Frames.Step(Program.Frame);
                string popup = UnifiedPopup.TakeNews();
                if (popup != null) System.Console.WriteLine("Popup: " + popup);
                ZNet.Join(host, port, name, id);
            }
            var main = new GameObject("_Main");
            main.AddComponent<ZNetScene>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<EnvMan>();
            if (server) return;
            Window.Build();
            var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
            player.SetLocalPlayer();
            player.transform.position = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f);
        }
    }
}
