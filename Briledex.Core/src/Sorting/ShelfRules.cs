/*
 * Settles a built-in shelf number from an item's name key, or from its broad type when the name
 * settles nothing. Known checks the mead name patterns first, then a table built once from the
 * per-shelf key arrays, and returns -1 when neither matches. ShelfOf calls Known before its
 * raw-produce check and uses ByKind as the last fallback. ByKey is declared after the arrays
 * because static fields initialize in textual order, and Table reads them.
 */
using System;
using System.Collections.Generic;

namespace Briledex.Core.Sorting;

// Where kinds of supplies rest, settled from what an item is and what it is called. Meads
// are known by their name, a few lists of item keys have shelves of their own, and
// everything else falls to the shelf of its type.
internal static class ShelfRules
{
    /// <summary>
    /// These are the broad item classes that ShelfOf maps game item types into.
    /// </summary>
    internal enum Kind
    {
        /// <summary>
        /// Other is the first member and so the value 0, which means default(Kind) lands on Misc.
        /// </summary>
        Other, Material, Food, Weapon, Armour, Tool, Trophy,
    }

    // The shelf a kind of item goes on when nothing names it.
    internal static int ByKind(Kind kind)
    {
        // Each member has a shelf, and Other or any out-of-range cast value falls to Misc, so
        // ByKind never returns -1.
        return kind switch
        {
            Kind.Material => Shelves.Materials,
            Kind.Food => Shelves.Food,
            Kind.Weapon => Shelves.Weapons,
            Kind.Armour => Shelves.Armour,
            Kind.Tool => Shelves.Tools,
            Kind.Trophy => Shelves.Trophies,
            _ => Shelves.Misc,
        };
    }

    /// <summary>
    /// Returns a built-in shelf number, or -1 when the name alone does not settle the shelf; a null
    /// or empty key is -1.
    /// </summary>
    internal static int Known(string key)
    {
        // Guarding here keeps StartsWith and IndexOf from being called on null.
        if (string.IsNullOrEmpty(key))
            return -1;
        // A mead by its name: the game's mead prefix, or a wine base.
        if (key.StartsWith("$item_mead", StringComparison.Ordinal)
            || key.IndexOf("winebase", StringComparison.Ordinal) >= 0)
            return Shelves.Meads;
        // The lookup is ordinal and case-sensitive, so "$item_Coal" does not match "$item_coal"
        // and returns -1. The mead test above runs first, so a mead-like key listed in some array
        // would still go to Meads.
        return ByKey.TryGetValue(key, out var shelf) ? shelf : -1;
    }

    /// <summary>
    /// Builds the key-to-shelf map from the arrays. Put assigns with the indexer, so it overwrites:
    /// a key listed in two arrays keeps the shelf of the later Put call.
    /// </summary>
    private static Dictionary<string, int> Table()
    {
        // The ordinal comparer makes lookups exact byte-for-byte string matches, with no culture
        // or case folding.
        var table = new Dictionary<string, int>(StringComparer.Ordinal);
        void Put(int shelf, string[] keys)
        {
            foreach (var key in keys)
                table[key] = shelf;
        }

        // The order of these calls only matters for a key shared between arrays, because the last
        // call wins.
        Put(Shelves.Loot, LootKeys);
        Put(Shelves.Ore, OreKeys);
        Put(Shelves.Wood, WoodKeys);
        Put(Shelves.Seeds, SeedKeys);
        Put(Shelves.Hides, HideKeys);
        Put(Shelves.Valuables, ValuableKeys);
        Put(Shelves.Ingots, IngotKeys);
        Put(Shelves.Coal, CoalKeys);
        // Because Known runs before ShelfOf's raw-produce check, these keys reach Food even before
        // the cooking stations have been read.
        Put(Shelves.Food, FoodKeys);
        // Catapult loads join the Weapons shelf, the same shelf ByKind gives weapon-type items.
        Put(Shelves.Weapons, AmmoKeys);
        return table;
    }

    // Creature drops, filed among Loot.
    private static readonly string[] LootKeys =
    {
        "$item_chitin",
        "$item_carapace",
        "$item_entrails",
        "$item_guck",
        "$item_greydwarfeye",
        "$item_bonefragments",
        "$item_witheredbone",
        "$item_charredbone",
        "$item_freezegland",
        "$item_softtissue",
        "$item_serpentscale",
        "$item_wolffang",
        "$item_hardantler",
        "$item_queenbee",
        "$item_goblintotem",
        "$item_ymirremains",
        "$item_surtlingcore",
        "$item_ancientseed",
        "$item_wolfhairbundle",
        "$item_bloodbag",
        "$item_eyescream",
        "$item_dragontear",
        "$item_morgenheart",
        "$item_bonemawtooth",
        "$item_royaljelly",
        "$item_feathers",
        "$item_tar",
        "$item_bonemawscale",
        "$item_seekerqueen_drop",
        "$item_wolfclaw",
        "$item_elakinghairbundle",
        "$item_charredskull",
        "$item_celestialfeather",
        "$item_morgensinew",
        "$item_mandible",
        "$item_needle",
        "$item_bjornpaw",
        "$item_moosesinew",
        "$item_askbladder",
        "$item_moleclaws",
        "$item_bilebag",
        "$item_bloodclot",
        "$item_ooze",
        "$item_ooze_mork",
        "$item_ectoplasm",
        "$item_writhanroots",
        "$item_root",
        "$item_UndeadBjornRibcage",
        "$item_asksvincarrionribcage",
        "$item_asksvincarrionpelvic",
        "$item_asksvincarrionskull",
        "$item_asksvincarrionneck",
        "$item_frozenking_drop",
        "$item_fader_drop",
        "$item_yagluththing",
        "$item_hatefulblood",
    };

    // Produce, flour, feasts and spices, filed among Food.
    private static readonly string[] FoodKeys =
    {
        "$item_turnip",
        "$item_barley",
        "$item_barleyflour",
        "$item_oatflour",
        "$item_thistle",
        "$item_feastmeadows",
        "$item_feastblackforest",
        "$item_feastswamps",
        "$item_feastmountains",
        "$item_feastplains",
        "$item_feastoceans",
        "$item_feastmistlands",
        "$item_feastashlands",
        "$item_feastdeepnorth",
        "$item_spiceforests",
        "$item_spicemountains",
        "$item_spiceplains",
        "$item_spiceoceans",
        "$item_spicemistlands",
        "$item_spiceashlands",
        "$item_spicedeepnorth",
    };

    // Catapult loads, filed among Weapons.
    private static readonly string[] AmmoKeys =
    {
        "$item_catapult_ammo",
        "$item_catapult_bloodgold_ammo",
        "$item_catapult_training_ammo",
    };

    /// <summary>
    /// Scrap keys share the Ore shelf with the raw ores.
    /// </summary>
    private static readonly string[] OreKeys = { "$item_copperore", "$item_tinore", "$item_ironore", "$item_silverore", "$item_flametalore", "$item_flametalore_old", "$item_goldore", "$item_ironscrap", "$item_copperscrap", "$item_bronzescrap", "$item_blackmetalscrap" };

    /// <summary>
    /// These wood keys all resolve to shelf 9, Wood.
    /// </summary>
    private static readonly string[] WoodKeys = { "$item_wood", "$item_finewood", "$item_roundlog", "$item_elderbark", "$item_yggdrasilwood", "$item_blackwood", "$item_frostwood" };

    // Seeds and tree cones.
    private static readonly string[] SeedKeys =
    {
        "$item_carrotseeds",
        "$item_turnipseeds",
        "$item_onionseeds",
        "$item_kaleseeds",
        "$item_oatseeds",
        "$item_vineberryseeds",
        "$item_vinegreenseeds",
        "$item_beechseeds",
        "$item_birchseeds",
        "$item_fircone",
        "$item_fircone_big",
        "$item_pinecone",
        "$item_oakseeds",
        "$item_poteitrseeds",
    };

    // Animal skins and hides, leather and thread.
    private static readonly string[] HideKeys =
    {
        "$item_deerhide", "$item_trollhide", "$item_wolfpelt", "$item_loxpelt",
        "$item_scalehide", "$item_leatherscraps", "$item_leatherstraps", "$item_askhide",
        "$item_bjornhide", "$item_moosehide", "$item_sealhide",
        "$item_linenthread", "$item_nornthread",
    };

    // Smelter output.
    private static readonly string[] IngotKeys = { "$item_copper", "$item_tin", "$item_bronze", "$item_iron", "$item_silver", "$item_blackmetal", "$item_flametal", "$item_flametal_old", "$item_gold" };

    /// <summary>
    /// Coal alone goes to shelf 15, separate from Ore and Ingots.
    /// </summary>
    private static readonly string[] CoalKeys = { "$item_coal" };

    // Coins, gems and other valuables.
    private static readonly string[] ValuableKeys =
    {
        "$item_coins", "$item_ancientcoin", "$item_amber", "$item_amberpearl", "$item_ruby", "$item_silvernecklace", "$item_crownjewel", "$item_gemstone_blue", "$item_gemstone_green", "$item_gemstone_red", "$item_ancientgemstone_black", "$item_ancientgemstone_green", "$item_ancientgemstone_orange", "$item_ancientgemstone_purple",
    };

    // Built after the lists above, which it reads.
    private static readonly Dictionary<string, int> ByKey = Table();
}
