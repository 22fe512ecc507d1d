/*
 * Keeps a short undo history of ground changes and puts it back on request. Callers build a Step,
 * add each zone with its heights and optional paint as they were before, attach any pieces placed
 * with it, then Push; steps with no zones are dropped and only the newest Depth are kept. Before
 * taking a step back, steps recorded under another ZNet instance are discarded. Restore first
 * finds a loaded terrain compiler for every zone of the step and changes nothing if one is
 * missing; it then writes the heights and paint back, saves, refreshes, takes the pieces down with
 * an optional refund, removes the step and runs its Undone callback. It returns null on success or
 * the text to show.
 */
using System;
using System.Collections.Generic;
using Briledex.Core.Terrain;
using Briledex.Core.Ui;
using BepInEx.Logging;
using UnityEngine;

namespace Briledex.Players.Terrain
{
    /// <summary>
    /// Puts ground back the way it was. Keeps the last five steps of this
    /// world, with the heights and paint each zone had before; taking one
    /// back also removes the pieces put down with it and refunds them.
    /// </summary>
    internal static class GroundUndo
    {
        /// <summary>
        /// With this many steps kept, the sixth Push removes the oldest.
        /// </summary>
        const int Depth = 5;

        /// <summary>
        /// Oldest first; the step to take back is always at the end.
        /// </summary>
        static readonly List<Step> Steps = new List<Step>();

        internal sealed class Step
        {
            internal readonly String Label;
            internal readonly Vector3 Centre;
            internal readonly Single Reach;
            /// <summary>
            /// Set from ZNet.instance when the step is made; steps whose instance is not the
            /// current one are thrown away before any undo.
            /// </summary>
            internal readonly ZNet World = ZNet.instance;
            /// <summary>
            /// Zones, Befores and Paints run in parallel: index i of each describes the same zone,
            /// and Add keeps the three lists the same length.
            /// </summary>
            internal readonly List<Vector2s> Zones = new List<Vector2s>();
            internal readonly List<Pad.Before> Befores = new List<Pad.Before>();
            internal readonly List<RoadPaint.Before> Paints = new List<RoadPaint.Before>();
            /// <summary>
            /// Network ids of pieces placed with this step, taken down when it is undone.
            /// </summary>
            internal readonly List<ZDOID> Pieces = new List<ZDOID>();
            /// <summary>What the pieces were built from, for the refund.</summary>
            internal String PiecesPrefab;
            internal Boolean PiecesPaid;
            /// <summary>Which charges the pieces were installed under.</summary>
            internal Building.Receipt PiecesReceipt;
            /// <summary>Run once the step has been taken back.</summary>
            internal Action Undone;

            internal Step(String label, Vector3 centre, Single reach)
            {
                Label = label;
                Centre = centre;
                Reach = reach;
            }

            internal void Add(Vector2s zone, Pad.Before before)
            {
                Add(zone, before, null);
            }

            internal void Add(Vector2s zone, Pad.Before heights, RoadPaint.Before paint)
            {
                Zones.Add(zone);
                // A null height record becomes an empty one, which Restore treats as a zone with
                // no heights to write back.
                Befores.Add(heights ?? new Pad.Before());
                // An empty paint record is stored as null, so Restore skips the paint for that
                // zone.
                Paints.Add(paint != null && paint.Count > 0 ? paint : null);
            }
        }

        internal static void Push(Step step)
        {
            // A step with no zones changed nothing and is not kept.
            if (step.Zones.Count == 0)
            {
                return;
            }

            Steps.Add(step);

            while (Steps.Count > Depth)
            {
                Steps.RemoveAt(0);
            }
        }

        internal static void TakeBack()
        {
            // Steps from an earlier session cannot be matched to the current ground, so they go
            // before anything is picked.
            Steps.RemoveAll(step => !ReferenceEquals(step.World, ZNet.instance));

            if (Steps.Count == 0)
            {
                Notice.Say("Откатывать нечего");
                return;
            }

            Step step = Steps[Steps.Count - 1];
            String said;

            // On success Restore returns null, and the notice becomes the step's label plus the
            // piece summary from TakeDown.
            Notice.Say(Restore(step, out said) ?? "Откат: " + step.Label + said);
        }

        /// <summary>Gives back this step and refuses unless it was the newest
        /// one standing.</summary>
        internal static String TakeBack(Step step)
        {
            Steps.RemoveAll(each => !ReferenceEquals(each.World, ZNet.instance));
            // Only the newest step may go back, since an older one would undo later changes made
            // over it; otherwise the player is pointed to the relief tab.
            return Steps.Count > 0 && ReferenceEquals(Steps[Steps.Count - 1], step)
                ? Restore(step, out _)
                : "Землю после неё уже меняли — откати её в «Рельефе»";
        }

        static String Restore(Step step, out String said)
        {
            said = "";

            if (!Ground.Ready)
            {
                return "Откат не сработает с этой версией игры — подробности в логе";
            }

            // Every compiler is found before any zone is touched, so a missing one returns with
            // the ground and the history unchanged.
            List<TerrainComp> compilers = new List<TerrainComp>(step.Zones.Count);

            foreach (Vector2s zone in step.Zones)
            {
                Vector3 at = ZoneSystem.GetZonePos(zone);
                TerrainComp compiler = TerrainComp.FindTerrainCompiler(at);

                if (compiler == null)
                {
                    // A heightmap without a compiler means the zone is still loading; with
                    // neither, the player is too far away and is told the distance.
                    return Heightmap.FindHeightmap(at) != null
                        ? "Земля там ещё прогружается — нажми через пару секунд"
                        : "Подойди ближе к тому месту: " + step.Label
                            + " — в " + Mathf.RoundToInt(Away(step)) + " м";
                }

                compilers.Add(compiler);
            }

            // compilers were built from Zones in the same order, so index i still matches
            // Befores[i] and Paints[i].
            for (Int32 i = 0; i < compilers.Count; i++)
            {
                if (step.Befores[i].Count > 0)
                {
                    Ground.Restore(compilers[i], step.Befores[i], step.Centre, step.Reach);
                }
                else
                {
                    // With no heights saved for this zone, it goes through Claim and Note over the
                    // step's centre and reach instead of Restore.
                    Ground.Claim(compilers[i]);
                    Ground.Note(compilers[i], step.Centre, step.Reach);
                }

                if (step.Paints[i] != null)
                {
                    RoadPaint.Restore(compilers[i], step.Paints[i]);
                }
            }

            // Each zone is saved only after all of them have been written.
            foreach (TerrainComp compiler in compilers)
            {
                Ground.Save(compiler);
            }

            Ground.Refresh(step.Centre, step.Reach);
            said = TakeDown(step);

            // Removed only after a successful restore; every early return above leaves the step in
            // place for another try.
            Steps.Remove(step);

            // Runs after the step has left the history.
            if (step.Undone != null)
            {
                step.Undone();
            }

            Plugin.Log.LogInfo("Took back " + step.Label + " at " + step.Centre + " in " + compilers.Count
                + " zones" + (step.Pieces.Count > 0 ? ", " + step.Pieces.Count + " pieces with it" : "")
                + "; " + Steps.Count + " steps left.");

            return null;
        }

        // Whatever was put down with the step comes up too.
        static String TakeDown(Step step)
        {
            // Without pieces, or without a scene to find them in, the summary suffix is empty.
            if (step.Pieces.Count == 0 || ZNetScene.instance == null)
            {
                return "";
            }

            Int32 destroyed = 0;

            foreach (ZDOID id in step.Pieces)
            {
                GameObject instance = ZNetScene.instance.FindInstance(id);
                ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;

                if (view == null || !view.IsValid())
                {
                    // Pieces that cannot be found or have an invalid view are not counted, so they
                    // are neither reported nor refunded.
                    continue; // already gone
                }

                view.ClaimOwnership(); // the holder may be standing on someone else's ground
                // The count covers only pieces really destroyed: with four placed and one already
                // gone, three are reported and refunded.
                ZNetScene.instance.Destroy(instance);
                destroyed++;
            }

            String said = ", факелов убрано: " + destroyed;
            Player player = Player.m_localPlayer;

            // A refund needs pieces paid for, at least one destroyed and a local player to receive
            // it.
            if (!step.PiecesPaid || destroyed == 0 || player == null)
            {
                return said;
            }

            Building.Bill bill = new Building.Bill();
            bill.Add(step.PiecesPrefab, destroyed);

            Boolean inChests;
            Boolean onTheGround;
            bill.Refund(player, step.PiecesReceipt, out inChests, out onTheGround);

            // Refund reports whether the materials went into chests, onto the ground or both, and
            // the suffix says so.
            return said + (inChests && onTheGround ? ", материалы — в сундуки и под ноги"
                : inChests ? ", материалы — в сундуки"
                : onTheGround ? ", материалы под ногами" : "");
        }

        static Single Away(Step step)
        {
            Player player = Player.m_localPlayer;

            if (player == null)
            {
                return 0;
            }

            Vector3 at = player.transform.position;

            // Only the horizontal distance counts; the height difference is ignored.
            return new Vector2(at.x - step.Centre.x, at.z - step.Centre.z).magnitude;
        }
    }
}
