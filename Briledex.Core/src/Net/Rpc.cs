/*
 * Names remote calls with strings, each the constant's name prefixed with "Briledex_", and all of
 * them distinct. The names fall into groups such as AskRules and Rules, PutBuild and
 * PutBuildAnswer, Pay, PayAnswer and Refund, or LongRoad with its Stop, Undo and News calls.
 */
namespace Briledex.Core.Net;

internal static class Rpc
{
	/// <summary>
	/// These values are compared as exact strings, so changing one changes the call name on every
	/// side that uses this class, and a new constant needs a value not already in this list.
	/// </summary>
	internal const string AskRules = "Briledex_AskRules";
	internal const string Rules = "Briledex_Rules";
	internal const string SetRule = "Briledex_SetRule";
	internal const string PutBuild = "Briledex_PutBuild";
	internal const string PutBuildAnswer = "Briledex_PutBuildAnswer";
	internal const string AskBuilds = "Briledex_AskBuilds";
	internal const string Builds = "Briledex_Builds";
	internal const string GetBuild = "Briledex_GetBuild";
	internal const string BuildBody = "Briledex_BuildBody";
	internal const string EditBuild = "Briledex_EditBuild";
	internal const string EditBuildAnswer = "Briledex_EditBuildAnswer";
	internal const string BuildsChanged = "Briledex_BuildsChanged";
	internal const string AskBuild = "Briledex_AskBuild";
	internal const string BuildAnswer = "Briledex_BuildAnswer";
	internal const string AskRunes = "Briledex_AskRunes";
	internal const string Runes = "Briledex_Runes";
	internal const string Played = "Briledex_Played";
	internal const string Pay = "Briledex_Pay";
	internal const string PayAnswer = "Briledex_PayAnswer";
	internal const string Refund = "Briledex_Refund";
	internal const string AskWeather = "Briledex_AskWeather";
	internal const string Weather = "Briledex_Weather";
	internal const string SetWeather = "Briledex_SetWeather";
	internal const string AskWind = "Briledex_AskWind";
	internal const string Wind = "Briledex_Wind";
	internal const string SetWind = "Briledex_SetWind";
	internal const string SkipTime = "Briledex_SkipTime";
	internal const string SkipTimeAnswer = "Briledex_SkipTimeAnswer";
	internal const string AskZones = "Briledex_AskZones";
	internal const string Zones = "Briledex_Zones";
	internal const string PutZone = "Briledex_PutZone";
	internal const string DropZone = "Briledex_DropZone";
	internal const string InviteToZone = "Briledex_InviteToZone";
	internal const string StrikeFromZone = "Briledex_StrikeFromZone";
	internal const string ZoneAnswer = "Briledex_ZoneAnswer";
	internal const string LongRoad = "Briledex_LongRoad";
	internal const string LongRoadStop = "Briledex_LongRoadStop";
	internal const string LongRoadUndo = "Briledex_LongRoadUndo";
	internal const string LongRoadNews = "Briledex_LongRoadNews";
	internal const string RoadNet = "Briledex_RoadNet";
	internal const string RoadNetStop = "Briledex_RoadNetStop";
	internal const string RoadNetNews = "Briledex_RoadNetNews";
	internal const string AskLedger = "Briledex_AskLedger";
	internal const string Ledger = "Briledex_Ledger";
	internal const string GrantRunes = "Briledex_GrantRunes";
	internal const string GrantAnswer = "Briledex_GrantAnswer";
	internal const string RunesGranted = "Briledex_RunesGranted";
	internal const string AskShelves = "Briledex_AskShelves";
	internal const string Shelves = "Briledex_Shelves";
	internal const string AskMyStats = "Briledex_AskMyStats";
	internal const string MyStats = "Briledex_MyStats";
	internal const string AskStatsLedger = "Briledex_AskStatsLedger";
	internal const string StatsLedger = "Briledex_StatsLedger";
	internal const string SetStats = "Briledex_SetStats";
	internal const string SetStatsAnswer = "Briledex_SetStatsAnswer";
	internal const string AskPlaces = "Briledex_AskPlaces";
	internal const string Places = "Briledex_Places";
}
