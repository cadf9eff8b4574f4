// Stand-in for the DrawUtils line renderer: a small working replacement written from the plugin's calls.
using System.Collections.Generic;
using UnityEngine;

namespace DrawUtils
{
    /// <summary>One DrawMesh call as seen by a test.</summary>
    public class DrawnMesh
    {
        public DrawnMesh(int lines, int points, Material material, int layer)
        {
            Lines = lines;
            Points = points;
            Material = material;
            Layer = layer;
        }

        public int Lines { get; private set; }
        public int Points { get; private set; }
        public Material Material { get; private set; }
        public int Layer { get; private set; }
    }

    /// <summary>
    /// Collects lines and points, turns them into a "mesh" (just their counts) and records every
    /// draw in a static log.
    /// </summary>
    public class LineDrawer
    {
        private const int MaxDrawn = 10000;
        private static readonly List<DrawnMesh> drawn = new List<DrawnMesh>();

        private struct Line
        {
            public Vector3 From;
            public Vector3 To;
            public Color Color;
        }

        private struct Point
        {
            public Vector3 At;
            public Color Color;
            public float Size;
        }

        private readonly object sync = new object();
        private readonly List<Line> lines = new List<Line>();
        private readonly List<Point> points = new List<Point>();
        private int meshLines;
        private int meshPoints;

        /// <summary>Removes the pushed lines and points; the built mesh stays until UpdateMesh.</summary>
        public void Clear()
        {
            lock (sync)
            {
                lines.Clear();
                points.Clear();
            }
        }

        public void PushLine(Vector3 from, Vector3 to, Color color)
        {
            lock (sync)
            {
                lines.Add(new Line { From = from, To = to, Color = color });
            }
        }

        public void PushPoint(Vector3 at, Color color, float size)
        {
            lock (sync)
            {
                points.Add(new Point { At = at, Color = color, Size = size });
            }
        }

        /// <summary>Builds the mesh from what has been pushed since Clear.</summary>
        public void UpdateMesh()
        {
            lock (sync)
            {
                meshLines = lines.Count;
                meshPoints = points.Count;
            }
        }

        public void DrawMesh(Material material, int layer)
        {
            DrawnMesh mesh;
            lock (sync)
            {
                mesh = new DrawnMesh(meshLines, meshPoints, material, layer);
            }

            lock (drawn)
            {
                drawn.Add(mesh);
                if (drawn.Count > MaxDrawn)
                {
                    drawn.RemoveAt(0);
                }
            }
        }

        /// <summary>A snapshot of the meshes drawn so far (the latest 10000), oldest first.</summary>
        public static IList<DrawnMesh> Drawn
        {
            get
            {
                lock (drawn)
                {
                    return new List<DrawnMesh>(drawn);
                }
            }
        }

        public static void ClearDrawn()
        {
            lock (drawn)
            {
                drawn.Clear();
            }
        }
    }
}
