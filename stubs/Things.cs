// Stands in for the game: things, their comps, making, spawning, placing and damaging them.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
    public enum DestroyMode { Vanish, KillFinalize }
    public enum WipeMode { Vanish }
    public enum ThingPlaceMode { Near }
    public enum ThingCategory { Item, Building, Plant, Pawn, Filth }
    public enum Traversability { Standable, PassThroughOnly, Impassable }

    public class Thing
    {
        public ThingDef def;
        public int stackCount = 1;
        public int HitPoints;
        public Rot4 Rotation;
        public bool Spawned, Destroyed;
        public Map Map;
        public readonly List<ThingComp> comps = new List<ThingComp>();
        private IntVec3 position;

        public IntVec3 Position
        {
            get => position;
            set
            {
                if (Spawned)
                {
                    List<Thing> newCell = value.GetThingList(Map);
                    position.GetThingList(Map).Remove(this);
                    newCell.Add(this);
                }
                position = value;
            }
        }

        public int MaxHitPoints => def.maxHitPoints;
        public virtual string LabelShortCap => char.ToUpper(def.label[0]) + def.label.Substring(1);

        public T TryGetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public void SpawnSetup(Map map, IntVec3 cell)
        {
            cell.GetThingList(map).Add(this);
            map.listerThings.AllThings.Add(this);
            Map = map;
            position = cell;
            Spawned = true;
        }

        public void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            position.GetThingList(Map).Remove(this);
            Map.listerThings.AllThings.Remove(this);
            Map = null;
            Spawned = false;
        }

        public void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Spawned) DeSpawn(mode);
            Destroyed = true;
        }

        /// <summary>
        /// The game routes damage through damage workers, armor and other hooks; this stub only
        /// subtracts the rounded amount and destroys the thing at zero hit points or below.
        /// </summary>
        public virtual void TakeDamage(DamageInfo dinfo)
        {
            HitPoints -= (int)Math.Round(dinfo.Amount);
            if (HitPoints <= 0) Destroy(DestroyMode.KillFinalize);
        }
    }

    public class ThingWithComps : Thing { }
    public class Apparel : ThingWithComps { public bool WornByCorpse; }
    public class Plant : ThingWithComps { public float Growth = 1f; }
    public class Building : ThingWithComps { }
    public class Blueprint : ThingWithComps { }
    public class Frame : ThingWithComps { }

    public class ThingComp { }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.HitPoints = def.maxHitPoints;
            foreach (Type comp in def.comps)
                thing.comps.Add((ThingComp)Activator.CreateInstance(comp));
            return thing;
        }
    }

    public static class GenSpawn
    {
        // Without a rotation the thing is spawned facing north.
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish)
            => Spawn(newThing, loc, map, default, wipeMode);

        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, Rot4 rot, WipeMode wipeMode = WipeMode.Vanish)
        {
            newThing.Rotation = rot;
            newThing.SpawnSetup(map, loc);
            return newThing;
        }
    }

    public static class GenPlace
    {
        // The cell itself when it holds no item, else the nearest walkable cell that holds none.
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            // The mode is ignored, and unlike the game, which can merge the thing into a matching
            // stack already on a cell, this stub never stacks and skips every cell that holds an
            // item.
            IntVec3[] free = map.AllCells
                .Where(c => c.Walkable(map) && !c.GetThingList(map).Any(t => t.def.category == ThingCategory.Item))
                .OrderBy(c => c.DistanceTo(center)).Take(1).ToArray();
            if (free.Length == 0) return false;
            GenSpawn.Spawn(thing, free[0], map);
            return true;
        }
    }

    public struct DamageInfo
    {
        public DamageDef Def;
        public float Amount, ArmorPenetrationInt;
        public Thing Instigator;
        public BodyPartRecord HitPart;
        public bool AllowDamagePropagation;

        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, Thing instigator = null, BodyPartRecord hitPart = null)
        {
            Def = def;
            Amount = amount;
            ArmorPenetrationInt = armorPenetration;
            Instigator = instigator;
            HitPart = hitPart;
            AllowDamagePropagation = true;
        }

        public void SetAllowDamagePropagation(bool val) => AllowDamagePropagation = val;
    }
}

namespace RimWorld
{
    public enum QualityCategory { Awful, Poor, Normal, Good, Excellent, Masterwork, Legendary }
    public enum ArtGenerationContext { Outsider, Colony }

    public class CompQuality : Verse.ThingComp
    {
        public QualityCategory Quality = QualityCategory.Normal;
        /// <summary>
        /// The source argument is ignored here, while the game also passes it on to initialize art
        /// when the thing has any.
        /// </summary>
        public void SetQuality(QualityCategory q, ArtGenerationContext source) => Quality = q;
    }

    public class CompSpawner : Verse.ThingComp { }
    public class CompSelectProxy : Verse.ThingComp { }

    public static class QualityUtility
    {
        public static string GetLabel(this QualityCategory cat) => cat.ToString().ToLowerInvariant();
    }
}
