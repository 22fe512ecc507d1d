using System;
using System.Collections.Generic;
using Briledex.Core;
using Briledex.Core.Net;
using Briledex.Core.Placement;
using Briledex.Core.Terrain;
using Briledex.Players.Building;
using UnityEngine;

namespace Briledex.Players.Terrain
{
    /// <summary>
    /// Ground torches along a road just laid: a spot by each post, and, where builds are paid
    /// for, the torches' own resources taken like a build's. What went up is kept for the road's
    /// undo step, which takes the torches down and hands the resources back.
    /// </summary>
    internal static class RoadTorches
    {
        /// <summary>What one road's torches came to.</summary>
        internal sealed class Run
        {
            internal readonly List<ZDOID> Made = new List<ZDOID>();
            internal string Prefab;
            internal bool Paid;
            internal Receipt Receipt;
            internal int Placed;
            internal int Skipped;     // posts with no spot a torch could stand on
            internal int Unpaid;      // spots left empty: the resources ran out

            /// <summary>The torches' part of the road's confirmation, after its other words.</summary>
            internal string Say()
            {
                if (Prefab == null) return ", факелов в этой игре нет";
                return ", факелов: " + Placed
                     + (Skipped > 0 ? ", без места — " + Skipped : "")
                     + (Unpaid > 0 ? ", не хватило ресурсов ещё на " + Unpaid : "");
            }
        }

        /// <summary>Puts torches of the kind (-1: the player's chosen one) by the posts.</summary>
        internal static Run Line(List<RoadLine.Post> posts, int kind)
        {
            var run = new Run();
            string name = Torches.Prefabs[kind < 0 ? RoadSettings.Torch : kind];
            GameObject prefab = name != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            Player player = Player.m_localPlayer;
            if (prefab == null || player == null)
            {
                run.Skipped = posts.Count;
                return run;
            }
            run.Prefab = name;

            // The spots are found first, so only torches that have a place are paid for.
            var spots = new List<Vector3>();
            foreach (RoadLine.Post post in posts)
            {
                if (Torches.FindSpot(post, Access.IsAdmin, out Vector3 spot)) spots.Add(spot);
                else run.Skipped++;
            }

            int count = spots.Count;
            // The same rule as a build's: «Оплата построек», and never with the cheat on.
            if (count > 0 && Rules.PaysForBuilds && !player.NoCostCheat())
            {
                Stock stock = Stock.Of(player);
                count = Math.Min(count, Affords(name, stock));
                run.Unpaid = spots.Count - count;
                var bill = new Bill();
                bill.Add(name, count);
                run.Receipt = bill.Take(stock);
                run.Paid = true;
            }

            float lift = Footing.PivotAboveBase(prefab);
            long creator = player.GetPlayerID();
            var platform = Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID;
            for (int i = 0; i < count; i++)
            {
                GameObject torch = Torches.Put(prefab, spots[i], lift, true, RoadSettings.ForeverOn, RoadSettings.SolidOn);
                torch.GetComponent<Piece>()?.SetCreator(creator, platform);
                ZNetView view = torch.GetComponent<ZNetView>();
                // Only a torch with a valid view can be found again by the undo.
                if (view != null && view.IsValid()) run.Made.Add(view.GetZDO().m_uid);
                run.Placed++;
            }
            return run;
        }

        // How many torches the stock covers, the scarcest item deciding.
        private static int Affords(string prefab, Stock stock)
        {
            var one = new Bill();
            one.Add(prefab);
            // A torch that costs nothing is covered without end.
            int most = int.MaxValue;
            foreach (KeyValuePair<ItemDrop, int> item in one.Items())
                most = Math.Min(most, stock.Count(item.Key.m_itemData.m_shared.m_name) / item.Value);
            return most;
        }
    }
}
