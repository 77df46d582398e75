/*
 * Holds each block's mesh data and built mesh, plus a blueprint that groups blocks with sizes, a
 * ghost mesh, a vertical span and two point lists.
 */
namespace GalleBex {
    using System.Collections.Generic;
    using UnityEngine;

    internal sealed class BlockDef {
        internal MeshData Data;
        internal Mesh Mesh;
    }

    internal sealed class Blueprint {
        internal int Height;
        internal float Run;
        internal float End;
        internal readonly List<BlockDef> Blocks = new List<BlockDef>();
        internal Mesh GhostMesh;
        internal float MinY, MaxY;
        internal readonly List<Vector3> WardSamples = new List<Vector3>();
        internal readonly List<Vector3> DustPoints = new List<Vector3>();
        /// <summary>
        /// Both bounds default to zero, so this is zero until MinY and MaxY are assigned.
        /// </summary>
        internal float RiseDepth { get { return MaxY - MinY; } }
    }
}
