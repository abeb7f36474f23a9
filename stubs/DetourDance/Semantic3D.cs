// Stand-in for DetourDance's 3D semantic labelling and 3D-to-2D projection, written for this project
// from its callers (the replay tool's projection, semantic-mask, residual and deep-semantic checks
// and the planarize tool).
using System.Diagnostics;
using System.Numerics;
using DetourCore.Algorithms;

namespace DetourDance.Lidar3DSLAM
{
    // Numbered as the replay tool's SemanticLabelNames.
    public enum CloudPointLabel : byte { Unknown = 0, Noise, Dynamic, Movable, StaticRef, Ground, HorizontalPlane, VerticalStructure }

    // A 2D scan for the 2D side: raw holds (angle deg, distance mm) per point, original the same points as X, Y in mm.
    public class LidarFrame
    {
        public long tick;
        public Vector2[] raw;
        public Vector2[] original;
    }

    public class Projection3DTo2DOptions
    {
        public int MinProjectedPoints = 80;
        public int MaxProjectedPoints = 4096;
    }

    public class CloudPreprocessResult
    {
        public double ElapsedMs;
        public int ValidCount, GroundCount, VerticalCount, StaticCount, HorizontalCount, DynamicCount, MovableCount, NoiseCount;
    }

    public class Projection2DResult
    {
        public double ElapsedMs;
        public Vector2[] Points = [];
        public int CandidatePoints;
        public int AngularBins;
        public bool UsedHorizontalFallback;
        public bool LowConfidence;
        public string Reason = "";
    }

    public class Lidar3DProjection2DAdapter
    {
        public Lidar3DProjection2DAdapter(Projection3DTo2DOptions options = null) => throw new NotImplementedException();
        public CloudPreprocessResult Preprocess(Vector3[] xyz, CloudPointLabel[] labels = null, float[] confidence = null) => throw new NotImplementedException();
        public Projection2DResult Project(CloudPreprocessResult preprocess) => throw new NotImplementedException();
        public LidarFrame ToLidarFrame(Projection2DResult projection, long tick) => throw new NotImplementedException();
    }

    public class SemanticStaticMask3DOptions
    {
        public int MinRemainingPoints = 200;
    }

    public class SemanticStaticMask3DResult
    {
        public double ElapsedMs;
        public int KeptCount, FilteredCount;
        public bool Reverted;
    }

    public static class Lidar3DSemanticMask
    {
        public static SemanticStaticMask3DResult Apply(byte[] mask, CloudPreprocessResult preprocess, CloudPointLabel[] labels = null, float[] intensity = null, SemanticStaticMask3DOptions options = null) => throw new NotImplementedException();
    }

    public class TemporalResidualSemantic3DOptions
    {
        public float MovableResidualMm = 150f;
        public float DynamicResidualMm = 400f;
        public float MaxCandidateRatio = 0.45f;
        public float MaxLabeledRatio = 0.30f;
    }

    public class TemporalResidualSemantic3DResult
    {
        public double ElapsedMs;
        public CloudPointLabel[] Labels = [];
        public float[] Confidence = [];
        public int CandidateCount, DynamicCount, MovableCount, AcceptedClusters, RejectedClusters;
        public bool Rejected;
        public string Reason = "";
    }

    public static class Lidar3DTemporalResidualSemantic
    {
        public static TemporalResidualSemantic3DResult Label(Vector3[] previous, Vector3[] current, QT_Transform currentToPrevious, TemporalResidualSemantic3DOptions options = null) => throw new NotImplementedException();
    }

    public class SemanticLabelTracker
    {
        public void SetReference(Vector3[] xyz, CloudPointLabel[] labels, float[] confidence, long tick) => throw new NotImplementedException();
        public int Propagate(Vector3[] xyz, QT_Transform? referenceToNew, CloudPointLabel[] labels, float[] confidence) => throw new NotImplementedException();
    }
}
