// Stands in for the game: pawns with health, psychic entropy, stats, apparel, abilities and jobs.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public class Pawn : ThingWithComps
    {
        public string Name;
        public bool Dead, Downed;
        public readonly Pawn_HealthTracker health = new Pawn_HealthTracker();
        public readonly Pawn_ApparelTracker apparel;
        public readonly Pawn_JobTracker jobs;
        public readonly Pawn_PsychicEntropyTracker psychicEntropy;
        public readonly Dictionary<StatDef, float> stats = new Dictionary<StatDef, float>();
        public readonly List<Ability> abilities = new List<Ability>();

        public Pawn() { apparel = new Pawn_ApparelTracker(this); jobs = new Pawn_JobTracker(this); psychicEntropy = new Pawn_PsychicEntropyTracker(this); }

        public override string LabelShortCap => Name ?? base.LabelShortCap;
        /// <summary>
        /// Reads a set value or the stat's default, unlike the game, which computes the stat from
        /// base values and modifiers.
        /// </summary>
        public float GetStatValue(StatDef stat) => stats.TryGetValue(stat, out float value) ? value : stat.defaultBaseValue;
        public bool ShouldSendNotificationAbout() => Spawned;
        public void Notify_Teleported(bool endCurrentJob = true) { if (endCurrentJob) jobs.curJob = null; }

        /// <summary>The game gives a pawn an ability by creating the def's abilityClass with (Pawn, AbilityDef).</summary>
        public Ability GainAbility(AbilityDef def)
        {
            Ability ability = abilities.FirstOrDefault(a => a.def == def);
            if (ability == null) abilities.Add(ability = (Ability)Activator.CreateInstance(def.abilityClass, this, def));
            return ability;
        }

        /// <summary>
        /// Records the damage as one injury with the full amount as severity, on the torso when no
        /// part is given, unlike the game, which runs it through armor and the damage def's worker.
        /// </summary>
        public override void TakeDamage(DamageInfo dinfo)
            => health.hediffSet.hediffs.Add(new Hediff { label = dinfo.Def.label, Part = dinfo.HitPart ?? GameDefs.HumanBody[0], Severity = dinfo.Amount });
    }

    public class Pawn_HealthTracker { public readonly HediffSet hediffSet = new HediffSet(); }

    public class Hediff
    {
        public string label;
        public BodyPartRecord Part;
        public float Severity;
    }

    public class HediffSet
    {
        public readonly List<Hediff> hediffs = new List<Hediff>();

        // A part is missing once the injuries on it add up to its hit points.
        public IEnumerable<BodyPartRecord> GetNotMissingParts(BodyPartDepth depth = BodyPartDepth.Undefined)
            => GameDefs.HumanBody.Where(p => (depth == BodyPartDepth.Undefined || p.depth == depth)
                && hediffs.Where(h => h.Part == p).Sum(h => h.Severity) < p.hitPoints);
    }

    public class Pawn_ApparelTracker
    {
        private readonly Pawn pawn;
        public readonly List<Apparel> WornApparel = new List<Apparel>();

        public Pawn_ApparelTracker(Pawn pawn) => this.pawn = pawn;

        public bool TryDrop(Apparel ap, out Apparel resultingAp, IntVec3 pos, bool forbid = true)
        {
            resultingAp = ap;
            if (!WornApparel.Remove(ap)) return false;
            GenSpawn.Spawn(ap, pos, pawn.Map);
            return true;
        }
    }

    public class Pawn_PsychicEntropyTracker
    {
        private readonly Pawn pawn;
        public float EntropyValue, MaxEntropy = 30f;

        public Pawn_PsychicEntropyTracker(Pawn pawn) => this.pawn = pawn;

        // A scaled gain is multiplied by the pawn's entropy gain stat; a gain past the maximum
        // adds nothing and returns false unless overLimit allows it.
        public bool TryAddEntropy(float value, Thing source = null, bool scale = true, bool overLimit = false)
        {
            if (scale) value *= pawn.GetStatValue(StatDefOf.PsychicEntropyGain);
            if (!overLimit && EntropyValue + value > MaxEntropy) return false;
            EntropyValue += value;
            return true;
        }
    }
}

namespace RimWorld
{
    using Verse;

    public static class HealthUtility
    {
        /// <summary>The worst condition is the most severe one.</summary>
        public static bool TryGetWorstHealthCondition(Pawn pawn, out Hediff hediff, out BodyPartRecord part)
        {
            hediff = pawn.health.hediffSet.hediffs.OrderByDescending(h => h.Severity).FirstOrDefault();
            part = hediff?.Part;
            return hediff != null;
        }

        public static TaggedString FixWorstHealthCondition(Pawn pawn)
        {
            if (!TryGetWorstHealthCondition(pawn, out Hediff hediff, out BodyPartRecord part)) return null;
            pawn.health.hediffSet.hediffs.Remove(hediff);
            return pawn.LabelShortCap + "'s " + hediff.label + " on the " + part.label + " has been healed.";
        }
    }
}
