// The player's hands and eyes: one typed line a command, as the README lists them.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    internal static class Hands
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        internal static void Do(string line, bool server, float frame)
        {
            // Program drops empty and blank lines before this, so words[0] always exists.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // «rest» keeps inner spaces, so a caption like "Start game" reaches Click whole.
            string rest = line.Substring(words[0].Length).Trim();
            // Invariant culture, so "1.5" parses the same under any system locale.
            float Number(int at) => float.Parse(words[at], Invariant);
            Player player = Player.m_localPlayer;
            switch (words[0])
            {
                case "wait":
                    // Frames run for that long in real time, so the other process keeps pace.
                    for (float left = Number(1); left > 0f; left -= frame)
                    {
                        Frames.Step(frame);
                        Thread.Sleep((int)(frame * 1000));
                    }
                    return;
                case "peers":
                    foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                    {
                        Vector3 at = peer.m_refPos;
                        Say("peer «" + peer.m_playerName + "» " + peer.m_socket.GetHostName() + " at " + at.x.ToString("0.0", Invariant) + " " + at.y.ToString("0.0", Invariant) + " " + at.z.ToString("0.0", Invariant) + ", character " + peer.m_characterID);
                    }
                    return;
                case "skiptime":
                    // The game's console command, on the clock the server keeps and sends its players.
                    if (!server) throw new ArgumentException("the server keeps the world's clock");
                    // Clamped at zero, so a large negative skip cannot move the clock before its
                    // start.
                    ZNet.instance.SetNetTime(Math.Max(0.0, ZNet.instance.GetTimeSeconds() + Number(1)));
                    return;
                case "ground":
                    Say("ground " + ZoneSystem.instance.GetGroundHeight(new Vector3(Number(1), 0f, Number(2))).ToString("0.00", Invariant));
                    return;
            }
            // The commands above run on both programs, and "quit" is handled by Program.
            // Everything below needs a player's screen.
            if (server) throw new ArgumentException("the server reads wait, peers, skiptime, ground and quit");
            switch (words[0])
            {
                case "open":
                case "close":
                    Window.Open(words[0] == "open");
                    break;
                case "screen":
                    Say(Eyes.Screen() + Window.Messages());
                    // Reading the screen changes nothing, so no frame is stepped.
                    return;
                case "click":
                    if (!Eyes.Click(rest)) Say("no button «" + rest + "»");
                    break;
                case "type":
                case "enter":
                    int at = rest.IndexOf('=');
                    string label = (at < 0 ? rest : rest.Substring(0, at)).Trim();
                    // "type Name=Bob" types "Bob" into the field named Name. "enter Name" leaves
                    // its text and only submits.
                    if (!Eyes.Type(label, at < 0 ? null : rest.Substring(at + 1).Trim(), words[0] == "enter")) Say("no field «" + label + "»");
                    break;
                case "key":
                    Press(words[1]);
                    break;
                case "walk":
                    float x = Number(1), z = Number(2);
                    // The player is placed on the ground at x, z, whatever height it stood at
                    // before.
                    player.transform.position = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);
                    break;
                case "face":
                    player.transform.rotation = Quaternion.Euler(0f, Number(1), 0f);
                    break;
                case "spawn":
                    Spawn(words, player);
                    break;
                case "pieces":
                    float reach = words.Length > 1 ? Number(1) : 20f;
                    foreach (Piece piece in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
                                 .Where(p => Vector3.Distance(p.transform.position, player.transform.position) <= reach))
                    {
                        Vector3 p = piece.transform.position;
                        // A piece without WearNTear counts as whole. Health shows only below full:
                        // 0.456 prints "46%".
                        float health = piece.GetComponent<WearNTear>()?.GetHealthPercentage() ?? 1f;
                        Say(piece.name + " " + p.x.ToString("0.0", Invariant) + " " + p.y.ToString("0.0", Invariant) + " " + p.z.ToString("0.0", Invariant) + (health < 1f ? " " + Mathf.RoundToInt(health * 100f) + "%" : ""));
                    }
                    return;
                case "inv":
                    // An open chest is listed instead of the player's own bag.
                    foreach (ItemDrop.ItemData item in (InventoryGui.instance.ShownContainer()?.GetInventory() ?? player.GetInventory()).GetAllItems())
                    {
                        Say(item.m_shared.m_name + " x" + item.m_stack);
                    }
                    return;
                default:
                    throw new ArgumentException("no command " + words[0]);
            }
            // What the command changed shows in the next frame, as the game would draw it.
            Frames.Step(frame);
            string told = Window.Messages();
            if (told.Length > 0) Say(told.TrimEnd());
        }

        /// <summary>A key for one frame ("Shift+E", "Escape"), or a game button by its name.</summary>
        private static void Press(string name)
        {
            string[] parts = name.Split('+');
            KeyCode key = ZInput.KeyOf(parts[^1]);
            // Only "Shift" is mapped by hand. Every other modifier must be an exact KeyCode name,
            // or Enum.Parse throws and Program prints the error.
            KeyCode[] held = parts.Take(parts.Length - 1).Select(p => p == "Shift" ? KeyCode.LeftShift : Enum.Parse<KeyCode>(p)).ToArray();
            Input.Press(key, held);
        }

        /// <summary>Puts a prefab into the world (N of them, H metres over the ground), or items into the bag (into the chest open on screen), as the game's console does.</summary>
        private static void Spawn(string[] words, Player player)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(words[1]) ?? throw new ArgumentException("no prefab " + words[1]);
            int count = words.Length > 2 ? int.Parse(words[2]) : 1;
            // Items go into the bag unless X and Z are given. With only X given, it is ignored and
            // the count still goes into the bag.
            if (prefab.GetComponent<ItemDrop>() != null && words.Length < 5)
            {
                (InventoryGui.instance.ShownContainer()?.GetInventory() ?? player.GetInventory()).AddItem(prefab, count);
                return;
            }
            Vector3 at = player.transform.position + player.transform.forward * 2f;
            if (words.Length >= 5) at = new Vector3(float.Parse(words[3], Invariant), 0f, float.Parse(words[4], Invariant));
            at.y = ZoneSystem.instance.GetGroundHeight(at) + (words.Length > 5 ? float.Parse(words[5], Invariant) : 0f);
            for (int i = 0; i < count; i++)
            {
                // Copies line up 1.5 m apart along world x: "spawn Boar 2 10 20 1" puts boars at x
                // 10 and 11.5, z 20, 1 m above the ground.
                Object.Instantiate(prefab, at + Vector3.right * (1.5f * i), player.transform.rotation);
            }
        }

        private static void Say(string text) => System.Console.WriteLine(text);
    }
}
