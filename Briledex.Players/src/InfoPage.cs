using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Briledex.Core;
using Briledex.Core.Net;
using Briledex.Core.Ui;
using Briledex.Players.Terrain;

namespace Briledex.Players
{
    // what the Информация page reads: where the body is and what is around
    // it, off the game's own state
    internal static class InfoPage
    {
        // further than this from the ground, the ground under the body is said on its own line
        private const float OffGround = 1f;

        // a place within this is said to be near
        private const float Near = 5f;

        // the compass, in eight sides
        private static readonly string[] Sides = { "север", "северо-восток", "восток", "юго-восток", "юг", "юго-запад", "запад", "северо-запад" };

        // the most names the page lists
        private const int MostNames = 10;

        // where the body is, what is under it, where it faces, where it would wake

        internal static string Where()
        {
            var player = Player.m_localPlayer;
            if (player == null) { return ""; }

            var at = player.transform.position;
            var text = new StringBuilder();

            text.Append("Позиция: x ").Append(Mathf.RoundToInt(at.x)).Append(", z ").Append(Mathf.RoundToInt(at.z))
                .Append(" — ").Append(Distance(new Vector2(at.x, at.z).magnitude)).Append(" от центра мира\n");
            text.Append(Height(at)).Append('\n');
            text.Append("Биом: ").Append(Biome(player)).Append('\n');
            text.Append("Смотришь на ").Append(Facing(player)).Append('\n');
            text.Append(Bed(at)).Append('\n');
            text.Append(Building(at));

            return text.ToString();
        }

        // the world, its resources, the time, who is in it and the mod's builds on both sides

        internal static string World()
        {
            var text = new StringBuilder();

            var world = ZNet.World;
            if (world != null)
            {
                text.Append("Мир «").Append(world.m_name).Append("», сид ")
                    .Append(world.m_seedName).Append('\n');
            }

            var rate = Limits.WorldResourceRate();
            text.Append("Ресурсы: ").Append(rate == Limits.ResourceRate.Default
                ? "как в игре" : rate + "% от обычного").Append('\n');

            var time = Clock();
            if (time != null) { text.Append(time).Append('\n'); }

            text.Append(Players()).Append('\n');
            text.Append("Мод у тебя: ").Append(Build.Say(Build.Here)).Append('\n');
            text.Append("Мод на сервере: ").Append(ServerBuild());

            // what differs between the two builds, when the server said its own
            var remark = Rules.ServerBuild != null ? Build.Differs(Plain(Rules.ServerBuild)) : "";
            if (remark.Length > 0) { text.Append('\n').Append(remark); }

            return text.ToString();
        }

        // the seed on the clipboard
        internal static void CopySeed()
        {
            var world = ZNet.World;
            if (world == null || string.IsNullOrEmpty(world.m_seedName))
            {
                Notice.Say("Сида нет — зайди в мир");
                return;
            }
            GUIUtility.systemCopyBuffer = world.m_seedName;
            Notice.Say("Сид скопирован: " + world.m_seedName);
        }

        // what the server allows and charges for, as the client's own limits say it
        internal static string Allowed()
        {
            var text = new StringBuilder();

            if (!Rules.Heard)
            {
                text.Append("Сервер правил не сказал, пока так:\n");
            }
            else if (Access.IsAdmin)
            {
                text.Append(Access.AdminPays
                    ? "Ты сейчас админ: эти правила тебя не держат, а постройки — за ресурсы: " + Access.AdminPaysWhy + ".\n"
                    : "Ты сейчас админ: эти правила тебя не держат.\n");
            }

            text.Append("Постройки: ");
            if (Rules.PlayersPay)
            {
                text.Append("платно, ").Append(Rules.PlayersChests
                    ? "из сумки и сундуков " + Said(Limits.Chests)
                    : "только из сумки");
            }
            else
            {
                text.Append("даром, ")
                    .Append(Limits.BuildPause.Value > 0 ? "не чаще раза в " + Limits.BuildPause.Value + " мин" : "без паузы");
            }

            text.Append("\nКопирование ").Append(Said(Limits.Copy))
                .Append(", выравнивание ").Append(Rules.PlayersLevel ? Said(Limits.Level) : "только админу");
            text.Append("\nДорожки ").Append(Rules.PlayersRoad
                ? Said(Limits.RoadLength) + ", мощение " + Said(Limits.PavingRadius) : "только админу");
            text.Append("\nСнос деревьев и камней: ").Append(Rules.PlayersClear ? "можно" : "только админу, игрокам — подлесок");
            text.Append("\nМосты ").Append(Limits.BridgeLength.Value > 0 ? Said(Limits.BridgeLength) : "только админу");
            text.Append("\nПочинка ").Append(Said(Limits.Repair)).Append(", топливо ")
                .Append(Rules.PlayersRepairPay ? "из сумки" : "даром");
            text.Append("\nОтметки на карте ").Append(Said(Limits.MarksRadius)).Append(" — у всех, и у админа");
            text.Append("\nВыкладывать постройки на сервер: ").Append(Rules.PlayersShare ? "можно" : "только админу");

            var prices = Charges.List();
            text.Append("\nЦены в рунах: ").Append(prices == null ? "всё без рун" : "\n" + prices);

            return text.ToString();
        }

        // the body's height above the water, and the ground's under it when that is further off
        private static string Height(Vector3 at)
        {
            if (Character.InInterior(at)) { return "Высота: в подземелье не считается"; }
            var text = "Высота: " + Levelling.AboveWater(at.y);

            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out ground)
                && Mathf.Abs(at.y - ground) > OffGround)
            {
                text += "\nЗемля под тобой: " + Levelling.AboveWater(ground);
            }
            return text;
        }

        // the biome the body is in — or none yet
        private static string Biome(Player player)
        {
            var sector = player.GetCurrentBiomeData();
            return sector.Biome != Heightmap.Biome.None ? sector.GetName() : "ещё не ясно";
        }

        // the side the body looks to, and its bearing in degrees
        private static string Facing(Player player)
        {
            var look = player.GetLookDir();
            var ground = new Vector2(look.x, look.z);
            if (ground.sqrMagnitude < 0.0001f)
            {
                // looking straight up or down: the way the body is turned
                var turned = player.transform.forward;
                ground = new Vector2(turned.x, turned.z);
            }
            var degrees = Bearing(ground);
            return Side(degrees) + " (" + (Mathf.RoundToInt(degrees) % 360) + "°)";
        }

        // where the body would wake: its bed, or the start location when it has none
        private static string Bed(Vector3 at)
        {
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile != null && profile.HaveCustomSpawnPoint())
            {
                return "Кровать: " + Way(at, profile.GetCustomSpawnPoint());
            }

            Vector3 pile;
            if (Game.instance != null && ZoneSystem.instance != null
                && ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out pile))
            {
                return "Кровати нет — возродишься у жертвенных камней: " + Way(at, pile);
            }
            return "Кровати нет";
        }

        // whether a build could stand here: the game's own no-build places, then the wards
        private static string Building(Vector3 at)
        {
            if (Location.IsInsideNoBuildLocation(at)) { return "Строить: нельзя — здесь запрет самой игры"; }

            if (!PrivateArea.CheckAccess(at, 0f, false, false))
            {
                return "Строить: нельзя — чужой оберег";
            }
            return PrivateArea.InsideFactionArea(at, Character.Faction.Players)
                ? "Строить: можно — оберег тебя пускает"
                : "Строить: можно — оберегов нет";
        }

        // the game's own clock: the day, the time of day, and whether it is night or time to sleep
        private static string Clock()
        {
            var env = EnvMan.instance;
            if (env == null) { return null; }

            // % 1440 keeps a day fraction of exactly 1 at 00:00 rather than 24:00
            var minute = Mathf.FloorToInt(env.GetDayFraction() * 24f * 60f) % 1440;
            var text = "Время: день " + env.GetDay() + ", " + (minute / 60).ToString("00") + ":" + (minute % 60).ToString("00");

            var states = new List<string>();
            if (EnvMan.IsNight()) { states.Add("ночь"); }
            if (EnvMan.CanSleep()) { states.Add("можно спать"); }
            return states.Count > 0 ? text + " — " + string.Join(", ", states.ToArray()) : text;
        }

        // who is in the world by the server's list: up to MostNames names, and how many more
        private static string Players()
        {
            var list = ZNet.instance != null ? ZNet.instance.GetPlayerList() : null;
            if (list == null || list.Count == 0)
            {
                return "В мире: сервер ещё не прислал, кто здесь";
            }

            var names = new List<string>();
            for (var i = 0; i < list.Count; i++)
            {
                // at most MostNames names; the rest are counted after "и ещё"
                if (names.Count == MostNames) { break; }
                var name = Plain(list[i].m_name);
                names.Add(name.Length > 0 ? name : "без персонажа");
            }

            var text = "В мире " + list.Count + " " + Words.Plural(list.Count, "игрок", "игрока", "игроков")
                + ": " + string.Join(", ", names.ToArray());
            return list.Count > names.Count ? text + " и ещё " + (list.Count - names.Count) : text;
        }

        // the mod's build on the server, as the server said it
        private static string ServerBuild()
        {
            return Rules.ServerBuild != null ? Build.Say(Plain(Rules.ServerBuild))
                : Rules.Heard ? "не говорит — сборка старше этой"
                : "не ответил: на нём нет Briledex.Server, или это одиночная игра";
        }

        // a limit as its current value says it
        private static string Said(Limit limit) => limit.Say(limit.Value);

        // how far and which way from one place to another — or near
        private static string Way(Vector3 from, Vector3 to)
        {
            var way = new Vector2(to.x - from.x, to.z - from.z);
            if (way.magnitude < Near) { return "рядом"; }
            return Distance(way.magnitude) + " на " + Side(Bearing(way));
        }

        // the bearing in degrees, north at 0
        private static float Bearing(Vector2 way)
        {
            // Atan2(x, y) puts +z at 0 and +x at 90, turning clockwise; Repeat folds negatives
            // into 0–360
            return Mathf.Repeat(Mathf.Atan2(way.x, way.y) * Mathf.Rad2Deg, 360f);
        }

        // the side a bearing lies to
        private static string Side(float degrees)
        {
            // the % wraps 338° and above, which rounds to 8, back to north
            return Sides[Mathf.RoundToInt(degrees / 45f) % Sides.Length];
        }

        // a distance in metres, or in kilometres from a thousand on
        private static string Distance(float metres)
        {
            // decimal comma for the Russian text, e.g. 1534 m shows as "1,5 км"
            return metres < 1000f ? Mathf.RoundToInt(metres) + " м"
                : (metres / 1000f).ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') + " км";
        }

        // a text without rich-text brackets or control characters
        private static string Plain(string text)
        {
            if (string.IsNullOrEmpty(text)) { return ""; }

            var clean = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                // angle brackets are dropped so names cannot inject rich-text tags into the page
                if (c == '<' || c == '>') { continue; }
                if (!char.IsControl(c)) { clean.Append(c); }
            }
            return clean.ToString().Trim();
        }
    }
}
