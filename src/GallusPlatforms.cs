/*
 * Holds the shared dimensions, cached mesh buffers and delegate hooks for the static partial class
 * GallusPlatforms, so every part of the class reads the same values. Most members are compile-time
 * constants. The non-constant members are static fields that start as null until code assigns
 * them. SoleHalf is a property that takes its value from GallusMesh.
 */
using System;
using UnityEngine;

namespace GallusHoldFix
{
    internal static partial class GallusPlatforms
    {
        private const float TopZ = -0.42f;

        private const float Thick = 0.04f;

        private const float LegSpacing = 0.7f;

        private const float Leg = 0.05f;

        /// <summary>
        /// BenchX0 has the same value (-2.4) as AftBedX0, so the bench and the aft bed start at the
        /// same X.
        /// </summary>
        private const float BenchX0 = -2.4f;

        private const float BenchX1 = 3.15f;

        private const float BenchInner = 0.22f;

        private const float WalkZ = -0.86f;

        private const float WalkW = 0.44f;

        private const float Split = 0.13f;

        private const float AftBedX0 = -2.4f;

        /// <summary>
        /// AftBedX1 (-0.35) and FwdBedX0 (0.25) leave a gap of 0.6 between the aft and forward
        /// beds.
        /// </summary>
        private const float AftBedX1 = -0.35f;

        private const float FwdBedX0 = 0.25f;

        private const float FwdBedX1 = 2.3f;

        private const float LeadInX = -3.4f;

        private const float LeadOutX = 3.7f;

        /// <summary>
        /// CabinX0 equals LockX1 (-3.05), so the range from LockX0 to LockX1 meets the cabin's
        /// start. NoseX (-3.95) lies beyond LockX0.
        /// </summary>
        private const float CabinX0 = -3.05f;

        private const float CabinX1 = 1.2f;

        private const float CabinWalkZ = -0.96f;

        internal const float GangOpen = 0.26f;

        private const float StoreX0 = -2.1f;

        private const float StoreX1 = 0.46f;

        private const float StoreHalf = 0.68f;

        private const float StoreOpen = 110f;

        private const float NotchD = 0.44f;

        private const float NotchHalf = 0.34f;

        private const float LockX1 = -3.05f;

        private const float LockX0 = -3.7f;

        private const float NoseX = -3.95f;

        private const float GangHalf = 0.21f;

        private const float GangRun = 0.46f;

        private const float GangWell = 0.76f;

        private const float GRailT = 0.025f;

        private const float GRailD = 0.08f;

        private const float GTreadD = 0.13f;

        private const float GTreadT = 0.03f;

        private const float GPlankT = 0.022f;

        private const float GDoorLap = 0.012f;

        private const float GStopOut = 0.04f;

        private const float SoleUp = 0.07f;

        private const float SoleT = 0.025f;

        private const float SoleX0 = -3f;

        private const float SoleX1 = 3.6f;

        private const float ShelfFace = 0.705f;

        private const float ShelfTopZ = 0.26f;

        private const float ShelfMidZ = -0.08f;

        private const float ShelfT = 0.022f;

        private const float StileW = 0.04f;

        private const float StileT = 0.025f;

        private const float Fiddle = 0.025f;

        private const float StoreUpright = 90f;

        /// <summary>
        /// The mesh and its vertex and triangle arrays are held in static fields, so they are
        /// shared across all calls.
        /// </summary>
        private static Mesh _widthMesh;

        private static Vector3[] _widthVerts;

        private static int[] _widthTris;

        /// <summary>
        /// Takes two floats and returns a float. Calling it while unassigned throws
        /// NullReferenceException.
        /// </summary>
        private static Func<float, float, float> _floorAt;

        private const int PointerSees = -604165;

        /// <summary>
        /// DeskStage and SaveDeskStage form a read and write pair for an int stage, as DashStage
        /// and SaveDashStage do further down.
        /// </summary>
        internal static Func<int> DeskStage;

        internal static Action<int> SaveDeskStage;

        internal static Func<float> DeskHeight;

        /// <summary>
        /// The built height of 0.7 lies inside the range from DeskMinH to DeskMaxH (0.46 to 0.85).
        /// </summary>
        internal const float DeskBuiltH = 0.7f;

        internal const float DeskMinH = 0.46f;

        internal const float DeskMaxH = 0.85f;

        internal const float DeskUp0 = 0.5833333f;

        internal static Func<int> DashStage;

        internal static Action<int> SaveDashStage;

        /// <summary>
        /// It reads GallusMesh.BilgeHalf again on every access and does not cache the value.
        /// </summary>
        private static float SoleHalf => GallusMesh.BilgeHalf;
    }
}
