/*
 * Teleports a thing in two steps: the player picks a thing, then a destination cell, and the
 * caster is ordered to cast on that pair. The first pick is held in _storedTarget across the
 * targeter callback and is cleared on completion or cancel. IsValidTarget, used by CanApplyOn and
 * the Harmony postfix, excludes mineable rock, filth, spawners, unselectable things and monolith
 * attachments. When the thing moved is a VoidMonolith, Activate records each attachment's offset
 * first and respawns each one at the same offset from the new cell. If the main move throws, the
 * thing is put back at its origin.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.Sound;

namespace MyPsycastMod
{
    /// <summary>
    /// Perfect Skip.
    /// Teleports a selectable, non-mineable object to a chosen cell.
    /// </summary>
    public class AbilityPerfectSkip : Psycast
    {
        /// <summary>
        /// This field holds the first pick while the destination targeter is open, and the
        /// validator and both callbacks share it, so only one pick is tracked at a time.
        /// </summary>
        private Thing _storedTarget;

        public AbilityPerfectSkip(Pawn pawn) : base(pawn) { }
        public AbilityPerfectSkip(Pawn pawn, AbilityDef def) : base(pawn, def) { }

        // ── Monolith attachment detection ──────────────────────────────────────
        // Attachments are recognised by their CompSelectProxy.
        public static bool IsMonolithAttachment(Thing thing)
        {
            if (thing == null) return false;
            // Any thing that carries a CompSelectProxy counts as an attachment.
            return thing.TryGetComp<CompSelectProxy>() != null;
        }

        public static Thing ResolveTarget(Thing thing)
        {
            if (thing == null) return null;
            if (!IsMonolithAttachment(thing)) return thing;

            // This returns the first VoidMonolith listed on the map, not one tied to this
            // attachment; when none is found, the original thing is returned.
            foreach (Thing spawned in thing.Map.listerThings.ThingsOfDef(DefDatabase<ThingDef>.GetNamed("VoidMonolith", false)))
                return spawned;

            return thing;
        }

        public override void QueueCastingJob(LocalTargetInfo target, LocalTargetInfo destination)
        {
            if (!CanQueueCast) return;
            if (!CanApplyOn(target)) return;

            _storedTarget = target.Thing;

            // Only cells can be chosen as the destination, and each cell must be in bounds,
            // unfogged and pass CanFitAt for the stored thing's footprint.
            var dest = new TargetingParameters
            {
                canTargetLocations = true,
                canTargetPawns     = false,
                canTargetBuildings = false,
                canTargetItems     = false,
                validator = ti =>
                    ti.Cell.InBounds(pawn.Map)
                    && !ti.Cell.Fogged(pawn.Map)
                    && CanFitAt(_storedTarget, ti.Cell, pawn.Map)
            };

            // Pick the destination cell, then queue the cast
            Find.Targeter.BeginTargeting(
                dest,
                destTarget =>
                {
                    // The stored thing may have been destroyed while the player was choosing a
                    // cell, in which case the pick is dropped without a job.
                    if (_storedTarget == null || _storedTarget.Destroyed)
                    {
                        _storedTarget = null;
                        return;
                    }

                    pawn.jobs.TryTakeOrderedJob(
                        GetJob(new LocalTargetInfo(_storedTarget), destTarget),
                        JobTag.NoTag);
                    // The field is cleared after the job is queued so the next cast starts with no
                    // stored pick.
                    _storedTarget = null;
                },
                pawn,
                () => _storedTarget = null,
                ContentFinder<Texture2D>.Get(def.iconPath, false),
                true);
        }

        public override bool Activate(LocalTargetInfo target, LocalTargetInfo dest)
        {
            Thing thing = target.Thing;
            if (thing == null || thing.Destroyed) return false;

            IntVec3 originCell = thing.Position;
            IntVec3 newCell    = dest.Cell;
            Map     map        = thing.Map;

            // Capture attachments and their offsets from the monolith BEFORE teleporting.
            var attachments = new List<(Thing att, IntVec3 offset)>();
            // Offsets are recorded only when the moved thing is the monolith, and every thing on
            // the map with CompSelectProxy is treated as its attachment. For example, an
            // attachment at (12,5) with the monolith at (10,5) has offset (2,0) and lands two
            // cells east of the new cell.
            if (thing.def.defName == "VoidMonolith")
            {
                foreach (Thing att in map.listerThings.AllThings)
                {
                    if (att != thing && IsMonolithAttachment(att))
                        attachments.Add((att, att.Position - originCell));
                }
            }

            FleckMaker.Static(originCell, map, FleckDefOf.PsycastSkipFlashEntry);
            SoundDefOf.Psycast_Skip_Entry.PlayOneShot(new TargetInfo(originCell, map));

            try
            {
                // A pawn is moved by setting Position and sending the teleport notice, which ends
                // its current job; other things are despawned and spawned again.
                if (thing is Pawn teleportPawn)
                {
                    teleportPawn.Position = newCell;
                    teleportPawn.Notify_Teleported(endCurrentJob: true);
                }
                else
                {
                    thing.DeSpawn(DestroyMode.Vanish);
                    GenSpawn.Spawn(thing, newCell, map, thing.Rotation);
                }

                // If this is a monolith, spawn each attachment at its relative offset
                // from the new monolith position, preserving their formation.
                foreach (var (att, offset) in attachments)
                {
                    if (att == null || att.Destroyed) continue;
                    IntVec3 newAttCell = newCell + offset;
                    // An attachment whose new cell would fall off the map stays where it was.
                    if (!newAttCell.InBounds(map)) continue;
                    // Each attachment has its own try block, so one failure neither stops the
                    // others nor undoes the monolith move.
                    try
                    {
                        att.DeSpawn(DestroyMode.Vanish);
                        GenSpawn.Spawn(att, newAttCell, map, att.Rotation);
                    }
                    catch (Exception attEx)
                    {
                        Log.Error("[PerfectSkip] Failed to teleport attachment " + att.def.defName + ": " + attEx);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("[PerfectSkip] Failed to teleport " + thing.def.defName + ": " + ex);
                // A thing left despawned by a failed move is spawned back at its origin, and the
                // cast returns false without the base activation.
                if (!thing.Spawned) GenSpawn.Spawn(thing, originCell, map, thing.Rotation);
                return false;
            }
            
            FleckMaker.Static(newCell, map, FleckDefOf.PsycastSkipInnerExit);
            FleckMaker.Static(newCell, map, FleckDefOf.PsycastSkipOuterRingExit);
            SoundDefOf.Psycast_Skip_Exit.PlayOneShot(new TargetInfo(newCell, map));

            return base.Activate(target, dest);
        }

        public override bool CanApplyOn(LocalTargetInfo target)
        {
            if (!base.CanApplyOn(target)) return false;

            // First line of defense: reject monolith attachments early
            if (IsMonolithAttachment(target.Thing))
                return false;

            return IsValidTarget(target.Thing);
        }

        public static bool IsValidTarget(Thing thing)
        {
            if (thing == null) return false;
            if (thing.def.mineable) return false;
            if (thing.def.building?.isNaturalRock ?? false) return false;
            if (thing.def.category == ThingCategory.Filth) return false;
            if (thing.TryGetComp<CompSpawner>() != null) return false;
            if (!thing.def.selectable) return false;
            if (IsMonolithAttachment(thing)) return false;

            // A plant qualifies only if tree lovers care about it or it yields a harvest.
            if (thing.def.category == ThingCategory.Plant)
            {
                PlantProperties plant = thing.def.plant;
                if (plant == null) return false;
                return plant.treeLoversCareIfChopped || plant.harvestedThingDef != null;
            }

            return true;
        }

        private static bool CanFitAt(Thing thing, IntVec3 dest, Map map)
        {
            if (thing == null || !dest.InBounds(map)) return false;
            // A pawn only needs a walkable destination cell, while any other thing needs every
            // cell of its rotated footprint to pass the checks below.
            if (thing is Pawn) return dest.Walkable(map);

            CellRect footprint = GenAdj.OccupiedRect(dest, thing.Rotation, thing.def.size);
            foreach (IntVec3 cell in footprint)
            {
                if (!cell.InBounds(map)) return false;

                TerrainDef terrain = map.terrainGrid.TerrainAt(cell);
                if (terrain == null) return false;
                // Impassable or water terrain under any footprint cell rejects the destination.
                if (terrain.passability == Traversability.Impassable) return false;
                if (terrain.IsWater) return false;

                foreach (Thing existing in cell.GetThingList(map))
                {
                    // The thing itself is skipped, so a short move that overlaps its current
                    // footprint is allowed, and attachments are skipped as well.
                    if (existing == thing) continue;
                    if (IsMonolithAttachment(existing)) continue;
                    if (existing is Blueprint || existing is Frame) return false;

                    // A plant blocks only if tree lovers care about it, while any other thing
                    // blocks when its def is impassable.
                    if (existing is Plant plant)
                    {
                        if (plant.def.plant?.treeLoversCareIfChopped ?? false) return false;
                    }
                    else if (existing.def.passability == Traversability.Impassable)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
