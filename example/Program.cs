// The start: does the game's part through its stand-in (stubs/). It loads the mod, then runs one
// typed command a line from a file or standard input; see README.md for the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using RimWorld;
using Verse;

/// <summary>
/// Holds the one map all commands act on and the pawns made by the pawn command, keyed by the typed
/// name so later wear, injure and cast lines can find them; a repeated name points the entry at the
/// newer pawn.
/// </summary>
public class Session
{
    public readonly Map map = new Map(20);
    public readonly Dictionary<string, Pawn> pawns = new Dictionary<string, Pawn>();

    /// <summary>
    /// Runs once, before the first Session exists, so the mod is loaded before any command. It
    /// walks up from the program's folder to the first one holding About/About.xml; past the root
    /// GetDirectoryName gives null and Path.Combine throws.
    /// </summary>
    static Session()
    {
        string folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "About", "About.xml"))) folder = Path.GetDirectoryName(folder);
        LoadedModManager.LoadMod(folder, Assembly.Load("MyPsycastMod"));
    }

    public void Run(string line)
    {
        // Text after # is dropped, then the rest is split on spaces: "pawn Ann 3 4 entropy=12/30 #
        // note" gives pawn, Ann, 3, 4, entropy=12/30. A blank or comment-only line prints nothing.
        string[] words = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        Console.WriteLine("> " + line.Trim());
        // An exception from a command, such as an unknown pawn name or a bad number, is reported
        // and the next line still runs; whatever the command did before failing stays done.
        try { Do(words); }
        catch (Exception e) { Console.WriteLine("Error: cannot read line '" + line.Trim() + "': " + e.Message); }
    }

    private void Do(string[] w)
    {
        // Words holding = become options, while the leading words are read by position. A repeated
        // key makes ToDictionary throw, and "a=b=c" keeps only b.
        Dictionary<string, string> opt = w.Where(a => a.Contains('=')).ToDictionary(a => a.Split('=')[0], a => a.Split('=')[1]);
        switch (w[0])
        {
            case "terrain": map.terrainGrid.SetTerrain(Cell(w[2], w[3]), DefDatabase<TerrainDef>.GetNamed(w[1]) ?? throw new ArgumentException("no terrain " + w[1])); break;
            case "fog": map.fogGrid[map.Index(Cell(w[1], w[2]))] = true; break;
            case "pawn":
                var pawn = (Pawn)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Human"));
                pawn.Name = w[1];
                if (opt.TryGetValue("sensitivity", out string s)) pawn.stats[StatDefOf.PsychicSensitivity] = F(s);
                if (opt.TryGetValue("entropy", out string e))
                {
                    pawn.psychicEntropy.EntropyValue = F(e.Split('/')[0]);
                    pawn.psychicEntropy.MaxEntropy = F(e.Split('/')[1]);
                }
                // These flags are matched against every word of the line, so downed or dead may
                // come anywhere after the cell.
                pawn.Downed = w.Contains("downed");
                pawn.Dead = w.Contains("dead");
                GenSpawn.Spawn(pawn, Cell(w[2], w[3]), map);
                pawns[w[1]] = pawn;
                break;
            case "wear": pawns[w[1]].apparel.WornApparel.Add((Apparel)Make(w[2], opt, w)); break;
            case "injure":
                // "injure Ann arm 10" records a cut of 10 on the first part labelled arm; an
                // unknown label makes First throw.
                pawns[w[1]].TakeDamage(new DamageInfo(DamageDefOf.Cut, F(w[3]), hitPart: GameDefs.HumanBody.First(p => p.label == w[2])));
                break;
            case "spawn": GenSpawn.Spawn(Make(w[1], opt, w), Cell(w[2], w[3]), map); break;
            case "cast": Cast(w); break;
            case "show": Show(); break;
            default: throw new FormatException("unknown command");
        }
    }

    // The caster gains the ability, the player clicks the first cell, then the open targeter's cell,
    // and the caster's jobs run.
    private void Cast(string[] w)
    {
        Pawn caster = pawns[w[2]];
        Ability ability = caster.GainAbility(DefDatabase<AbilityDef>.GetNamed(w[1]) ?? throw new ArgumentException("no ability " + w[1]));
        if (!PlayerInput.Click(ability, Cell(w[3].Split(',')))) Console.WriteLine("Click on " + w[3] + " refused.");
        else if (w.Length > 4 && Find.Targeter.IsTargeting && !Find.Targeter.Click(Cell(w[4].Split(','))))
            Console.WriteLine("Click on " + w[4] + " refused.");
        // A targeter still open after the clicks, for example when no second cell was typed, is
        // closed by a click on IntVec3.Invalid so the next command starts without one; that click
        // still runs the targeter's finish action.
        if (Find.Targeter.IsTargeting) Find.Targeter.Click(IntVec3.Invalid);
        // The queued cast, and any jobs it queues in turn, run to the end within this command.
        caster.jobs.Step();
    }

    private void Show()
    {
        foreach (Thing t in map.listerThings.AllThings)
        {
            string line = t.LabelShortCap + " at " + t.Position + Describe(t);
            if (t is Pawn p)
                line += ", wearing [" + string.Join("; ", p.apparel.WornApparel.Select(a => a.LabelShortCap + Describe(a))) + "]"
                    + ", hediffs [" + string.Join("; ", p.health.hediffSet.hediffs.Select(h => h.label + " " + h.Severity + " on " + h.Part.label)) + "]"
                    + ", entropy " + p.psychicEntropy.EntropyValue + "/" + p.psychicEntropy.MaxEntropy;
            Console.WriteLine("  " + line);
        }
    }

    private static string Describe(Thing t)
        => ", hp " + t.HitPoints + "/" + t.MaxHitPoints + ", x" + t.stackCount
           + (t.TryGetComp<CompQuality>() is CompQuality q ? ", " + q.Quality.GetLabel() : "")
           + (t is Apparel { WornByCorpse: true } ? ", worn by a corpse" : "");

    private Thing Make(string defName, Dictionary<string, string> opt, string[] w)
    {
        Thing thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName) ?? throw new ArgumentException("no thing " + defName));
        // growth casts the thing to Plant, so it fails for any other def; quality is matched
        // without regard to case.
        if (opt.TryGetValue("hp", out string hp)) thing.HitPoints = int.Parse(hp);
        if (opt.TryGetValue("growth", out string growth)) ((Plant)thing).Growth = F(growth);
        if (opt.TryGetValue("quality", out string quality)) thing.TryGetComp<CompQuality>().Quality = Enum.Parse<QualityCategory>(quality, true);
        if (thing is Apparel apparel) apparel.WornByCorpse = w.Contains("corpse");
        return thing;
    }

    /// <summary>
    /// Only x and z are read and y is 0; params lets it take either two words or a split "x,z".
    /// </summary>
    private static IntVec3 Cell(params string[] xz) => new IntVec3(int.Parse(xz[0]), 0, int.Parse(xz[1]));
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
}

public static class Program
{
    public static void Main(string[] args)
    {
        var session = new Session();
        // The first argument names a command file; without one, commands come from standard input
        // until it ends.
        TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
        for (string line; (line = input.ReadLine()) != null;) session.Run(line);
    }
}
