/*
 * Takes one randomly chosen worn garment off a targeted pawn and places it on a random walkable
 * cell within three cells. QueueCastingJob refuses an unclothed target with a message before any
 * job is made, and CanApplyOn repeats the clothing check. Activate then drops the garment, moves
 * it to the chosen cell and plays the flash effects before handing over to the base ability.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.Sound;

namespace MyPsycastMod
{
    /// <summary>
    /// Apparel Skip.
    /// Pick a pawn, then instantly skip a random item of their clothing
    /// off them onto a random cell nearby.
    /// </summary>
    public class AbilityApparelSkip : Psycast
    {
        private const int SkipRadius = 3;

        public AbilityApparelSkip(Pawn pawn) : base(pawn) { }

        public AbilityApparelSkip(Pawn pawn, AbilityDef def) : base(pawn, def) { }

        public override void QueueCastingJob(LocalTargetInfo target, LocalTargetInfo destination)
        {
            // A dead or downed caster queues nothing, and no message is shown.
            if (pawn.Dead || pawn.Downed) return;

            // Reject pawns without clothing at job queue time
            if (target.Thing is Pawn p && !HasApparel(p))
            {
                Messages.Message("MyMod_ApparelSkip_NoApparel".Translate(p.Named("PAWN")),
                    p, MessageTypeDefOf.RejectInput, false);
                return;
            }

            if (!CanApplyOn(target)) return;
            pawn.jobs.TryTakeOrderedJob(
                GetJob(target, destination),
                JobTag.NoTag);
        }

        public override bool Activate(LocalTargetInfo target, LocalTargetInfo dest)
        {
            if (target.Thing is not Pawn targetPawn) return false;

            List<Apparel> worn = targetPawn.apparel?.WornApparel;
            // Checked again at cast time because the target may have lost its clothing after the
            // job was queued; returning false skips base.Activate.
            if (worn == null || worn.Count == 0) return false;

            Apparel discarded = worn.RandomElement();

            // Random closewalk cell within SkipRadius for the discarded item
            IntVec3 origin = targetPawn.Position;
            Map map = targetPawn.Map;
            IntVec3 dropCell = CellFinder.RandomClosewalkCellNear(origin, map, SkipRadius);

            // Entry flash
            FleckMaker.Static(origin, map, FleckDefOf.PsycastSkipFlashEntry);
            SoundDefOf.Psycast_Skip_Entry.PlayOneShot(new TargetInfo(origin, map));

            // Drop the discarded item onto the random cell near the pawn
            if (targetPawn.apparel.TryDrop(discarded, out Apparel dropped, origin, false))
            {
                // TryDrop leaves the garment at the pawn's own cell, so it is despawned and
                // spawned again on dropCell to land at the random spot.
                if (dropped.Spawned) dropped.DeSpawn(DestroyMode.Vanish);
                GenSpawn.Spawn(dropped, dropCell, map, WipeMode.Vanish);

                // Exit flashes at drop cell
                FleckMaker.Static(dropCell, map, FleckDefOf.PsycastSkipInnerExit);
                FleckMaker.Static(dropCell, map, FleckDefOf.PsycastSkipOuterRingExit);
                SoundDefOf.Psycast_Skip_Exit.PlayOneShot(new TargetInfo(dropCell, map));
            }

            // base.Activate runs whether or not the drop succeeded.
            return base.Activate(target, dest);
        }

        public override bool CanApplyOn(LocalTargetInfo target)
        {
            if (!base.CanApplyOn(target)) return false;
            if (target.Thing is not Pawn p) return false;
            return HasApparel(p);
        }

        /// <summary>
        /// Requires a non-null apparel tracker with at least one worn item; both the queue-time
        /// message and CanApplyOn rely on it.
        /// </summary>
        private static bool HasApparel(Pawn p)
            => p.apparel != null && p.apparel.WornApparel.Count > 0;
    }
}
