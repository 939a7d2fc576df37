/*
 * Cuts a targeted pawn several times on random outer body parts, with both the strike count and
 * the armor penetration proportional to the caster's psychic sensitivity. Each strike deals a
 * fixed 10 cut damage. A single effect flash and sound follow, and then the base activation runs.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace MyPsycastMod
{
    /// <summary>
    /// Dismantle.
    /// Strikes a pawn with cuts on its outer body parts.
    /// Strike count and armor penetration scale with psychic sensitivity.
    /// </summary>
    public class AbilityDismantle : Psycast
    {
        private const float BaseDamage      = 10f;
        private const float BaseArmorPen    = 0.10f;
        private const int   BaseStrikes     = 2;

        public AbilityDismantle(Pawn pawn) : base(pawn) { }
        public AbilityDismantle(Pawn pawn, AbilityDef def) : base(pawn, def) { }

        // ── Activate ─────────────────────────────────────────────────────────

        public override bool Activate(LocalTargetInfo target, LocalTargetInfo dest)
        {
            if (target.Thing is not Pawn targetPawn) return false;

            // Scale strikes + armor pen by pawn's psychic sensitivity
            float sensitivity = pawn.GetStatValue(StatDefOf.PsychicSensitivity);
            // The strike count is rounded, with a floor of one: sensitivity 1.6 gives 3.2, which
            // rounds to 3, and sensitivity 0.2 gives 0.4, which rounds to 0 and is raised to 1.
            int   strikes     = Mathf.Max(1, Mathf.RoundToInt(BaseStrikes * sensitivity));
            float armorPen    = BaseArmorPen * sensitivity;

            for (int i = 0; i < strikes; i++)
            {
                // Pick outer body parts weighted by coverage
                BodyPartRecord part = targetPawn.health.hediffSet
                    .GetNotMissingParts(depth: BodyPartDepth.Outside)
                    .RandomElementByWeight(p => p.coverageAbs);

                var dinfo = new DamageInfo(
                    DamageDefOf.Cut,
                    BaseDamage,
                    armorPenetration: armorPen,
                    instigator: pawn,
                    hitPart: part);

                // Disabling propagation keeps each hit's damage on the chosen part.
                dinfo.SetAllowDamagePropagation(false);
                targetPawn.TakeDamage(dinfo);
            }

            // Fire effect
            FleckMaker.Static(targetPawn.Position, targetPawn.Map, FleckDefOf.PsycastAreaEffect);
            SoundDefOf.PsycastPsychicEffect.PlayOneShot(new TargetInfo(targetPawn.Position, targetPawn.Map));

            return base.Activate(target, dest);
        }
    }
}
