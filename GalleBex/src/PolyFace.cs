namespace GalleBex {
    using System.Collections.Generic;
    using UnityEngine;

    // One planar face: boundary points, its normal and a tag.
    internal sealed class PolyFace {
        /// <summary>
        /// Tags below zero are named kinds. Clip gives its cap whatever tag it is passed.
        /// </summary>
        internal const int Surface = -1;
        internal const int Seam = -2;

        internal List<Vector3> Pts;
        internal Vector3 N;
        internal int Tag;

        internal PolyFace(List<Vector3> pts, Vector3 n, int tag) { Pts = pts; N = n; Tag = tag; }
    }
}
