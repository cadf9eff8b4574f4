// Stand-in for the DrawUtils line renderer: a small working replacement written from the plugin's calls.
using System.Collections.Generic;
using UnityEngine;

namespace DrawUtils
{
    /// <summary>One DrawMesh call as seen by a test.</summary>
    public class DrawnMesh
    {
        public DrawnMesh(int lines)
        {
            Lines = lines;
        }

        public int Lines { get; private set; }
    }

    /// <summary>
    /// Counts the pushed lines, turns them into a "mesh" (just their count) and records every
    /// draw in a static log. Points draw nothing that a caller reads.
    /// </summary>
    public class LineDrawer
    {
        private const int MaxDrawn = 10000;
        private static readonly List<DrawnMesh> drawn = new List<DrawnMesh>();

        private readonly object sync = new object();
        private int lines;
        private int meshLines;

        /// <summary>Removes the pushed lines; the built mesh stays until UpdateMesh.</summary>
        public void Clear()
        {
            lock (sync)
            {
                lines = 0;
            }
        }

        public void PushLine(Vector3 from, Vector3 to, Color color)
        {
            lock (sync)
            {
                lines++;
            }
        }

        public void PushPoint(Vector3 at, Color color, float size)
        {
        }

        /// <summary>Builds the mesh from what has been pushed since Clear.</summary>
        public void UpdateMesh()
        {
            lock (sync)
            {
                meshLines = lines;
            }
        }

        public void DrawMesh(Material material, int layer)
        {
            DrawnMesh mesh;
            lock (sync)
            {
                mesh = new DrawnMesh(meshLines);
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
