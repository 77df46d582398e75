namespace LanvaLio {
    using System.Collections.Generic;
    using UnityEngine;

    internal sealed class BlockDef {
        internal MeshData Data;
        internal Mesh Mesh;
    }

    internal sealed class Blueprint {
        internal FortressPlugin.ArchSide Side;
        internal bool Roof;
        // Inner half-extents of the hall and the top of the rock (wall top, or roof top with a roof).
        internal float HalfX, HalfZ;
        internal float Top;
        /// <summary>
        /// The outer wall faces: the inner half-extents plus the wall thickness.
        /// </summary>
        internal float OuterHalfX { get { return HalfX + Geo.Thickness; } }
        internal float OuterHalfZ { get { return HalfZ + Geo.Thickness; } }
        internal readonly List<BlockDef> Blocks = new List<BlockDef>();
        internal Mesh GhostMesh;
        internal float MinY, MaxY;
        internal readonly List<Vector3> GroundSamples = new List<Vector3>();
        internal readonly List<Vector3> WardSamples = new List<Vector3>();
        internal readonly List<Vector3> DustPoints = new List<Vector3>();
        internal float RiseDepth { get { return MaxY - MinY; } }
    }
}
