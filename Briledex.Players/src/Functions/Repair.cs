/*
 * Repairs damaged building pieces and tops up fuel in fireplaces, smelters and cooking stations
 * around the local player. Run works out the radius, gathers pieces nearest first and, if any
 * piece needs work, puts a single price on the charge. After payment, Mend does the work, and the
 * payment is refunded when it changed nothing. Wants and Mend apply the same test, ward check
 * included, so the price is asked only when Mend would act. Fuel is either free or taken from the
 * inventory, and whatever the bag could not cover is totalled per item for the summary.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Briledex.Core.Net;
using Briledex.Core.Ui;
using UnityEngine;

namespace Briledex.Players.Functions
{
    /// <summary>
    /// 'Починка': repairs the pieces around the player within the limit and
    /// refuels fires, smelters and cooking stations, nearest first; fuel comes
    /// from the bag unless it is free. Pieces in others' wards are left alone.
    /// </summary>
    internal static class Repair
    {
        internal const string Digits = "0123456789";

        private const float DefaultRadius = 20f;
        private const float MaxRadius = 200f;

        /// <summary>
        /// Fuel costs items when the rule that applies says so (the admin's own setting for admins,
        /// the server rule for players), but never under the no-cost cheat.
        /// </summary>
        private static bool FuelPaid(Player player)
        {
            return (Briledex.Core.Access.IsAdmin ? Briledex.Core.Access.AdminPays : Rules.PlayersRepairPay) && !player.NoCostCheat();
        }

        /// <summary>
        /// The price line appears only for non-admins, and only when the price is positive.
        /// </summary>
        internal static string About()
        {
            string how = Briledex.Core.Access.IsAdmin
                ? (Briledex.Core.Access.AdminPays ? "Админ чинит даром, топливо — из сумки: " + Briledex.Core.Access.AdminPaysWhy : "Админу всё даром")
                : (Rules.PlayersRepairPay ? "Чинит даром, топливо — из сумки" : "Чинит и заправляет даром");
            int price = Limits.PriceRepair.Value;
            return "Чинит постройки и доливает топливо в факелы, костры и печи вокруг.\n" + how
                + (price > 0 && !Briledex.Core.Access.IsAdmin ? "\nНажатие — " + Words.Runes(price) + ", если есть что чинить или заправлять" : "");
        }

        internal static void Run(string typed)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            bool admin = Briledex.Core.Access.IsAdmin;
            bool held;
            // held reports that the typed radius was cut down to the cap.
            float reach = RadiusOf(typed, admin, out held);
            Vector3 origin = me.transform.position;
            List<Piece> near = new List<Piece>();
            Piece.GetAllPiecesInRadius(origin, reach, near);
            // Nearest first, so when the bag runs short, fuel goes to the closest fires and
            // stations.
            near.Sort((Piece a, Piece b) =>
                (a.transform.position - origin).sqrMagnitude.CompareTo(
                    (b.transform.position - origin).sqrMagnitude));
            Charge charge = new Charge("починка");
            bool paidFuel = FuelPaid(me);
            // One price per use, not per piece: the first piece needing work adds it, and the loop
            // stops.
            foreach (Piece piece in near)
            {
                if (Wants(piece, admin, paidFuel))
                {
                    charge.Add(Limits.PriceRepair, 1);
                    break;
                }
            }
            // The work runs only inside the payment callback; if Mend changes nothing, the payment
            // is refunded.
            Charges.Pay(charge, receipt =>
            {
                if (!Mend(near, reach, held)) Charges.Refund(receipt, charge.Label);
            }, null, false);
        }

        /// <summary>
        /// Applies the same test as Mend without changing anything. With paid fuel, fireplace room
        /// is floored to whole items: a fire with max 10 holding 9.4 has 0.6 room, which counts
        /// when fuel is free but becomes 0 when paid.
        /// </summary>
        private static bool Wants(Piece piece, bool admin, bool paidFuel)
        {
            if (piece == null) return false;
            ZNetView zn = piece.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return false;
            WearNTear parts = piece.GetComponent<WearNTear>();
            Smelter smelter = piece.GetComponentInChildren<Smelter>();
            CookingStation cooking = piece.GetComponentInChildren<CookingStation>();
            float warm = FireRoom(piece.GetComponentInChildren<Fireplace>());
            if (paidFuel) warm = Mathf.Floor(warm);
            bool wanted = (parts != null && parts.GetHealthPercentage() < 1f)
                || warm > 0f
                || (smelter != null && smelter.m_fuelItem != null && Room(smelter, smelter.m_maxFuel) > 0)
                || (cooking != null && cooking.m_useFuel && cooking.m_fuelItem != null && Room(cooking, cooking.m_maxFuel) > 0);
            return wanted && (admin || PrivateArea.CheckAccess(piece.transform.position, 0f, false, false));
        }

        /// <summary>
        /// Skips pieces that need nothing and counts those inside others' wards as refused, except
        /// for admins. It then reports counts, shortages and whether the radius was capped. Returns
        /// true only if something was repaired or fuelled.
        /// </summary>
        private static bool Mend(List<Piece> near, float reach, bool held)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return false;
            bool admin = Briledex.Core.Access.IsAdmin;
            // A null bag means fuel is free; Pour and Take depend on this.
            Inventory bag = FuelPaid(me) ? me.GetInventory() : null;
            var short_of = new Dictionary<ItemDrop, int>();
            int mended = 0;
            int fuelled = 0;
            int refused = 0;
            foreach (Piece piece in near)
            {
                if (piece == null) continue;
                ZNetView zn = piece.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid()) continue;
                WearNTear parts = piece.GetComponent<WearNTear>();
                Fireplace fire = piece.GetComponentInChildren<Fireplace>();
                Smelter smelter = piece.GetComponentInChildren<Smelter>();
                CookingStation cooking = piece.GetComponentInChildren<CookingStation>();
                bool worn = parts != null && parts.GetHealthPercentage() < 1f;
                float warm = FireRoom(fire);
                if (bag != null) warm = Mathf.Floor(warm);
                int pour = smelter != null && smelter.m_fuelItem != null ? Room(smelter, smelter.m_maxFuel) : 0;
                int cook = cooking != null && cooking.m_useFuel && cooking.m_fuelItem != null ? Room(cooking, cooking.m_maxFuel) : 0;
                if (!worn && warm <= 0f && pour == 0 && cook == 0) continue;
                if (!admin && !PrivateArea.CheckAccess(piece.transform.position, 0f, false, false))
                {
                    refused++;
                    continue;
                }
                // Takes ownership of the piece's network object before repairing or fuelling it.
                if (!zn.IsOwner()) zn.ClaimOwnership();
                if (worn && parts.Repair()) mended++;
                bool poured = false;
                // A piece counts once as fuelled, even if several of its parts took fuel.
                if (warm > 0f) poured |= Pour(fire, warm, bag, short_of);
                if (pour > 0) poured |= Pour(smelter, smelter.m_fuelItem, pour, bag, short_of);
                if (cook > 0) poured |= Pour(cooking, cooking.m_fuelItem, cook, bag, short_of);
                if (poured) fuelled++;
            }

            StringBuilder sb = new StringBuilder();
            // When nothing was done, the wording depends on whether any fuel was lacking.
            if (mended == 0 && fuelled == 0)
                sb.Append(short_of.Count > 0 ? "Всё целое" : "Всё целое и заправлено");
            else
                sb.Append("Починено: ").Append(mended).Append(" · заправлено: ").Append(fuelled);
            List<string> bits = new List<string>();
            List<string> logged = new List<string>();
            foreach (KeyValuePair<ItemDrop, int> missing in short_of)
            {
                bits.Add(Title(missing.Key) + " " + missing.Value.ToString());
                logged.Add(missing.Key.name + " " + missing.Value.ToString());
            }
            if (bits.Count > 0) sb.Append("\nНе хватило: ").Append(string.Join(", ", bits));
            if (refused > 0) sb.Append("\nВ чужих оберегах не тронуто: ").Append(refused);
            if (held) sb.Append("\nИгрокам — не дальше ").Append(Metres(reach));
            Plugin.Log.LogInfo("Repair within " + Metres(reach) + ": " + mended.ToString() + " mended, " + fuelled.ToString() + " fuelled, " + refused.ToString() + " in others' wards, fuel " + (bag != null ? "from the bag" : "free") + (logged.Count > 0 ? ", short of " + string.Join(", ", logged) : "") + ".");
            Notice.Say(sb.ToString());
            return mended > 0 || fuelled > 0;
        }

        /// <summary>
        /// Free space in the fire: its max minus the fuel stored in its ZDO, possibly fractional.
        /// Returns 0 for infinite-fuel fires and for fires without a fuel item.
        /// </summary>
        private static float FireRoom(Fireplace fire)
        {
            if (fire == null || fire.m_infiniteFuel || fire.m_fuelItem == null) return 0f;
            ZDO zdo = RecordOf(fire);
            if (zdo == null) return 0f;
            return fire.m_maxFuel - zdo.GetFloat(ZDOVars.s_fuel, 0f);
        }

        /// <summary>
        /// Whole units of free fuel space, never negative: max 20 with 17.5 stored gives 2.
        /// </summary>
        private static int Room(Component station, int most)
        {
            ZDO zdo = RecordOf(station);
            if (zdo == null) return 0;
            return Mathf.Max(0, Mathf.FloorToInt(most - zdo.GetFloat(ZDOVars.s_fuel, 0f)));
        }

        private static ZDO RecordOf(Component part)
        {
            ZNetView view = ViewOf(part);
            if (view == null || !view.IsValid()) return null;
            return view.GetZDO();
        }

        /// <summary>
        /// Free fuel adds the exact fractional room; paid fuel adds only as many units as whole
        /// items were taken.
        /// </summary>
        private static bool Pour(Fireplace fire, float room, Inventory bag, Dictionary<ItemDrop, int> short_of)
        {
            if (bag == null)
            {
                fire.AddFuel(room);
                return true;
            }
            int took = Take(bag, fire.m_fuelItem, Mathf.FloorToInt(room), short_of);
            if (took > 0) fire.AddFuel(took);
            return took > 0;
        }

        /// <summary>
        /// Adds fuel by sending one RPC_AddFuel per unit, so pouring 3 sends three calls.
        /// </summary>
        private static bool Pour(Component station, ItemDrop fuel, int room, Inventory bag, Dictionary<ItemDrop, int> short_of)
        {
            ZNetView view = ViewOf(station);
            if (view == null) return false;
            int took = bag == null ? room : Take(bag, fuel, room, short_of);
            for (int i = 0; i < took; i++) view.InvokeRPC("RPC_AddFuel", System.Array.Empty<object>());
            return took > 0;
        }

        /// <summary>
        /// Takes up to want items by shared name and adds any deficit to short_of, totalled across
        /// pieces: wanting 5 with 3 in the bag takes 3 and records 2.
        /// </summary>
        private static int Take(Inventory bag, ItemDrop item, int want, Dictionary<ItemDrop, int> short_of)
        {
            if (want <= 0) return 0;
            string name = item.m_itemData.m_shared.m_name;
            int took = Mathf.Min(bag.CountItems(name, -1, true), want);
            if (took > 0) bag.RemoveItem(name, took, -1, true);
            if (took < want)
            {
                int had;
                short_of.TryGetValue(item, out had);
                short_of[item] = had + want - took;
            }
            return took;
        }

        /// <summary>
        /// Prefers a view on the component itself and otherwise uses the nearest parent's, since
        /// fuel parts are found on child objects.
        /// </summary>
        private static ZNetView ViewOf(Component part)
        {
            ZNetView view = part.GetComponent<ZNetView>();
            return view != null ? view : part.GetComponentInParent<ZNetView>();
        }

        /// <summary>
        /// The cap is MaxRadius for admins and the server limit for everyone else. Only plain
        /// digits parse; empty text, anything else or a value below 1 gives the default, which is
        /// itself capped. With cap 50, "500" gives 50 and sets held, and empty text gives 20.
        /// </summary>
        private static float RadiusOf(string typed, bool admin, out bool held)
        {
            float cap = admin ? MaxRadius : Limits.Repair.Value;
            held = false;
            int asked;
            if (!int.TryParse((typed ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out asked) || asked < 1)
                return Mathf.Min(DefaultRadius, cap);
            held = asked > cap;
            return Mathf.Min(asked, cap);
        }

        private static string Metres(float radius)
        {
            return Mathf.RoundToInt(radius).ToString() + " м";
        }

        /// <summary>
        /// Returns the localized item name, or the raw token when localization is not available.
        /// </summary>
        private static string Title(ItemDrop item)
        {
            string name = item.m_itemData.m_shared.m_name;
            if (Localization.instance == null) return name;
            return Localization.instance.Localize(name);
        }
    }
}
