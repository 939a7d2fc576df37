// Stands in for the game: the map of fixed size, its cells, terrain, fog and the things on each cell.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
    public struct IntVec3
    {
        public int x, y, z;
        public static readonly IntVec3 Invalid = new IntVec3(-1000, -1000, -1000);

        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }

        public bool IsValid => y >= 0;
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => x + "," + z;

        public float DistanceTo(IntVec3 other)
            => (float)Math.Sqrt((x - other.x) * (x - other.x) + (z - other.z) * (z - other.z));
        public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size && z < map.Size;
        public bool Fogged(Map map) => map.fogGrid[map.Index(this)];
        public List<Thing> GetThingList(Map map) => map.things[map.Index(this)];
        public bool Walkable(Map map)
            => InBounds(map) && map.terrainGrid.TerrainAt(this).passability != Traversability.Impassable
               && !GetThingList(map).Any(t => t.def.passability == Traversability.Impassable);
    }

    public struct IntVec2
    {
        public int x, z;
        public static readonly IntVec2 One = new IntVec2 { x = 1, z = 1 };
    }

    public struct Rot4
    {
        public int AsInt;
        public bool IsHorizontal => AsInt % 2 == 1;
    }

    public struct CellRect
    {
        public int minX, minZ, maxX, maxZ;

        public IEnumerator<IntVec3> GetEnumerator()
        {
            for (int z = minZ; z <= maxZ; z++)
                for (int x = minX; x <= maxX; x++)
                    yield return new IntVec3(x, 0, z);
        }
    }

    public static class GenAdj
    {
        public static CellRect OccupiedRect(IntVec3 center, Rot4 rot, IntVec2 size)
        {
            int width = rot.IsHorizontal ? size.z : size.x, height = rot.IsHorizontal ? size.x : size.z;
            int minX = center.x - (width - 1) / 2, minZ = center.z - (height - 1) / 2;
            return new CellRect { minX = minX, minZ = minZ, maxX = minX + width - 1, maxZ = minZ + height - 1 };
        }
    }

    public class Map
    {
        public readonly int Size;
        public readonly List<Thing>[] things;
        public readonly bool[] fogGrid;
        public readonly TerrainGrid terrainGrid;
        public readonly ListerThings listerThings = new ListerThings();

        public Map(int size)
        {
            Size = size;
            things = Enumerable.Range(0, size * size).Select(_ => new List<Thing>()).ToArray();
            fogGrid = new bool[size * size];
            terrainGrid = new TerrainGrid(this);
        }

        public IEnumerable<IntVec3> AllCells
            => Enumerable.Range(0, Size * Size).Select(i => new IntVec3(i % Size, 0, i / Size));

        /// <summary>
        /// Unlike the game's cell indexing, which computes the index without a bounds check, this
        /// stub throws for a cell off the map.
        /// </summary>
        public int Index(IntVec3 cell)
            => cell.InBounds(this) ? cell.z * Size + cell.x : throw new ArgumentOutOfRangeException(nameof(cell), cell + " is off the map");
    }

    public class TerrainGrid
    {
        private readonly Map map;
        private readonly TerrainDef[] grid;

        public TerrainGrid(Map map) { this.map = map; grid = new TerrainDef[map.Size * map.Size]; }

        public TerrainDef TerrainAt(IntVec3 cell) => grid[map.Index(cell)] ?? GameDefs.Soil;
        public void SetTerrain(IntVec3 cell, TerrainDef def) => grid[map.Index(cell)] = def;
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();
        public IEnumerable<Thing> ThingsOfDef(ThingDef def) => AllThings.Where(t => t.def == def);
    }

    public static class CellFinder
    {
        /// <summary>
        /// The game also requires the cell to be reachable from the root; this stub checks only
        /// distance and walkability, and returns the root when no cell qualifies.
        /// </summary>
        public static IntVec3 RandomClosewalkCellNear(IntVec3 root, Map map, int radius)
            => map.AllCells.Where(c => c.DistanceTo(root) <= radius && c.Walkable(map)).DefaultIfEmpty(root).RandomElement();
    }

    public static class GenCollection
    {
        private static readonly Random random = new Random();

        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            List<T> list = source.ToList();
            return list[random.Next(list.Count)];
        }

        public static T RandomElementByWeight<T>(this IEnumerable<T> source, Func<T, float> weight)
        {
            List<T> list = source.ToList();
            double roll = random.NextDouble() * list.Sum(weight);
            foreach (T item in list)
                if ((roll -= weight(item)) < 0) return item;
            return list.Last();
        }
    }

    public static class Find
    {
        public static Targeter Targeter { get; } = new Targeter();
    }
}
