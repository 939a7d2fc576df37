// Stands in for the game: defs, the def database, the DefOf classes, and the game's own defs for
// this world (body, terrain, things), written in C#.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
    public class Def
    {
        public string defName, label, description;
        public override string ToString() => defName;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public ThingCategory category;
        public int maxHitPoints = 100;
        public bool selectable = true, mineable;
        public IntVec2 size = IntVec2.One;
        public Traversability passability;
        public PlantProperties plant;
        public BuildingProperties building;
        public List<ThingCategoryDef> thingCategories;
        public List<ThingDefCountClass> butcherProducts;
        public List<Type> comps = new List<Type>();
    }

    public class PlantProperties { public ThingDef harvestedThingDef; public float harvestYield; public bool treeLoversCareIfChopped; }
    public class BuildingProperties { public bool isNaturalRock; }
    public class ThingDefCountClass { public ThingDef thingDef; public int count; }
    public class ThingCategoryDef : Def { }
    public class TerrainDef : Def { public Traversability passability; public bool IsWater { get; set; } }
    public class StatDef : Def { public float defaultBaseValue = 1f; }
    public class DamageDef : Def { }
    public class FleckDef : Def { }
    public class SoundDef : Def { }
    public class MessageTypeDef : Def { }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> defs = new Dictionary<string, T>();

        public static void Add(T def) => defs[def.defName] = def;

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            if (defs.TryGetValue(defName, out T def)) return def;
            if (errorOnFail) Log.Error("No " + typeof(T).Name + " named " + defName);
            return null;
        }
    }

    public class BodyPartRecord { public string label; public BodyPartDepth depth; public float coverageAbs, hitPoints; }
    public enum BodyPartDepth { Undefined, Inside, Outside }

    /// <summary>The game's own defs for this world, registered when a mod is loaded.</summary>
    public static class GameDefs
    {
        public static readonly TerrainDef Soil = new TerrainDef { defName = "Soil" };

        /// <summary>
        /// A flat list of parts with their hit points stands in for the game's body def, which is a
        /// tree of parts.
        /// </summary>
        public static readonly List<BodyPartRecord> HumanBody = new[]
        {
            ("torso", BodyPartDepth.Outside, 0.4f, 40f), ("head", BodyPartDepth.Outside, 0.1f, 25f),
            ("arm", BodyPartDepth.Outside, 0.15f, 30f), ("leg", BodyPartDepth.Outside, 0.2f, 30f),
            ("heart", BodyPartDepth.Inside, 0.05f, 15f), ("lung", BodyPartDepth.Inside, 0.05f, 15f),
            ("stomach", BodyPartDepth.Inside, 0.05f, 20f),
        }.Select(p => new BodyPartRecord { label = p.Item1, depth = p.Item2, coverageAbs = p.Item3, hitPoints = p.Item4 }).ToList();

        public static void Register()
        {
            DefDatabase<TerrainDef>.Add(Soil);
            DefDatabase<TerrainDef>.Add(new TerrainDef { defName = "Water", IsWater = true });
            DefDatabase<TerrainDef>.Add(new TerrainDef { defName = "Chasm", passability = Traversability.Impassable });

            ThingDef wood = Item("WoodLog", "wood"), granite = Item("BlocksGranite", "granite blocks");
            Item("BlocksMarble", "marble blocks");
            Add("Human", "human", typeof(Pawn), ThingCategory.Pawn);
            Add("Apparel_Parka", "parka", typeof(Apparel), ThingCategory.Item).comps.Add(typeof(CompQuality));
            Add("Apparel_Belt", "belt", typeof(Apparel), ThingCategory.Item);
            Add("Plant_Tree", "tree", typeof(Plant), ThingCategory.Plant, Traversability.PassThroughOnly).plant =
                new PlantProperties { harvestedThingDef = wood, harvestYield = 25, treeLoversCareIfChopped = true };
            Add("Plant_Grass", "grass", typeof(Plant), ThingCategory.Plant).plant = new PlantProperties();
            Add("Chunk_Granite", "granite chunk", typeof(ThingWithComps), ThingCategory.Item, Traversability.PassThroughOnly)
                .butcherProducts = new List<ThingDefCountClass> { new ThingDefCountClass { thingDef = granite, count = 10 } };
            Add("Chunk_Marble", "marble chunk", typeof(ThingWithComps), ThingCategory.Item, Traversability.PassThroughOnly);
            Add("Chunk_Slag", "slag chunk", typeof(ThingWithComps), ThingCategory.Item, Traversability.PassThroughOnly);
            Add("Wall", "wall", typeof(Building), ThingCategory.Building, Traversability.Impassable).maxHitPoints = 300;
            ThingDef rock = Add("Granite", "granite", typeof(Building), ThingCategory.Building, Traversability.Impassable);
            rock.mineable = true;
            rock.building = new BuildingProperties { isNaturalRock = true };
            Add("Filth_Dirt", "dirt", typeof(ThingWithComps), ThingCategory.Filth);
            Add("Hive", "hive", typeof(Building), ThingCategory.Building).comps.Add(typeof(CompSpawner));
            Add("VoidMonolith", "void monolith", typeof(Building), ThingCategory.Building, Traversability.Impassable);
            Add("VoidMonolithAttachment", "monolith attachment", typeof(Building), ThingCategory.Building).comps.Add(typeof(CompSelectProxy));
        }

        private static ThingDef Item(string defName, string label) => Add(defName, label, typeof(ThingWithComps), ThingCategory.Item);

        private static ThingDef Add(string defName, string label, Type thingClass, ThingCategory category,
            Traversability passability = Traversability.Standable)
        {
            var def = new ThingDef { defName = defName, label = label, thingClass = thingClass, category = category, passability = passability };
            DefDatabase<ThingDef>.Add(def);
            return def;
        }
    }

    /// <summary>Each DefOf class names its defs by its field names.</summary>
    public static class DefOfHelper
    {
        public static void Fill(Type defOf)
        {
            foreach (var field in defOf.GetFields())
            {
                // Each field gets a new def named after it, not the DefDatabase def of that name
                // as in the game, so a DefOf def and a registered or loaded def with the same name
                // are different objects here.
                var def = (Def)Activator.CreateInstance(field.FieldType);
                def.defName = field.Name;
                def.label = field.Name.ToLowerInvariant();
                field.SetValue(null, def);
            }
        }
    }

    public struct LocalTargetInfo
    {
        public Thing Thing;
        private IntVec3 cell;
        public static readonly LocalTargetInfo Invalid = new LocalTargetInfo(IntVec3.Invalid);

        public LocalTargetInfo(Thing thing) { Thing = thing; cell = IntVec3.Invalid; }
        public LocalTargetInfo(IntVec3 cell) { Thing = null; this.cell = cell; }

        public IntVec3 Cell => Thing?.Position ?? cell;
        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo(thing);
        public static implicit operator LocalTargetInfo(IntVec3 cell) => new LocalTargetInfo(cell);
    }

    public struct TargetInfo
    {
        public Thing Thing;
        public IntVec3 Cell;
        public Map Map;

        public TargetInfo(IntVec3 cell, Map map, Thing thing = null) { Cell = cell; Map = map; Thing = thing; }
    }
}

namespace RimWorld
{
    using Verse;

    public static class StatDefOf { public static StatDef PsychicSensitivity, PsychicEntropyGain; static StatDefOf() => DefOfHelper.Fill(typeof(StatDefOf)); }
    public static class DamageDefOf { public static DamageDef Blunt, Cut; static DamageDefOf() => DefOfHelper.Fill(typeof(DamageDefOf)); }
    public static class MessageTypeDefOf { public static MessageTypeDef RejectInput, PositiveEvent; static MessageTypeDefOf() => DefOfHelper.Fill(typeof(MessageTypeDefOf)); }

    public static class FleckDefOf
    {
        public static FleckDef PsycastSkipFlashEntry, PsycastSkipInnerExit, PsycastSkipOuterRingExit, PsycastAreaEffect, HealingCross;
        static FleckDefOf() => DefOfHelper.Fill(typeof(FleckDefOf));
    }

    public static class SoundDefOf
    {
        public static SoundDef Psycast_Skip_Entry, Psycast_Skip_Exit, PsycastPsychicEffect, MechSerumUsed;
        static SoundDefOf() => DefOfHelper.Fill(typeof(SoundDefOf));
    }

    public class AbilityDef : Def
    {
        public Type abilityClass;
        public string iconPath;
        public VerbProperties verbProperties;
    }

    public class VerbProperties { public TargetingParameters targetParams; }

    public class TargetingParameters
    {
        public bool canTargetLocations, canTargetPawns, canTargetBuildings, canTargetItems, canTargetPlants;
        public Predicate<TargetInfo> validator;

        /// <summary>
        /// Only the kind flags and the validator are checked in this stub; the game's parameters
        /// hold many more conditions, such as whether the caster itself may be targeted.
        /// </summary>
        public bool CanTarget(TargetInfo target)
        {
            Thing thing = target.Thing;
            bool kind = thing == null ? canTargetLocations && target.Cell.IsValid
                : thing is Pawn ? canTargetPawns : thing is Building ? canTargetBuildings
                : thing is Plant ? canTargetPlants : canTargetItems;
            return kind && (validator == null || validator(target));
        }
    }
}
