/*
 * A Harmony postfix is installed at startup, alongside a psycast that acts on whichever plant,
 * stone chunk or building it hits. The postfix changes the result of
 * Verb_CastAbility.IsApplicableTo for three abilities in this mod, replacing a true result with
 * each ability's own target check. AbilityCleave resolves a clicked cell to a thing in priority
 * order: plant first, then chunk, then building. Activate branches the same way: plants are felled
 * for their growth-scaled yield, chunks become blocks on the spot, and buildings take blunt damage
 * scaled by the caster's psychic sensitivity.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace MyPsycastMod
{
    [StaticConstructorOnStartup]
    public static class MyPsycastModInit
    {
        static MyPsycastModInit()
        {
            // PatchAll applies every HarmonyPatch class in this assembly, including the postfix
            // below.
            new HarmonyLib.Harmony("com.mypsycastmod").PatchAll();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Verb_CastAbility), nameof(Verb_CastAbility.IsApplicableTo))]
    public static class Patch_VerbCastAbility_IsApplicableTo
    {
        public static void Postfix(Verb_CastAbility __instance, LocalTargetInfo target, ref bool __result)
        {
            // The postfix only narrows the result, so a target the game already rejected stays
            // rejected.
            if (!__result) return;

            // Patch AbilityPerfectSkip's custom IsApplicableTo to explicitly reject monolith attachments
            if (__instance.ability is AbilityPerfectSkip)
            {
                // A location-only target has no Thing to teleport, so it is refused.
                if (target.Thing == null) { __result = false; return; }
                // Core gate: never allow monolith attachments to be the targeted Thing
                if (AbilityPerfectSkip.IsMonolithAttachment(target.Thing)) { __result = false; return; }
                // Re-run our own validator with the targeted thing
                __result = AbilityPerfectSkip.IsValidTarget(target.Thing);
                return;
            }

            // Entropic Mend gets the same click-path validation as the targeter.
            if (__instance.ability is AbilityEntropicMend)
            {
                // The result is replaced outright by the static check, which does not look at the
                // caster's entropy.
                __result = AbilityEntropicMend.IsValidApparelTarget(target.Thing);
                return;
            }

            if (!(__instance.ability is AbilityCleave cleave)) return;

            // A bare cell click goes through the same priority lookup that Activate uses, so a
            // click is allowed when Activate would find something to act on.
            Thing thing = target.Thing ?? cleave.FindTargetAtCell(target.Cell, __instance.Caster.Map);
            __result = thing != null
                && !thing.Destroyed
                && (thing is Plant || thing is Building || AbilityCleave.IsStoneChunk(thing));
        }
    }

    /// <summary>
    /// Cleave.
    /// Click a plant: fells it, dropping its harvest yield scaled by growth.
    /// Click a Chunk_* thing: immediately returns butchered blocks without hauling.
    /// Click a building: damages it, scaled by psychic sensitivity.
    /// </summary>
    public class AbilityCleave : Psycast
    {
        /// <summary>
        /// This is the damage dealt to a building at psychic sensitivity 1; sensitivity 1.5, for
        /// example, gives 150 blunt damage.
        /// </summary>
        private const float BaseBuildingDamage = 100f;

        public AbilityCleave(Pawn pawn) : base(pawn) { }

        public AbilityCleave(Pawn pawn, AbilityDef def) : base(pawn, def) { }

        public override bool Activate(LocalTargetInfo target, LocalTargetInfo dest)
        {
            Thing thing = target.Thing ?? FindTargetAtCell(target.Cell, pawn.Map);
            if (thing == null || thing.Destroyed) return false;

            // Position and map are read before any branch destroys the thing, and they are used
            // for the effects and for the base call below.
            IntVec3 cell = thing.Position;
            Map map = thing.Map;
            float sensitivity = pawn.GetStatValue(StatDefOf.PsychicSensitivity);

            FleckMaker.Static(cell, map, FleckDefOf.PsycastAreaEffect);
            SoundDefOf.PsycastPsychicEffect.PlayOneShot(new TargetInfo(cell, map));

            // The plant and chunk tests come before the Building test, matching the lookup
            // priority in FindTargetAtCell.
            if (thing is Plant plant)
                FellPlant(plant);
            else if (IsStoneChunk(thing))
                ProcessStoneChunk(thing);
            else if (thing is Building building)
                DamageBuilding(building, sensitivity);

            // When the thing was destroyed, the base call gets the cell where it stood rather than
            // the destroyed reference.
            return base.Activate(thing.Destroyed ? new LocalTargetInfo(cell) : target, dest);
        }

        public override bool CanApplyOn(LocalTargetInfo target)
        {
            // pawn?.Map copes with a missing caster, and FindTargetAtCell returns null for a
            // null map.
            Thing thing = target.Thing ?? FindTargetAtCell(target.Cell, pawn?.Map);

            return thing != null
                && !thing.Destroyed
                && (thing is Plant || thing is Building || IsStoneChunk(thing));
        }

        /// <summary>
        /// The cell is scanned three times so that a plant wins over a chunk, and a chunk over a
        /// building, when several share the cell. It returns null for an invalid cell, a null map
        /// or a cell with nothing matching.
        /// </summary>
        public Thing FindTargetAtCell(IntVec3 cell, Map map)
        {
            if (!cell.IsValid || map == null) return null;

            foreach (Thing t in cell.GetThingList(map))
            {
                if (t is Plant plant && !plant.Destroyed && plant.def.plant != null)
                    return plant;
            }

            foreach (Thing t in cell.GetThingList(map))
                if (IsStoneChunk(t) && !t.Destroyed) return t;

            foreach (Thing t in cell.GetThingList(map))
            {
                if (t is Building building && !building.Destroyed)
                    return building;
            }

            return null;
        }

        // ── Static helpers ────────────────────────────────────────────────────────

        public static bool IsStoneChunk(Thing thing)
        {
            if (thing == null || thing.Destroyed) return false;
            // Plants, buildings and pawns are excluded up front so the name and category tests
            // below cannot claim them.
            if (thing is Plant || thing is Building || thing is Pawn) return false;

            // Name check — covers Chunk_Granite, Chunk_Limestone, Chunk_Sandstone,
            //               Chunk_Slate, Chunk_Marble, Chunk_Volcanic etc.
            string defName = thing.def.defName;
            if (defName.StartsWith("Chunk_") || defName.StartsWith("Chunk")) return true;

            // ThingCategory check
            if (thing.def.thingCategories != null)
            {
                // Chunk defs whose name does not begin with Chunk are caught here when any of
                // their categories is StoneChunks or Chunks.
                foreach (ThingCategoryDef cat in thing.def.thingCategories)
                    if (cat.defName == "StoneChunks" || cat.defName == "Chunks") return true;
            }

            return false;
        }

        // ── Private ───────────────────────────────────────────────────────────────

        private void FellPlant(Plant plant)
        {
            if (plant.def.plant?.harvestedThingDef == null)
            {
                plant.Destroy(DestroyMode.KillFinalize);
                return;
            }

            // Yield scales with growth and is rounded; for example, harvestYield 25 at Growth 0.6
            // gives 15.
            int yield = Mathf.RoundToInt(plant.def.plant.harvestYield * plant.Growth);

            // A young plant whose scaled yield rounds to 0 drops nothing but is still destroyed.
            if (yield > 0)
            {
                Thing harvest = ThingMaker.MakeThing(plant.def.plant.harvestedThingDef);
                harvest.stackCount = yield;
                GenPlace.TryPlaceThing(harvest, plant.Position, plant.Map, ThingPlaceMode.Near);
            }

            plant.Destroy(DestroyMode.KillFinalize);
        }

        private void ProcessStoneChunk(Thing chunk)
        {
            IntVec3 pos = chunk.Position;
            Map map = chunk.Map;
            List<ThingDefCountClass> products = chunk.def.butcherProducts;

            // The fallback applies only when the def lists no butcher products. For example,
            // Chunk_Granite gives the suffix Granite, which tries BlocksGranite and then
            // GraniteBlocks.
            ThingDef fallbackBlock = null;
            if (products == null || products.Count == 0)
            {
                string defName = chunk.def.defName;
                string suffix = defName.StartsWith("Chunk_") ? defName.Substring(6)
                              : defName.StartsWith("Chunk") ? defName.Substring(5)
                              : null;
                if (suffix != null)
                    fallbackBlock = DefDatabase<ThingDef>.GetNamed("Blocks" + suffix, false)
                                 ?? DefDatabase<ThingDef>.GetNamed(suffix + "Blocks", false);
            }

            // A chunk that yields nothing is kept.
            if ((products != null && products.Count > 0) || fallbackBlock != null)
                chunk.Destroy(DestroyMode.Vanish);

            if (products != null && products.Count > 0)
            {
                foreach (ThingDefCountClass entry in products)
                {
                    Thing block = ThingMaker.MakeThing(entry.thingDef);
                    block.stackCount = entry.count;
                    GenPlace.TryPlaceThing(block, pos, map, ThingPlaceMode.Near);
                }
            }
            else if (fallbackBlock != null)
            {
                Thing block = ThingMaker.MakeThing(fallbackBlock);
                // Without butcher products, the fallback always yields a fixed stack of 20 blocks.
                block.stackCount = 20;
                GenPlace.TryPlaceThing(block, pos, map, ThingPlaceMode.Near);
            }
            else
            {
                Log.Warning("[AbilityCleave] No blocks found for: " + chunk.def.defName);
            }
        }

        /// <summary>
        /// Blunt damage equals BaseBuildingDamage times sensitivity, with the caster as instigator,
        /// so sensitivity 0 deals no damage.
        /// </summary>
        private void DamageBuilding(Building building, float sensitivity)
        {
            building.TakeDamage(new DamageInfo(
                DamageDefOf.Blunt,
                BaseBuildingDamage * sensitivity,
                instigator: pawn));
        }
    }
}
