/*
 * Restores missing hit points on a spawned garment, paying one point of the caster's psychic
 * entropy per hit point and lowering the garment's quality by one step. GetRejectionReason holds
 * the checks and their messages: QueueCastingJob shows the message and stops, and CanApplyOn
 * treats any reason as a rejection. For clicks, the Harmony postfix uses IsValidApparelTarget,
 * which runs the same checks minus the entropy test. Activate repeats the key checks, then repairs
 * the garment, lowers its quality, clears the worn-by-corpse mark and reports the result.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.Sound;

namespace MyPsycastMod
{
    /// <summary>
    /// Entropic Mend.
    /// Repairs apparel hit points at the cost of degrading its quality by one step;
    /// every point repaired is added to the caster's psychic entropy.
    /// </summary>
    public class AbilityEntropicMend : Psycast
    {
        public AbilityEntropicMend(Pawn pawn) : base(pawn) { }
        public AbilityEntropicMend(Pawn pawn, AbilityDef def) : base(pawn, def) { }

        public override void QueueCastingJob(LocalTargetInfo target, LocalTargetInfo destination)
        {
            if (!CanQueueCast) return;

            string reason = GetRejectionReason(target.Thing);
            if (reason != null)
            {
                Messages.Message(reason, MessageTypeDefOf.RejectInput, false);
                return;
            }

            if (!CanApplyOn(target)) return;
            pawn.jobs.TryTakeOrderedJob(
                GetJob(target, destination),
                JobTag.NoTag);
        }

        public override bool Activate(LocalTargetInfo target, LocalTargetInfo dest)
        {
            if (target.Thing is not Apparel apparel) return false;

            CompQuality compQuality = apparel.TryGetComp<CompQuality>();
            if (compQuality == null) return false;

            int repairAmount = apparel.MaxHitPoints - apparel.HitPoints;
            float psychicEntropyAvailable = pawn.psychicEntropy.MaxEntropy - pawn.psychicEntropy.EntropyValue;
            // The repair is capped by free entropy, rounded down; for example, 40 missing hit
            // points with 25.7 entropy headroom gives a spend of 25.
            int spend = Mathf.Min(repairAmount, Mathf.FloorToInt(psychicEntropyAvailable));
            // Nothing changes when the item is at full hit points or less than one whole entropy
            // point is free.
            if (spend <= 0) return false;

            apparel.HitPoints = Mathf.Min(apparel.HitPoints + spend, apparel.MaxHitPoints);
            pawn.psychicEntropy.TryAddEntropy(spend, scale: false);

            QualityCategory oldQuality = compQuality.Quality;
            // Decrementing the enum moves to the next lower quality level; for example, Good
            // becomes Normal.
            QualityCategory newQuality = oldQuality - 1;
            compQuality.SetQuality(newQuality, ArtGenerationContext.Outsider);

            // The flag is kept so the success message can add the cleansed note.
            bool cleansed = apparel.WornByCorpse;
            if (cleansed)
                apparel.WornByCorpse = false;

            FleckMaker.Static(apparel.Position, apparel.Map, FleckDefOf.HealingCross);
            FleckMaker.Static(apparel.Position, apparel.Map, FleckDefOf.PsycastAreaEffect);
            SoundDefOf.PsycastPsychicEffect.PlayOneShot(new TargetInfo(apparel.Position, apparel.Map));

            if (pawn.ShouldSendNotificationAbout())
            {
                string message =
                    "MyMod_EntropicMend_Success".Translate(
                        apparel.LabelShortCap.Named("ITEM"),
                        spend.Named("AMOUNT"),
                        oldQuality.GetLabel().Named("OLDQUALITY"),
                        newQuality.GetLabel().Named("NEWQUALITY"));

                if (cleansed)
                    message += " " + "MyMod_EntropicMend_Cleansed".Translate();

                Messages.Message(message, apparel, MessageTypeDefOf.PositiveEvent);
            }

            return base.Activate(target, dest);
        }

        public override bool CanApplyOn(LocalTargetInfo target)
        {
            if (!base.CanApplyOn(target)) return false;
            // Any rejection reason, including full entropy, makes the target invalid.
            return GetRejectionReason(target.Thing) == null;
        }

        public static bool IsValidApparelTarget(Thing thing)
        {
            // The apparel must be spawned, so worn items fail here, and the checks run in the same
            // order as in GetRejectionReason.
            if (thing is not Apparel apparel || !apparel.Spawned) return false;

            CompQuality compQuality = apparel.TryGetComp<CompQuality>();
            if (compQuality == null) return false;
            if (compQuality.Quality == QualityCategory.Awful) return false; // can't go lower
            if (apparel.HitPoints >= apparel.MaxHitPoints) return false;

            return true;
        }
        private string GetRejectionReason(Thing thing)
        {
            if (thing is not Apparel apparel)
                return "MyMod_EntropicMend_NotApparel".Translate();
            if (!apparel.Spawned)
                return "MyMod_EntropicMend_IsWorn".Translate(apparel.LabelShortCap);

            CompQuality compQuality = apparel.TryGetComp<CompQuality>();
            if (compQuality == null)
                return "MyMod_EntropicMend_NoQuality".Translate(apparel.LabelShortCap);
            if (compQuality.Quality == QualityCategory.Awful)
                return "MyMod_EntropicMend_AwfulQuality".Translate(apparel.LabelShortCap);
            if (apparel.HitPoints >= apparel.MaxHitPoints)
                return "MyMod_EntropicMend_FullHP".Translate(apparel.LabelShortCap);

            // The entropy test is skipped when there is no caster, and less than one free point is
            // rejected because the spend is floored to whole points.
            if (pawn != null)
            {
                float psychicEntropyAvailable = pawn.psychicEntropy.MaxEntropy - pawn.psychicEntropy.EntropyValue;
                if (psychicEntropyAvailable < 1f)
                    return "MyMod_EntropicMend_FullEntropy".Translate();
            }

            return null;
        }
    }
}
