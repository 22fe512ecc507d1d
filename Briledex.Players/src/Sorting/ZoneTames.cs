using System;
using System.Collections.Generic;
using Briledex.Core.Sorting;
using UnityEngine;

namespace Briledex.Players.Sorting
{
    // Звери зоны: голодному — под ноги одну штуку того, что он ест, из сундуков зоны.
    // У кого еда уже лежит рядом, тому не кладётся: пусть сначала съест.
    internal static class ZoneTames
    {
        private const float SayEvery = 60f;

        // How far aside a portion lands, so it lies by the animal and not inside it.
        private const float Aside = 1f;

        /// <summary>
        /// Starts at int.MinValue so Status returns empty before the first pass.
        /// </summary>
        private static int _zoneId = int.MinValue;
        private static int _tames;
        private static int _hungry;
        private static int _served;
        private static int _nothing;
        private static int _fedSinceSaid;
        private static float _saidAt;
        private static string _told;
        private static int _itemMask;

        private static readonly SortedSet<string> Wanted = new SortedSet<string>(StringComparer.Ordinal);
        private static readonly Collider[] Near = new Collider[128];

        // Runs after ZoneSupply.Index of this zone's pass, so Take reaches this zone's chests.
        internal static void Pass(SortZone zone)
        {
            _zoneId = zone.Id;
            _tames = _hungry = _served = _nothing = 0;
            Wanted.Clear();

            foreach (Character character in Character.GetAllCharacters())
            {
                // Only live characters this client owns: the owner's game is the one that feeds.
                if (character == null || character.IsDead() || !character.IsOwner()) continue;
                Vector3 at = character.transform.position;
                if (!zone.Inside(at.x, at.z)) continue;
                Tameable tame = character.GetComponent<Tameable>();
                MonsterAI ai = character.GetComponent<MonsterAI>();
                if (tame == null || ai == null || ai.m_consumeItems == null || ai.m_consumeItems.Count == 0) continue;

                _tames++;
                if (!tame.IsHungry()) continue;
                _hungry++;
                if (FoodLies(ai, at)) { _served++; continue; }
                if (Feed(ai, at)) { _fedSinceSaid++; continue; }

                _nothing++;
                foreach (ItemDrop item in ai.m_consumeItems)
                    if (item != null) Wanted.Add(ZoneSupply.NameOf(item.gameObject));
            }

            Tell(zone);
        }

        // Of the foods it eats, the one the zone's chests hold most of.
        private static bool Feed(MonsterAI ai, Vector3 at)
        {
            ItemDrop best = null;
            int most = 0;
            foreach (ItemDrop item in ai.m_consumeItems)
            {
                if (item == null) continue;
                int has = ZoneSupply.Available(ZoneSupply.NameOf(item.gameObject));
                if (has > most) { most = has; best = item; }
            }
            if (best == null || !ZoneSupply.Take(ZoneSupply.NameOf(best.gameObject), out bool cheated)) return false;
            Drop(best.gameObject, at, cheated);
            return true;
        }

        /// <summary>Whether something this animal eats already lies within its reach for food.</summary>
        internal static bool FoodLies(MonsterAI ai, Vector3 at)
        {
            if (_itemMask == 0) _itemMask = LayerMask.GetMask("item");
            int count = Physics.OverlapSphereNonAlloc(at, ai.m_consumeSearchRange, Near, _itemMask);
            bool lies = false;
            for (int i = 0; i < count && !lies; i++)
            {
                ItemDrop drop = Near[i] != null ? Near[i].GetComponentInParent<ItemDrop>() : null;
                if (drop == null) continue;
                foreach (ItemDrop food in ai.m_consumeItems)
                    if (food != null && food.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name)
                    { lies = true; break; }
            }
            // The colliders are let go, so the buffer does not keep them until the next look.
            Array.Clear(Near, 0, count);
            return lies;
        }

        /// <summary>One piece of food on the ground beside the animal, as the game drops items:
        /// a stack of one, of the world's level, marked cheated when what it came from was.</summary>
        internal static void Drop(GameObject prefab, Vector3 at, bool cheated)
        {
            Quaternion yaw = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            GameObject copy = UnityEngine.Object.Instantiate(prefab, at + yaw * Vector3.forward * Aside + Vector3.up * 0.3f, yaw);
            ItemDrop drop = copy.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null) drop.m_itemData.m_stack = 1;
            ItemDrop.OnCreateNew(copy, cheated);
        }

        // Строка вкладки «Настройка зоны»; зона чужая — пусто.
        internal static string Status(int zoneId)
        {
            if (zoneId != _zoneId) return "";
            if (_tames == 0) return "Зверей, что едят, в зоне нет";

            string line = "Зверей " + _tames + ", голодных " + _hungry
                        + (_fedSinceSaid > 0 ? ", еды за минуту " + _fedSinceSaid : "");
            if (_served > 0) line += "\nУ " + _served + " еда уже лежит рядом — едят её";
            if (_nothing > 0)
            {
                var names = new List<string>();
                foreach (string name in Wanted)
                {
                    // At most six foods are named; "…" shows there are more.
                    if (names.Count == 6) { names.Add("…"); break; }
                    names.Add(ZoneFill.TitleOf(name));
                }
                line += "\nНечем кормить " + _nothing + ": в сундуках зоны нет — " + string.Join(", ", names);
            }
            return line;
        }

        // В лог — каждая смена сводки, а итог за минуту — не чаще SayEvery.
        private static void Tell(SortZone zone)
        {
            string line = "«" + ZoneBook.Title(zone) + "» (" + zone.Id + "): " + _tames + ", hungry " + _hungry
                        + (_served > 0 ? ", " + _served + " with food lying by" : "")
                        + (_nothing > 0 ? ", " + _nothing + " with nothing to eat in the chests" : "");
            if (line != _told)
            {
                _told = line;
                Plugin.Log.LogInfo("Tames " + line + ".");
            }

            if (Time.time - _saidAt < SayEvery) return;
            _saidAt = Time.time;
            if (_fedSinceSaid == 0) return;

            Plugin.Log.LogInfo("Tames: " + _fedSinceSaid + " portions put down in the last minute.");
            _fedSinceSaid = 0;
        }
    }
}
