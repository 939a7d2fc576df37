// Stands in for the game: abilities and their verb, jobs and the job step, the targeter and a
// player's click.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimWorld
{
    public class Ability
    {
        public Pawn pawn;
        public AbilityDef def;
        public Verb_CastAbility verb;

        public Ability(Pawn pawn) { this.pawn = pawn; verb = new Verb_CastAbility { ability = this }; }
        public Ability(Pawn pawn, AbilityDef def) : this(pawn) => this.def = def;

        public bool CanQueueCast => !pawn.Dead && !pawn.Downed;

        public Job GetJob(LocalTargetInfo target, LocalTargetInfo destination)
        {
            Job job = JobMaker.MakeJob(JobDefOf.CastAbilityOnThing, target, destination);
            job.ability = this;
            return job;
        }

        public virtual void QueueCastingJob(LocalTargetInfo target, LocalTargetInfo destination)
            => pawn.jobs.TryTakeOrderedJob(GetJob(target, destination), JobTag.Misc);

        /// <summary>
        /// The base Activate does nothing and reports success in this stub, unlike the game, whose
        /// base runs the ability's effect comps.
        /// </summary>
        public virtual bool Activate(LocalTargetInfo target, LocalTargetInfo dest) => true;
        public virtual bool CanApplyOn(LocalTargetInfo target) => true;
    }

    public class Psycast : Ability
    {
        public Psycast(Pawn pawn) : base(pawn) { }
        public Psycast(Pawn pawn, AbilityDef def) : base(pawn, def) { }
    }

    public class Verb_CastAbility
    {
        public Ability ability;
        public Pawn Caster => ability.pawn;

        // Kept out of line so that a Harmony patch takes effect.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool IsApplicableTo(LocalTargetInfo target)
            => ability.def.verbProperties.targetParams.CanTarget(new TargetInfo(target.Cell, Caster.Map, target.Thing));
    }

    public static class JobDefOf { public static JobDef Goto, CastAbilityOnThing; static JobDefOf() => DefOfHelper.Fill(typeof(JobDefOf)); }

    public class Targeter
    {
        private TargetingParameters targetParams;
        private Action<LocalTargetInfo> action;
        private Action actionWhenFinished;
        private Pawn caster;

        public bool IsTargeting => action != null;

        public void BeginTargeting(TargetingParameters targetParams, Action<LocalTargetInfo> action, Pawn caster = null,
            Action actionWhenFinished = null, Texture2D mouseAttachment = null, bool playSoundOnAction = true)
        {
            this.targetParams = targetParams;
            this.action = action;
            this.caster = caster;
            this.actionWhenFinished = actionWhenFinished;
        }

        /// <summary>A click that passes the parameters runs the action; any click then finishes.</summary>
        public bool Click(IntVec3 cell)
        {
            Action<LocalTargetInfo> act = action;
            Action finished = actionWhenFinished;
            action = null;
            actionWhenFinished = null;
            LocalTargetInfo target = PlayerInput.Resolve(targetParams, cell, caster.Map);
            bool accepted = targetParams.CanTarget(new TargetInfo(target.Cell, caster.Map, target.Thing));
            if (accepted) act(target);
            finished?.Invoke();
            return accepted;
        }
    }

    public static class PlayerInput
    {
        /// <summary>A player's click on a cell: the open targeter takes it, else it casts the ability.</summary>
        public static bool Click(Ability ability, IntVec3 cell)
        {
            if (Find.Targeter.IsTargeting) return Find.Targeter.Click(cell);
            LocalTargetInfo target = Resolve(ability.def.verbProperties.targetParams, cell, ability.pawn.Map);
            if (!ability.verb.IsApplicableTo(target)) return false;
            ability.QueueCastingJob(target, LocalTargetInfo.Invalid);
            return true;
        }

        /// <summary>The topmost thing on the cell that the parameters accept, else the cell.</summary>
        public static LocalTargetInfo Resolve(TargetingParameters targetParams, IntVec3 cell, Map map)
        {
            if (!cell.InBounds(map)) return cell;
            Thing thing = cell.GetThingList(map).AsEnumerable().Reverse()
                .FirstOrDefault(t => targetParams.CanTarget(new TargetInfo(cell, map, t)));
            return thing != null ? new LocalTargetInfo(thing) : cell;
        }
    }
}

namespace Verse.AI
{
    using RimWorld;

    public enum JobTag { NoTag, Misc }
    public enum LocomotionUrgency { Walk, Jog }
    public class JobDef : Def { }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA, targetB;
        public Ability ability;
        public LocomotionUrgency locomotionUrgency;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB = default)
            => new Job { def = def, targetA = targetA, targetB = targetB };
    }

    public class JobQueue : List<Job>
    {
        public void EnqueueFirst(Job job) => Insert(0, job);
    }

    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        public Job curJob;
        public readonly JobQueue jobQueue = new JobQueue();

        public Pawn_JobTracker(Pawn pawn) => this.pawn = pawn;

        public bool TryTakeOrderedJob(Job job, JobTag tag = JobTag.Misc)
        {
            jobQueue.Clear();
            curJob = job;
            return true;
        }

        /// <summary>The host's step: runs the current job, then each queued one.</summary>
        public void Step()
        {
            while (curJob != null || jobQueue.Count > 0)
            {
                if (curJob == null) { curJob = jobQueue[0]; jobQueue.RemoveAt(0); }
                Job job = curJob;
                if (job.def == JobDefOf.Goto)
                {
                    IntVec3 target = job.targetA.Cell;
                    pawn.Position = pawn.Map.AllCells.Where(c => c.DistanceTo(target) > 0 && c.DistanceTo(target) < 1.5f && c.Walkable(pawn.Map))
                        .OrderBy(c => c.DistanceTo(pawn.Position)).DefaultIfEmpty(pawn.Position).First();
                }
                else job.ability.Activate(job.targetA, job.targetB);
                if (curJob == job) curJob = null;
            }
        }
    }
}
