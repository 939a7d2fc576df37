// Stands in for the game: loading a mod's folder and assembly, keyed text, messages and logs,
// textures, and the renderer and sound calls, which do nothing here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public static class LoadedModManager
    {
        public static string ModFolder;
        private static Assembly modAssembly;

        /// <summary>Loads a mod as the game does: its defs and keyed text, then the
        /// [StaticConstructorOnStartup] classes of its assembly.</summary>
        public static void LoadMod(string folder, Assembly assembly)
        {
            ModFolder = folder;
            modAssembly = assembly;
            GameDefs.Register();
            Console.WriteLine("Loading " + XDocument.Load(Path.Combine(folder, "About", "About.xml")).Root.Element("name").Value);
            foreach (string file in Directory.GetFiles(Path.Combine(folder, "Defs"), "*.xml", SearchOption.AllDirectories))
                foreach (XElement element in XDocument.Load(file).Root.Elements())
                {
                    // Each element becomes one def of the type its tag names; unlike the game's
                    // loader, there is no ParentName inheritance, abstract def or patch handling.
                    Type type = typeof(Def).Assembly.GetTypes().First(t => t.Name == element.Name.LocalName);
                    typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new[] { Read(element, type) });
                }
            foreach (string file in Directory.GetFiles(Path.Combine(folder, "Languages", "English", "Keyed"), "*.xml"))
                foreach (XElement element in XDocument.Load(file).Root.Elements())
                    Translator.keyed[element.Name.LocalName] = element.Value;
            // Only the mod's own assembly is searched here, whereas the game runs these
            // constructors for every loaded assembly.
            foreach (Type type in assembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        // Fields are set by name; nested elements become objects of the field's type.
        private static object Read(XElement element, Type type)
        {
            if (type == typeof(string)) return element.Value;
            if (type == typeof(Type)) return modAssembly.GetType(element.Value) ?? typeof(Def).Assembly.GetType(element.Value, true);
            if (type.IsEnum) return Enum.Parse(type, element.Value);
            if (type.IsPrimitive) return Convert.ChangeType(element.Value, type, CultureInfo.InvariantCulture);
            object value = Activator.CreateInstance(type);
            foreach (XElement child in element.Elements())
            {
                FieldInfo field = type.GetField(child.Name.LocalName);
                field.SetValue(value, Read(child, field.FieldType));
            }
            return value;
        }
    }

    public struct TaggedString
    {
        private readonly string text;
        public TaggedString(string text) => this.text = text;
        public static implicit operator string(TaggedString s) => s.text;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public override string ToString() => text;
    }

    public struct NamedArgument
    {
        public object arg;
        public string label;
        public NamedArgument(object arg, string label) { this.arg = arg; this.label = label; }
        public static implicit operator NamedArgument(string arg) => new NamedArgument(arg, null);
    }

    public static class Translator
    {
        // The game's own keys that the mod uses; a mod's keyed files add theirs.
        public static readonly Dictionary<string, string> keyed = new Dictionary<string, string>
        {
            ["AbilityCannotCastNoHealableInjury"] = "{PAWN} has no injury that can be healed.",
        };

        /// <summary>A missing key gives the key; {LABEL} takes a named argument, {0} an unnamed one by position.</summary>
        public static TaggedString Translate(this string key, params NamedArgument[] args)
        {
            string text = keyed.TryGetValue(key, out string found) ? found : key;
            for (int i = 0; i < args.Length; i++)
                text = text.Replace("{" + (args[i].label ?? i.ToString()) + "}",
                    args[i].arg is Thing thing ? thing.LabelShortCap : args[i].arg?.ToString());
            return text;
        }

        public static NamedArgument Named(this object arg, string label) => new NamedArgument(arg, label);
    }

    public static class Messages
    {
        public static readonly List<string> Received = new List<string>();

        public static void Message(string text, Thing lookTargets, MessageTypeDef def, bool historical = true) => Message(text, def, historical);

        /// <summary>
        /// The text is printed and recorded instead of shown on screen as in the game.
        /// </summary>
        public static void Message(string text, MessageTypeDef def, bool historical = true)
        {
            Received.Add(text);
            Console.WriteLine("Message (" + def.defName + "): " + text);
        }
    }

    public static class Log
    {
        public static readonly List<string> Lines = new List<string>();

        public static void Warning(string text) => Write("Warning: " + text);
        public static void Error(string text) => Write("Error: " + text);

        private static void Write(string line)
        {
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    public static class ContentFinder<T> where T : class
    {
        /// <summary>The mod's Textures/ file at the path, or null when there is none.</summary>
        public static T Get(string itemPath, bool reportFailure = true)
        {
            // Only checks that the png exists and returns an empty texture, unlike the game, which
            // loads the image.
            if (File.Exists(Path.Combine(LoadedModManager.ModFolder, "Textures", itemPath + ".png"))) return new UnityEngine.Texture2D() as T;
            if (reportFailure) Log.Error("Could not load " + typeof(T).Name + " at " + itemPath);
            return null;
        }
    }

    public static class FleckMaker
    {
        /// <summary>
        /// Does nothing in this stub, unlike the game, which shows the fleck on the map.
        /// </summary>
        public static void Static(IntVec3 loc, Map map, FleckDef fleckDef, float scale = 1f) { }
    }
}

namespace Verse.Sound
{
    public static class SoundStarter
    {
        /// <summary>
        /// Plays nothing in this stub, unlike the game.
        /// </summary>
        public static void PlayOneShot(this SoundDef soundDef, TargetInfo info) { }
    }
}

namespace UnityEngine
{
    public class Texture2D { }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
    }
}
