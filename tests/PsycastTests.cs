// Each test loads the mod through the start's Session (the game's part), sets up a map with typed
// commands, clicks through the stand-in's click path and steps the caster's jobs.
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PsycastTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own Session.
    /// </summary>
    private readonly Session session = new Session();

    /// <summary>
    /// Messages.Received and Log.Lines are reached through their type and persist across tests, so
    /// they are cleared before each one; with parallel runs disabled, no other test writes to them,
    /// or to the static Find.Targeter, meanwhile.
    /// </summary>
    public PsycastTests()
    {
        Messages.Received.Clear();
        Log.Lines.Clear();
    }

    /// <summary>
    /// Commands run in the given order, so later lines can rely on pawns and things made by earlier
    /// ones.
    /// </summary>
    private void Run(params string[] lines) { foreach (string line in lines) session.Run(line); }
    private Pawn P(string name) => session.pawns[name];
    /// <summary>
    /// AllThings is in spawn order because SpawnSetup appends to it, and DeSpawn removes from it.
    /// </summary>
    private Thing[] Things(string defName) => session.map.listerThings.AllThings.Where(t => t.def.defName == defName).ToArray();
    private Ability Ability(string def, string caster) => P(caster).GainAbility(DefDatabase<AbilityDef>.GetNamed(def));
    /// <summary>
    /// Goes through the player's click path rather than queuing a job, so the ability's click-time
    /// checks run.
    /// </summary>
    private bool Click(string def, string caster, int x, int z) => PlayerInput.Click(Ability(def, caster), new IntVec3(x, 0, z));
    private static IntVec3 C(int x, int z) => new IntVec3(x, 0, z);

    [Fact]
    public void ApparelSkip_MovesOneGarmentWithinThreeCells()
    {
        // Bob wears two garments; afterwards exactly one is still worn, and the other is the only
        // Apparel spawned on the map, within three cells of 10,10.
        Run("pawn Ann 5 5", "pawn Bob 10 10", "wear Bob Apparel_Parka", "wear Bob Apparel_Belt", "cast ApparelSkip Ann 10,10");
        Assert.Single(P("Bob").apparel.WornApparel);
        Apparel skipped = session.map.listerThings.AllThings.OfType<Apparel>().Single();
        Assert.True(skipped.Position.DistanceTo(C(10, 10)) <= 3);
    }

    [Fact]
    public void ApparelSkip_RefusesAnUnclothedTargetWithAMessage_AndADownedCasterSilently()
    {
        Run("pawn Ann 5 5", "pawn Bob 10 10", "pawn Cid 12 12", "wear Cid Apparel_Parka", "pawn Dan 6 6 downed");
        // Both clicks are accepted even though neither cast goes ahead: Bob wears nothing and Dan
        // is downed, so neither caster gets a job.
        Assert.True(Click("ApparelSkip", "Ann", 10, 10));
        Assert.True(Click("ApparelSkip", "Dan", 12, 12));
        Assert.Null(P("Ann").jobs.curJob);
        Assert.Null(P("Dan").jobs.curJob);
        // Only the unclothed target gives a message; the downed caster is refused without one.
        Assert.Equal(new[] { "Bob wears no apparel to skip." }, Messages.Received);
    }

    [Fact]
    public void Cleave_FellsATreeForItsYieldRoundedFromGrowth()
    {
        Run("pawn Ann 5 5", "spawn Plant_Tree 3 3 growth=0.75", "cast Cleave Ann 3,3");
        Assert.Empty(Things("Plant_Tree"));
        // A tree at growth 0.75 must leave exactly one WoodLog stack of 19.
        Assert.Equal(19, Things("WoodLog").Single().stackCount);
    }

    [Fact]
    public void Cleave_FellsAYoungPlantThatYieldsNothing()
    {
        // At growth 0.01 the tree is still removed, but no WoodLog is spawned, not even a stack of
        // zero.
        Run("pawn Ann 5 5", "spawn Plant_Tree 3 3 growth=0.01", "cast Cleave Ann 3,3");
        Assert.Empty(Things("Plant_Tree"));
        Assert.Empty(Things("WoodLog"));
    }

    [Fact]
    public void Cleave_TurnsChunksIntoButcherProductsOrTwentyBlocks_AndWarnsWhenNeitherExists()
    {
        Run("pawn Ann 5 5", "spawn Chunk_Granite 2 2", "spawn Chunk_Marble 8 8", "spawn Chunk_Slag 12 12",
            "cast Cleave Ann 2,2", "cast Cleave Ann 8,8", "cast Cleave Ann 12,12");
        // Granite yields its butcher product, 10 blocks here, and marble the fallback of 20
        // blocks; slag has neither, so it stays and exactly one warning is logged.
        Assert.Equal(10, Things("BlocksGranite").Single().stackCount);
        Assert.Equal(20, Things("BlocksMarble").Single().stackCount);
        Assert.Single(Things("Chunk_Slag"));
        Assert.Equal("Warning: [AbilityCleave] No blocks found for: Chunk_Slag", Log.Lines.Single());
    }

    [Fact]
    public void Cleave_OnASharedCellTakesPlantThenChunkThenBuilding_ScaledBySensitivity()
    {
        // All three things share cell 3,3 and each cast takes one of them: the tree first, then
        // the marble chunk, and only the third cast reaches the wall.
        Run("pawn Ann 5 5 sensitivity=1.5", "spawn Wall 3 3", "spawn Chunk_Marble 3 3", "spawn Plant_Tree 3 3", "cast Cleave Ann 3,3");
        Assert.Empty(Things("Plant_Tree"));
        Assert.Single(Things("Chunk_Marble"));
        Run("cast Cleave Ann 3,3");
        Assert.Empty(Things("Chunk_Marble"));
        // The first two casts leave the wall untouched; the third, at sensitivity 1.5, takes 150
        // hit points off it.
        Assert.Equal(300, Things("Wall").Single().HitPoints);
        Run("cast Cleave Ann 3,3");
        Assert.Equal(150, Things("Wall").Single().HitPoints);
    }

    [Fact]
    public void Dismantle_CutsOnlyOutsidePartsAsOftenAsSensitivityGives()
    {
        // At sensitivity 5 Bob gets 10 cuts, each on an outside part and with severity 10.
        Run("pawn Ann 5 5 sensitivity=5", "pawn Bob 7 7", "cast Dismantle Ann 7,7");
        var cuts = P("Bob").health.hediffSet.hediffs;
        Assert.Equal(10, cuts.Count);
        Assert.All(cuts, h => Assert.Equal((BodyPartDepth.Outside, 10f, "cut"), (h.Part.depth, h.Severity, h.label)));
    }

    [Fact]
    public void Dismantle_StrikesOnceAtLowSensitivity()
    {
        // At sensitivity 0.2 Bob still gets exactly one hediff, not none.
        Run("pawn Ann 5 5 sensitivity=0.2", "pawn Bob 7 7", "cast Dismantle Ann 7,7");
        Assert.Single(P("Bob").health.hediffSet.hediffs);
    }

    [Fact]
    public void EntropicMend_RepairsByFreeEntropyFloored_LowersQuality_AndCleanses()
    {
        // Ann has 30 − 4.3 = 25.7 free entropy, floored to 25, so the parka goes from 40 to 65 hit
        // points and her entropy from 4.3 to 29.3; its quality drops one step, from good to
        // normal, and the corpse flag is cleared.
        Run("pawn Ann 5 5 entropy=4.3/30", "spawn Apparel_Parka 6 6 hp=40 quality=good corpse", "cast EntropicMend Ann 6,6");
        var parka = (Apparel)Things("Apparel_Parka").Single();
        Assert.Equal(65, parka.HitPoints);
        Assert.Equal(29.3f, P("Ann").psychicEntropy.EntropyValue, 3);
        Assert.Equal(QualityCategory.Normal, parka.TryGetComp<CompQuality>().Quality);
        Assert.False(parka.WornByCorpse);
        Assert.Equal("Parka regained 25 hit points; its quality fell from good to normal. It is no longer tainted by a corpse.",
            Messages.Received.Single());

        Run("pawn Bob 9 9");
        // With Bob's entropy gain stat set to 1.5 before the cast, his parka still gains 30 hit
        // points, from 50 to 80, and his entropy ends at 30.
        P("Bob").stats[StatDefOf.PsychicEntropyGain] = 1.5f;
        Run("spawn Apparel_Parka 10 10 hp=50", "cast EntropicMend Bob 10,10");
        // Index 1 is the second parka, because AllThings keeps spawn order.
        Assert.Equal(80, Things("Apparel_Parka")[1].HitPoints);
        Assert.Equal(30f, P("Bob").psychicEntropy.EntropyValue);
    }

    [Fact]
    public void EntropicMend_RefusesEachBadTargetWithItsMessage()
    {
        Run("pawn Ann 5 5", "pawn Bob 9 9", "wear Bob Apparel_Parka hp=50", "pawn Full 4 4 entropy=29.5/30",
            "spawn Chunk_Granite 1 1", "spawn Apparel_Belt 2 2 hp=50", "spawn Apparel_Parka 3 3 hp=50 quality=awful",
            "spawn Apparel_Parka 7 7", "spawn Apparel_Parka 8 8 hp=50");
        Ability mend = Ability("EntropicMend", "Ann");
        // Jobs are queued directly, so click validation is bypassed and each refusal comes from
        // the cast's own checks; the targets follow the order of the expected messages.
        foreach (Thing target in new[] { Things("Chunk_Granite")[0], P("Bob").apparel.WornApparel[0], Things("Apparel_Belt")[0],
                     session.map.things[session.map.Index(C(3, 3))][0], session.map.things[session.map.Index(C(7, 7))][0] })
            mend.QueueCastingJob(target, LocalTargetInfo.Invalid);
        // Full's entropy is 29.5 of 30, so the last refusal concerns the caster, not the damaged
        // parka at 8,8.
        Ability("EntropicMend", "Full").QueueCastingJob(session.map.things[session.map.Index(C(8, 8))][0], LocalTargetInfo.Invalid);
        Assert.Null(P("Ann").jobs.curJob);
        Assert.Null(P("Full").jobs.curJob);
        Assert.Equal(new[] { "Only apparel can be mended.", "Parka is being worn.", "Belt has no quality to spend.",
            "Parka is already of awful quality.", "Parka is not damaged.", "The caster's psychic entropy is full." }, Messages.Received);
    }

    [Fact]
    public void PerfectSkip_MovesAThingAndAPawnToTheChosenCells()
    {
        Run("pawn Ann 5 5", "pawn Bob 9 9", "spawn Wall 12 12");
        // Rotation 1 is horizontal, and the skip must keep it.
        Things("Wall")[0].Rotation = new Rot4 { AsInt = 1 };
        // Each cast names the target cell and then the destination: the wall goes to 3,3, and Bob
        // goes from 9,9 to 15,2.
        Run("cast PerfectSkip Ann 12,12 3,3", "cast PerfectSkip Ann 9,9 15,2");
        Assert.Equal(C(3, 3), Things("Wall").Single().Position);
        Assert.Equal(1, Things("Wall")[0].Rotation.AsInt);
        Assert.Equal(C(15, 2), P("Bob").Position);
        // Bob must also move between the cell lists, not only change his position; the Position
        // setter does this for spawned things.
        Assert.Contains(P("Bob"), C(15, 2).GetThingList(session.map));
    }

    [Fact]
    public void PerfectSkip_RefusesWaterImpassableTerrainAndImpassableThingsAsDestinations()
    {
        Run("pawn Ann 5 5", "spawn Chunk_Granite 12 12", "terrain Water 1 1", "terrain Chasm 2 2", "spawn Wall 3 3");
        foreach (int i in new[] { 1, 2, 3 })
        {
            // The target click starts targeting each time; the destination click on water, chasm
            // or wall is then refused.
            Assert.True(Click("PerfectSkip", "Ann", 12, 12));
            Assert.False(Find.Targeter.Click(C(i, i)));
        }
        // Stepping the caster's jobs shows that nothing was queued, since the chunk stays at
        // 12,12.
        P("Ann").jobs.Step();
        Assert.Equal(C(12, 12), Things("Chunk_Granite").Single().Position);
    }

    [Fact]
    public void PerfectSkip_RefusesRockFilthSpawnersAndAttachmentsAsTargets()
    {
        Run("pawn Ann 5 5", "spawn Granite 1 1", "spawn Filth_Dirt 2 2", "spawn Hive 3 3", "spawn VoidMonolithAttachment 4 4");
        // Rock, filth, a spawner and a monolith attachment are each refused at the first click, so
        // targeting never starts.
        foreach (int i in new[] { 1, 2, 3, 4 })
            Assert.False(Click("PerfectSkip", "Ann", i, i));
        Assert.False(Find.Targeter.IsTargeting);
    }

    [Fact]
    public void PerfectSkip_CarriesMonolithAttachmentsAtTheirOffsets_UnlessOffTheMap()
    {
        Run("pawn Ann 5 5", "spawn VoidMonolith 10 10", "spawn VoidMonolithAttachment 12 10", "spawn VoidMonolithAttachment 10 7");
        Thing[] attachments = Things("VoidMonolithAttachment");
        // An attachment resolves to its monolith, so targeting an attachment moves the monolith.
        Assert.Same(Things("VoidMonolith")[0], MyPsycastMod.AbilityPerfectSkip.ResolveTarget(attachments[0]));
        // Moving the monolith from 10,10 to 10,1 shifts each attachment by its offset: 12,10
        // becomes 12,1, but 10,7 would become 10,-2, off the map, so that attachment stays put.
        Run("cast PerfectSkip Ann 10,10 10,1");
        Assert.Equal(C(10, 1), Things("VoidMonolith")[0].Position);
        Assert.Equal(C(12, 1), attachments[0].Position);
        Assert.Equal(C(10, 7), attachments[1].Position);
    }

    [Fact]
    public void PerfectSkip_PutsTheThingBackWhenTheMoveFails()
    {
        Run("pawn Ann 5 5", "spawn Chunk_Granite 12 12");
        Thing chunk = Things("Chunk_Granite")[0];
        // Activate is called directly with destination 40,40, skipping the targeter; it returns
        // false, and the chunk must end up spawned at its old cell with exactly one error logged.
        Assert.False(Ability("PerfectSkip", "Ann").Activate(chunk, C(40, 40)));
        Assert.True(chunk.Spawned);
        Assert.Equal(C(12, 12), chunk.Position);
        Assert.StartsWith("Error: [PerfectSkip] Failed to teleport Chunk_Granite", Log.Lines.Single());
    }

    [Fact]
    public void PsychicHealing_HealsTheWorstConditionFirst_CastingAtOnceWhenAdjacent()
    {
        // The leg cut of 12 is healed before the torso cut of 5; Ann at 5,5 is about 1.41 cells
        // from Bob at 6,6, so she casts without moving.
        Run("pawn Ann 5 5", "pawn Bob 6 6", "injure Bob torso 5", "injure Bob leg 12", "cast PsychicHealing Ann 6,6");
        Assert.Equal("torso", P("Bob").health.hediffSet.hediffs.Single().Part.label);
        Assert.Equal(C(5, 5), P("Ann").Position);
        Assert.Equal("Bob's cut on the leg has been healed.", Messages.Received.Single());
    }

    [Fact]
    public void PsychicHealing_WalksToAFarTargetThenCasts()
    {
        Run("pawn Ann 5 5", "pawn Bob 7 5", "injure Bob leg 12", "cast PsychicHealing Ann 7,5");
        Assert.Empty(P("Bob").health.hediffSet.hediffs);
        // Bob is 2 cells away, so Ann has to walk until she is less than 1.5 cells from him before
        // she heals him.
        Assert.True(P("Ann").Position.DistanceTo(C(7, 5)) < 1.5f);
    }

    [Fact]
    public void PsychicHealing_RefusesAHealthyTargetWithAMessage()
    {
        Run("pawn Ann 5 5", "pawn Bob 6 6");
        // The click is accepted, yet no job is made; the refusal shows only as a message.
        Assert.True(Click("PsychicHealing", "Ann", 6, 6));
        Assert.Null(P("Ann").jobs.curJob);
        Assert.Equal("Bob has no injury that can be healed.", Messages.Received.Single());
    }

    [Fact]
    public void ClickValidation_NarrowsPerfectSkipEntropicMendAndCleave()
    {
        Run("pawn Ann 5 5", "pawn Bob 9 9", "wear Bob Apparel_Parka hp=50", "spawn Filth_Dirt 1 1", "spawn Chunk_Granite 2 2",
            "spawn Apparel_Parka 3 3 hp=50", "spawn Plant_Tree 4 4");
        // Asks the ability's verb directly whether a target fits, without clicking or queuing a
        // job.
        bool Applies(string def, LocalTargetInfo target) => Ability(def, "Ann").verb.IsApplicableTo(target);
        // PerfectSkip must refuse filth and accept a chunk, and EntropicMend must refuse worn
        // apparel and accept a loose parka.
        Assert.False(Applies("PerfectSkip", Things("Filth_Dirt")[0]));
        Assert.True(Applies("PerfectSkip", Things("Chunk_Granite")[0]));
        Assert.False(Applies("EntropicMend", P("Bob").apparel.WornApparel[0]));
        Assert.True(Applies("EntropicMend", Things("Apparel_Parka")[0]));
        // Cleave refuses the empty cell 10,10 but accepts 4,4, where the tree stands.
        Assert.False(Applies("Cleave", C(10, 10)));
        Assert.True(Applies("Cleave", C(4, 4)));
    }
}
