/*
 * Adds a psycast that heals a pawn's worst health condition. QueueCastingJob first checks the
 * target. If the caster is within 1.5 cells, it takes the cast job at once. Otherwise it takes an
 * ordered jog-to-target job and puts the cast job at the front of the queue behind it. Activate
 * then heals the pawn, shows flecks, plays a sound, posts a message and passes on to the base
 * psycast.
 */
using Verse;
using RimWorld;
using Verse.AI;
using UnityEngine;
using Verse.Sound;
using HarmonyLib;

namespace MyPsycastMod
{
    // The custom psycast class
    public class AbilityPsychicHealing : Psycast
    {
        public AbilityPsychicHealing(Pawn pawn) : base(pawn)
        {
        }

        public AbilityPsychicHealing(Pawn pawn, AbilityDef def) : base(pawn, def)
        {
        }

        // Override the QueueCastingJob to use ordered jobs
        public override void QueueCastingJob(LocalTargetInfo target, LocalTargetInfo destination)
        {
            // Nothing is messaged or queued when the base psycast says no cast can be queued.
            if (!this.CanQueueCast)
                return;

            // A pawn with no worst health condition is refused here with a visible message.
            // CanApplyOn runs the same test but returns false silently.
            if (target.Thing is Pawn targetPawn && !HealthUtility.TryGetWorstHealthCondition(targetPawn, out _, out _))
            {
                Messages.Message("AbilityCannotCastNoHealableInjury".Translate(targetPawn.Named("PAWN")), targetPawn, MessageTypeDefOf.RejectInput, false);
                return;
            }

            if (!CanApplyOn(target))
                return;

            // DistanceTo is straight-line distance in cells, so 1.5 covers the caster's own cell
            // and all eight neighbours: (10,10) to (11,11) is about 1.41 and casts at once, while
            // (10,10) to (12,10) is 2 and walks first.
            if (pawn.Position.DistanceTo(target.Cell) <= 1.5f) // Adjust range as needed
            {
                // If the target is already in range, cast immediately
                this.pawn.jobs.TryTakeOrderedJob(this.GetJob(target, destination), JobTag.Misc);
            }
            else
            {
                // Create the job to cast the ability
                Job castJob = this.GetJob(target, destination);

                // Create a job to move towards the target
                Job goToTargetJob = JobMaker.MakeJob(JobDefOf.Goto, target.Thing != null ? target.Thing : target);
                goToTargetJob.locomotionUrgency = LocomotionUrgency.Jog; // Adjust urgency as needed

                // Issue the jobs as ordered jobs so they execute in sequence
                this.pawn.jobs.TryTakeOrderedJob(goToTargetJob, JobTag.Misc);
                // EnqueueFirst puts the cast job at the head of the queue, so it starts once the
                // goto job ends.
                this.pawn.jobs.jobQueue.EnqueueFirst(castJob);
            }
        }

        // Override the Activate method to perform the psychic healing effect
        public override bool Activate(LocalTargetInfo target, LocalTargetInfo dest)
        {
            // Ensure the target is a pawn
            if (target.Thing is Pawn targetPawn)
            {
                // Fix the worst health condition
                TaggedString worstInjuryInfo = HealthUtility.FixWorstHealthCondition(targetPawn);

                // Spawn some flecks to indicate the healing effect
                FleckMaker.Static(targetPawn.Position, targetPawn.Map, FleckDefOf.HealingCross, 1f);
                FleckMaker.Static(targetPawn.Position, targetPawn.Map, FleckDefOf.PsycastAreaEffect, 1f);
                FleckMaker.Static(pawn.Position, pawn.Map, FleckDefOf.PsycastAreaEffect, 1f);

                // Play a sound effect
                SoundDefOf.MechSerumUsed.PlayOneShot(new TargetInfo(targetPawn.Position, targetPawn.Map));

                // Send a message to the player
                if (targetPawn.ShouldSendNotificationAbout())
                {
                    // Shows the text returned by FixWorstHealthCondition.
                    Messages.Message(worstInjuryInfo, targetPawn, MessageTypeDefOf.PositiveEvent);
                }

                // The effects run first, and the base result is what the caller gets.
                return base.Activate(target, dest);
            }

            // Non-pawn targets get no effect and report failure.
            return false;
        }

        // Override CanApplyOn to add restrictions
        public override bool CanApplyOn(LocalTargetInfo target)
        {
            // Base restrictions are checked before the healing test.
            if (!base.CanApplyOn(target))
                return false;

            // Ensure the target is a pawn with a non-fine health condition
            if (target.Thing is Pawn targetPawn)
            {
                if (!HealthUtility.TryGetWorstHealthCondition(targetPawn, out _, out _))
                    return false;
            }
            else
            {
                // Only pawns can be targeted.
                return false;
            }

            return true;
        }
    }
}
