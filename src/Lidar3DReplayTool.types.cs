/*
 * Declares the nested data types of a lidar replay tool. Most are plain records that carry
 * per-trial, per-frame or per-registration numbers, along with point arrays for before/after
 * visualization. SequenceResult gathers lists of these records for one sequence. Two classes
 * derived from Lidar3DOdometry.Queryer3D answer nearest-descriptor queries. Each builds line (and
 * plane) descriptors from a downsampled point set in its constructor and hashes their indices by
 * voxel cell. NN then scans a cube of neighbouring cells around the query and projects the query
 * onto the closest descriptor found.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using DetourCore;
using DetourCore.Algorithms;
using DetourCore.Debug;
using static DetourCore.LessMath;
using DetourDance.Lidar3DSLAM;

namespace DetourLite;

internal static partial class Lidar3DReplayTool
{
    /// <summary>
    /// 世界系俯视图网格类像素的 top-k 密度切片。
    /// MinZ/MaxZ 记录该平面格的近垂直（地）范围，供 3.5D 绘制混合：
    /// 切片 ZSpan 高则视为几何墙面，Z 连续近乎均匀时保留空间网格观感。
    /// </summary>
    private readonly struct TopDownDensityPoint
    {
        public readonly Vector2 XYMeters;
        public readonly int Count;
        public readonly float MinZMeters;
        public readonly float MaxZMeters;

        /// <summary>
        /// The two-argument form passes a zero Z range, so such points report ZSpanMeters of 0.
        /// </summary>
        public TopDownDensityPoint(Vector2 xyMeters, int count)
            : this(xyMeters, count, 0f, 0f)
        {
        }

        public TopDownDensityPoint(Vector2 xyMeters, int count, float minZMeters, float maxZMeters)
        {
            XYMeters = xyMeters;
            // Count is clamped to at least 1, so a count of 0 or a negative count is stored as 1.
            Count = Math.Max(1, count);
            MinZMeters = minZMeters;
            // MaxZ is raised to MinZ when given lower, so the span cannot go negative; e.g. min
            // 2.0 and max 1.5 store 2.0 and 2.0, giving span 0.
            MaxZMeters = Math.Max(minZMeters, maxZMeters);
        }

        /// <summary>
        /// Derived from the clamped fields, so for finite inputs it is zero or positive.
        /// </summary>
        public float ZSpanMeters => MaxZMeters - MinZMeters;
    }

    /// <summary>
    /// 一个替代配准候选的可视化记录（target=局部地图 vs source=N 帧）。
    /// 记录 target、配准前的 source 与配准后的 source，便于看是否贴合。
    /// </summary>
    private sealed class RegistrationVizRecord
    {
        public string Kind;
        public int StartA;
        public int StartB;
        public int Frames;
        public int Gap;
        public float Score;
        public float Rmse;
        public double Ms;
        public double TranslationMm;
        public double RotationDeg;
        public int TargetFrames;
        public int SourceFrames;
        public double TargetPoseSpanMm;
        public double SourcePoseSpanMm;
        public int TargetPointCount;
        public int SourcePointCount;
        /// <summary>
        /// The point arrays start empty rather than null, so readers can take Length or iterate
        /// without a null check.
        /// </summary>
        public Vector3[] Target = Array.Empty<Vector3>();
        public Vector3[] SourceBefore = Array.Empty<Vector3>();
        public Vector3[] SourceAfter = Array.Empty<Vector3>();
    }

    /// <summary>
    /// 单帧 self-tune-align 可视化记录。
    /// Support=过去 supportWin 帧局部地图（target），FrameBefore=focusLocalIdx 单帧（整帧原位），FrameAfter=整保留帧配准后平移。
    /// </summary>
    private sealed class SelfTuneVizRecord
    {
        public int FrameIndex;
        public bool Rejected;
        public float BeforeScore;
        public float AfterScore;
        public float BeforeRmse;
        public float AfterRmse;
        public double Ms;
        public double BeforeQuality;
        public double AfterQuality;
        public double AfterPlanarity;
        public double AfterLinearity;
        public double AfterThinness;
        public int QualityVoxels;
        public double Improvement;
        public int SupportStart;
        public int SupportFrames;
        public int MovingStart;
        public int MovingFrames;
        public double SupportPoseSpanMm;
        public double MovingPoseSpanMm;
        public int SupportPointCount;
        public int MovingPointCount;
        /// <summary>
        /// Like the other records, the three point arrays default to empty, not null.
        /// </summary>
        public Vector3[] Support = Array.Empty<Vector3>();
        public Vector3[] FrameBefore = Array.Empty<Vector3>();
        public Vector3[] FrameAfter = Array.Empty<Vector3>();
    }

    /// <summary>
    /// 局部地图片段（N 帧聚合）：代表点（参与配准）+ 原始点数。
    /// </summary>
    private sealed class LocalmapSegment
    {
        public int FrameCount;
        public double PoseSpanMm;
        public int RawPointCount;
        /// <summary>
        /// Points defaults to an empty array; RawPointCount is a separate field and is not derived
        /// from Points.Length here.
        /// </summary>
        public Vector3[] Points = Array.Empty<Vector3>();
    }

    /// <summary>
    /// Window of frames and poses starting at Start, described by support and moving ranges. Both
    /// segments are created empty, so a fresh window never holds null segments.
    /// </summary>
    private sealed class SelfTuneWindow
    {
        public int Start;
        public int SupportFrames;
        public int MovingStart;
        public int MovingFrames;
        public double BuildMs;
        public double Score;
        /// <summary>
        /// Frames and Poses start as empty arrays; nothing in this type ties their lengths
        /// together.
        /// </summary>
        public Vector3[][] Frames = Array.Empty<Vector3[]>();
        public QT_Transform[] Poses = Array.Empty<QT_Transform>();
        public LocalmapSegment SupportSegment = new();
        public LocalmapSegment MovingSegment = new();
    }

    /// <summary>
    /// Window for one scan-to-localmap step: a support segment, the current scan points, and
    /// CurrentLocalIndex pointing at the current frame.
    /// </summary>
    private sealed class ScanToLocalmapWindow
    {
        public int Start;
        public int SupportFrames;
        public int CurrentLocalIndex;
        public double BuildMs;
        public double Score;
        public Vector3[][] Frames = Array.Empty<Vector3[]>();
        public QT_Transform[] Poses = Array.Empty<QT_Transform>();
        public LocalmapSegment SupportSegment = new();
        public Vector3[] Current = Array.Empty<Vector3>();
        /// <summary>
        /// The starting pose defaults to QT_Transform.Zero until a caller sets it.
        /// </summary>
        public QT_Transform InitialPose = QT_Transform.Zero;
    }

    /// <summary>
    /// 单次 scan-to-localmap 配准的可视化记录。
    /// Map=局部地图；ScanBefore=当前帧在初值位姿下；ScanAfter=配准收敛后。
    /// </summary>
    private sealed class ScanToLocalmapVizRecord
    {
        public float BeforeScore;
        public float AfterScore;
        public float BeforeRmse;
        public float AfterRmse;
        public double Improvement;
        public int SupportStart;
        public int SupportFrames;
        public int CurrentFrame;
        public int MapPointCount;
        public int ScanPointCount;
        public int SampledPointCount;
        public double SupportPoseSpanMm;
        public double Ms;
        public double RegisterMs;
        public double IterMs;
        public double InitErrorT;
        public double InitErrorRot;
        public double PoseErrorT;
        public double PoseErrorRot;
        /// <summary>
        /// Trial defaults to an empty string so it can be printed without a null check.
        /// </summary>
        public string Trial = "";
        public Vector3[] Map = Array.Empty<Vector3>();
        public Vector3[] ScanBefore = Array.Empty<Vector3>();
        public Vector3[] ScanAfter = Array.Empty<Vector3>();
    }

    /// <summary>
    /// Plain holder for a structure-quality result: voxel count, a combined score and three shape
    /// measures.
    /// </summary>
    private sealed class LocalmapStructureQuality
    {
        public int Voxels;
        public double PlaneLineScore;
        public double Planarity;
        public double Linearity;
        public double Thinness;
    }

    /// <summary>
    /// Accumulates count, first-order sums and second-order sums of points, from which the mean and
    /// 3x3 covariance of a voxel can be derived later without storing the points (mean = Sx/N,
    /// cov_xx = Sxx/N − mean_x²).
    /// </summary>
    private struct VoxelCovarianceAccumulator
    {
        /// <summary>
        /// It is a mutable struct, so Add only updates a copy unless it is called on a variable,
        /// field or array element.
        /// </summary>
        public int N;
        public double Sx, Sy, Sz, Sxx, Sxy, Sxz, Syy, Syz, Szz;

        public void Add(Vector3 p)
        {
            N++;
            Sx += p.X; Sy += p.Y; Sz += p.Z;
            // One operand is cast to double before multiplying, so each product is formed in
            // double precision; e.g. X = 30000 gives 9e8 without float rounding.
            Sxx += (double)p.X * p.X; Sxy += (double)p.X * p.Y; Sxz += (double)p.X * p.Z;
            Syy += (double)p.Y * p.Y; Syz += (double)p.Y * p.Z;
            Szz += (double)p.Z * p.Z;
        }
    }

    private sealed class TrialRecord
    {
        public string Sequence;
        public string Kind;
        public int Trial;
        public int StartA;
        public int StartB;
        public int Frames;
        public int Gap;
        public int Seed;
        public string OrientationMode;
        public bool Success;
        public bool LowScore;
        public bool Slow;
        public float Score;
        public float Rmse;
        public int Inliers;
        public int Tested;
        public double Ms;
        public double TranslationMm;
        public double RotationDeg;
        public string Reason;
    }

    private sealed class Projection2DRecord
    {
        public string Sequence;
        public string File;
        public int FrameIndex;
        public int InputPoints;
        public int ValidPoints;
        public int GroundPoints;
        public int VerticalPoints;
        public int StaticPoints;
        public int DynamicPoints;
        public int ProjectedPoints;
        public int CandidatePoints;
        public int AngularBins;
        public bool HorizontalFallback;
        public bool LowConfidence;
        public double PreprocessMs;
        public double ProjectMs;
        public double TotalMs;
        public string Reason;
    }

    // 语义掩码单帧分割记录（含探针统计）。
    private sealed class SemanticMaskRecord
    {
        public string File;
        public int FrameIndex;
        public int InputPoints;
        public int ValidPoints;
        public int KeptPoints;
        public int FilteredPoints;
        public int NoisePoints;
        public int DynamicPoints;
        public int MovablePoints;
        public bool Reverted;
        public int ProbeTagged;
        public int ProbeFiltered;
        public double PreprocessMs;
        public double MaskMs;
        public double TotalMs;
    }

    private sealed class DeepSemanticRecord
    {
        public string File;
        public int InputPoints;
        public int LabeledPoints;
        public int UnknownPoints;
        public int NoisePoints;
        public int DynamicPoints;
        public int MovablePoints;
        public int StaticRefPoints;
        public int GroundPoints;
        public int HorizontalPoints;
        public int VerticalPoints;
        public double InferMs;
        public double TotalMs;
        public bool Slow;
        public bool Failed;

        /// <summary>
        /// Info and the two PNG paths default to "", while File has no initializer and stays null
        /// until assigned.
        /// </summary>
        public string Info = "";

        /// <summary>
        /// Starts at -1 rather than 0.
        /// </summary>
        public double TrackAgreement = -1;
        public int DeepProjectedPoints;
        public bool DeepProjLowConfidence;
        public int GeoProjectedPoints;
        public bool GeoProjLowConfidence;
        public string SemanticPng = "";
        public string PlanarPng = "";

        public int AccumFrames;
        public int AccumPoints;
        public double TrackMs;
        public double TrackLabeledRatio;
    }

    private sealed partial class SequenceResult
    {
        /// <summary>
        /// Minimum trackers start at the type's maximum, so any real value compares lower; a
        /// sequence with nothing recorded keeps MaxValue.
        /// </summary>
        public float MinScore = float.MaxValue;
        public int Projection2DMinProjectedPoints = int.MaxValue;
        public float LocalmapMinScore = float.MaxValue;
        public float ScanToLocalmapMinScore = float.MaxValue;
        public float RandomLocalmapMinScore = float.MaxValue;
        /// <summary>
        /// The record lists are readonly references that are filled in place; Trajectory alone is
        /// settable and can be replaced by a new list.
        /// </summary>
        public readonly List<TrialRecord> Trials = new List<TrialRecord>();
        public List<PoseRecord> Trajectory = new List<PoseRecord>();
        public readonly List<ExportStepRecord> ExportSteps = new List<ExportStepRecord>();
        public Vector3[] MapPreview = Array.Empty<Vector3>();
        /// <summary>
        /// Preview arrays default to empty rather than null.
        /// </summary>
        public TopDownDensityPoint[] MapDensityPreview = Array.Empty<TopDownDensityPoint>();
        public string[] SourceFiles = Array.Empty<string>();
        public readonly List<Projection2DRecord> Projection2DRecords = new List<Projection2DRecord>();
        public readonly List<SemanticMaskRecord> SemanticMaskRecords = new List<SemanticMaskRecord>();
        public string DeepSemanticBackendInfo = "";
        public readonly List<DeepSemanticRecord> DeepSemanticRecords = new List<DeepSemanticRecord>();
    }

    /// <summary>
    /// Immutable summary of one local map used near a trajectory endpoint: start frame, frame
    /// count, pose span in mm and point count.
    /// </summary>
    private readonly struct EndpointLoopLocalmapInfo
    {
        public readonly int Start;
        public readonly int Count;
        public readonly double SpanMm;
        public readonly int Points;

        public EndpointLoopLocalmapInfo(int start, int count, double spanMm, int points)
        {
            Start = start;
            Count = count;
            SpanMm = spanMm;
            Points = points;
        }
    }

    /// <summary>
    /// Immutable pairing of a frame index with a 3D point.
    /// </summary>
    private readonly struct ExistingTrajectoryPoint
    {
        public readonly int Frame;
        public readonly Vector3 Point;

        public ExistingTrajectoryPoint(int frame, Vector3 point)
        {
            Frame = frame;
            Point = point;
        }
    }

    private sealed class ExportStepRecord
    {
        public int FrameIndex;
        public int PreviousPoints;
        public int CurrentPoints;
        public bool UsedFallback;
        public bool Rejected;
        public double FastScanRegMs;
        public double StepMs;
        public float Score;
        public float AcceptedScore;
        public float AcceptedRmse;
        public float ZeroYawScore;
        public float ZeroYawRmse;
        public bool ZeroYawEquivalent;
        public double StepTranslationMm;
        public double RawStepYawDeg;
        public double RawYawTrendDeg;
        public double StepYawDeg;
        public double CumulativeYawDeg;
        public float YawObservability;
        public float YawInformation;
        public int CorrespondenceCount;
        public bool YawDegenerate;
        public string Reason;
    }

    /// <summary>
    /// Immutable point with 8-bit red, green and blue components.
    /// </summary>
    private readonly struct PlyPoint
    {
        public readonly Vector3 Point;
        public readonly byte R;
        public readonly byte G;
        public readonly byte B;

        public PlyPoint(Vector3 point, byte r, byte g, byte b)
        {
            Point = point;
            R = r;
            G = g;
            B = b;
        }
    }

    /// <summary>
    /// Per-cell plane field: each long key maps to a plane center and normal, and CellMm records
    /// the cell size that the key was built from.
    /// </summary>
    private sealed class LocalPlaneField
    {
        public float CellMm;
        public readonly Dictionary<long, (Vector3 center, Vector3 normal)> Planes = new();

    }
    /// <summary>
    /// Minimal queryer whose model is only line descriptors, one per kept point, hashed into voxel
    /// buckets for a brute-force neighbour search.
    /// </summary>
    private sealed class BenchmarkPointQueryer : Lidar3DOdometry.Queryer3D
    {
        private readonly float voxel;
        private readonly bool projectLines;
        private readonly bool enableGpu;

        /// <summary>
        /// The base class reads this override to decide whether GPU correspondence is used; here it
        /// is the constructor flag.
        /// </summary>
        public override bool UseGpuCorrespondence => enableGpu;

        /// <summary>
        /// Maps a voxel key to indices into the base lines array; several lines can share one cell.
        /// </summary>
        private readonly Dictionary<int, List<int>> buckets = new();

        public BenchmarkPointQueryer(Vector3[] points, int maxPoints, float voxel, bool projectLines = false, bool enableGpu = false)
        {
            this.voxel = voxel;
            this.projectLines = projectLines;
            this.enableGpu = enableGpu;

            // Keep this as a cheap local model. It is useful for smoke/search tests, not a production planar queryer.
            Vector3[] keep = Downsample(points, 350f, maxPoints, 200000f);
            // 每个点都作为一条线描述体。
            lines = keep.Select((p, i) => new DetourCore.LessMath.LineDef { xyz = p, lmn = Vector3.UnitX, length = 1f, w = 1f, id = i + 1, pivotIdx = i }).ToArray();
            // At this point each kept point has become a LineDef with direction UnitX, length 1,
            // weight 1, id i+1 and pivotIdx i. The loop hashes each of them by its position scaled
            // by voxel.
            for (int i = 0; i < lines.Length; i++)
            {
                int key = DetourCore.LessMath.toId(lines[i].xyz / voxel);
                // A bucket is created on first use with capacity 4; later lines in the same cell
                // are appended.
                if (!buckets.TryGetValue(key, out var bucket))
                    buckets[key] = bucket = new List<int>(4);
                bucket.Add(i);
            }
        }

        /// <summary>
        /// The type argument is ignored, since only line descriptors exist; the search radius is
        /// fixed at 900.
        /// </summary>
        public override Lidar3DOdometry.Queryer3D.NDRet NN(Vector3 v3, int type)
        {
            // 只有线描述体，一律线搜索。
            if (!TryNearest(v3, 900f, out int lineIdx, out float lineDist))
                return new Lidar3DOdometry.Queryer3D.NDRet { idx = -1 };

            // With projectLines the correspondence is the projection of the query onto the line.
            // Otherwise it is the line's stored point with weight 1.
            LessMath.Projected p = projectLines ? DetourCore.LessMath.ProjectPoint2Line(v3, lines[lineIdx]) : new Projected { vec3 = lines[lineIdx].xyz, w = 1f };
            // The weight is the descriptor weight times the projection weight, and d is the
            // distance from the query to the line's stored point, not to the projection.
            return new Lidar3DOdometry.Queryer3D.NDRet { idx = lineIdx, type = 1, proj = p.vec3, w = lines[lineIdx].w * p.w, d = lineDist };
        }

        private bool TryNearest(Vector3 query, float maxDist, out int idx, out float dist)
        {
            idx = -1;
            // best starts at the squared radius, so only candidates strictly closer than maxDist
            // qualify. Squared lengths avoid a square root per candidate.
            float best = maxDist * maxDist;
            int cx = (int)MathF.Floor(query.X / voxel);
            int cy = (int)MathF.Floor(query.Y / voxel);
            int cz = (int)MathF.Floor(query.Z / voxel);
            // Cells to scan on each side: ceil(maxDist/voxel), at least 1. E.g. maxDist 900 and
            // voxel 400 give 3, so 7×7×7 = 343 cells are probed; with voxel 1000 this gives 1 and
            // 27 cells.
            int radiusCells = Math.Max(1, (int)MathF.Ceiling(maxDist / voxel));

            for (int dx = -radiusCells; dx <= radiusCells; dx++)
                for (int dy = -radiusCells; dy <= radiusCells; dy++)
                    for (int dz = -radiusCells; dz <= radiusCells; dz++)
                    {
                        int key = LessMath.toId(cx + dx, cy + dy, cz + dz);
                        if (!buckets.TryGetValue(key, out var bucket))
                            continue;
                        foreach (int i in bucket)
                        {
                            float d2 = (lines[i].xyz - query).LengthSquared();
                            // A strict comparison keeps the earliest candidate among equal
                            // distances, in the order of the dx/dy/dz loops and the bucket order.
                            if (d2 < best)
                            { best = d2; idx = i; }
                        }
                    }

            // When nothing lies within range, idx stays -1 and dist is float.MaxValue.
            dist = idx >= 0 ? MathF.Sqrt(best) : float.MaxValue;
            return idx >= 0;
        }

    }

    /// <summary>
    /// Queryer with mixed plane and line descriptors built from downsampled points, each kind in
    /// its own voxel bucket map so the two can be searched separately.
    /// </summary>
    private sealed class BenchmarkMixedQueryer : Lidar3DOdometry.Queryer3D
    {
        private readonly float voxel;
        private readonly bool enableGpu;
        public override bool UseGpuCorrespondence => enableGpu;
        private readonly Dictionary<int, List<int>> planeBuckets = new();
        private readonly Dictionary<int, List<int>> lineBuckets = new();

        public BenchmarkMixedQueryer(Vector3[] points, int maxPoints, float voxel, bool enableGpu = false)
        {
            this.voxel = voxel;
            this.enableGpu = enableGpu;

            Vector3[] keep = Downsample(points, 300f, maxPoints, 200000f);
            List<DetourCore.LessMath.PlaneDef> planeList = new(keep.Length / 3 + 1);
            List<DetourCore.LessMath.LineDef> lineList = new(keep.Length * 2 / 3 + 1);
            // Capacities match the split below: indices divisible by 3 become planes and the rest
            // become lines.
            for (int i = 0; i < keep.Length; i++)
            {
                Vector3 p = keep[i];
                // Non-finite points are skipped, but i still advances. The split is therefore by
                // position in keep, and pivotIdx refers to that position.
                if (!IsFinite(p))
                    continue;

                // E.g. indices 0, 3 and 6 become planes; 1, 2, 4 and 5 become lines.
                if (i % 3 == 0)
                {
                    // The normal is the direction from the origin to the point when its length
                    // exceeds 10 (squared length above 100), else UnitZ; e.g. (3000,4000,0) gives
                    // (0.6,0.8,0).
                    Vector3 normal = p.LengthSquared() > 100f ? Vector3.Normalize(p) : Vector3.UnitZ;
                    planeList.Add(new DetourCore.LessMath.PlaneDef { xyz = p, lmn = normal, radius = 700f, w = 1f, pivotIdx = i });
                }
                else
                {
                    Vector3 tangent = p.LengthSquared() > 100f ? Vector3.Normalize(p) : Vector3.UnitX;
                    // The line direction is UnitZ crossed with the radial direction: horizontal
                    // and perpendicular to it. E.g. (0.6,0.8,0) gives (-0.8,0.6,0). A nearly
                    // vertical radial makes the cross short (squared length below 0.1), and then
                    // UnitX is used.
                    Vector3 lineDir = Vector3.Cross(Vector3.UnitZ, tangent);
                    if (lineDir.LengthSquared() < 0.1f)
                        lineDir = Vector3.UnitX;
                    else
                        lineDir = Vector3.Normalize(lineDir);
                    lineList.Add(new DetourCore.LessMath.LineDef { xyz = p, lmn = lineDir, length = 650f, w = 1f, id = i + 1, pivotIdx = i });
                }
            }
            // The base-class arrays are assigned before bucketing, so the bucket indices refer to
            // these arrays.
            planes = planeList.ToArray();
            lines = lineList.ToArray();
            for (int i = 0; i < planes.Length; i++)
                AddBucket(planeBuckets, planes[i].xyz, i);
            for (int i = 0; i < lines.Length; i++)
                AddBucket(lineBuckets, lines[i].xyz, i);
        }

        /// <summary>
        /// Search order depends on type. For type 0, planes are tried within 900, then lines within
        /// 1200. For other types, lines are tried within 1200, then planes within 900. A type-0
        /// query that misses planes is never retried against planes.
        /// </summary>
        public override Lidar3DOdometry.Queryer3D.NDRet NN(Vector3 v3, int type)
        {
            if (type == 0 && TryNearest(planeBuckets, planes, v3, 900f, out int pidx, out float pd))
            {
                Projected p = ProjectPoint2Plane(v3, planes[pidx]);
                // Unlike the point queryer, d is not filled in here or in the other returns.
                return new Lidar3DOdometry.Queryer3D.NDRet { idx = pidx, type = 0, proj = p.vec3, w = planes[pidx].w * p.w };
            }
            if (TryNearest(lineBuckets, lines, v3, 1200f, out int lidx, out _))
            {
                Projected p = ProjectPoint2Line(v3, lines[lidx]);
                return new Lidar3DOdometry.Queryer3D.NDRet { idx = lidx, type = 1, proj = p.vec3, w = lines[lidx].w * p.w };
            }
            if (type != 0 && TryNearest(planeBuckets, planes, v3, 900f, out int idx2, out float pd2))
            {
                Projected p = ProjectPoint2Plane(v3, planes[idx2]);
                return new Lidar3DOdometry.Queryer3D.NDRet { idx = idx2, type = 0, proj = p.vec3, w = planes[idx2].w * p.w };
            }
            return new Lidar3DOdometry.Queryer3D.NDRet { idx = -1 };
        }

        /// <summary>
        /// Shared by both maps; the key is formed from the position scaled by voxel, as in the
        /// point queryer's constructor.
        /// </summary>
        private void AddBucket(Dictionary<int, List<int>> buckets, Vector3 point, int idx)
        {
            int key = LessMath.toId(point / voxel);
            if (!buckets.TryGetValue(key, out var bucket))
                buckets[key] = bucket = new List<int>(4);
            bucket.Add(idx);
        }

        /// <summary>
        /// Generic over Descriptor so that one routine searches both the plane and line arrays. The
        /// cube scan, squared-distance test and not-found result are the same as in the point
        /// queryer.
        /// </summary>
        private bool TryNearest<T>(Dictionary<int, List<int>> buckets, T[] descriptors, Vector3 query, float maxDist, out int idx, out float dist) where T : DetourCore.LessMath.Descriptor
        {
            idx = -1;
            float best = maxDist * maxDist;
            int cx = (int)MathF.Floor(query.X / voxel);
            int cy = (int)MathF.Floor(query.Y / voxel);
            int cz = (int)MathF.Floor(query.Z / voxel);
            // The radius in cells follows from maxDist, so the 1200 line search scans a wider cube
            // than the 900 plane search when voxel is below 900.
            int radiusCells = Math.Max(1, (int)MathF.Ceiling(maxDist / voxel));

            for (int dx = -radiusCells; dx <= radiusCells; dx++)
                for (int dy = -radiusCells; dy <= radiusCells; dy++)
                    for (int dz = -radiusCells; dz <= radiusCells; dz++)
                    {
                        int key = LessMath.toId(cx + dx, cy + dy, cz + dz);
                        if (!buckets.TryGetValue(key, out var bucket))
                            continue;
                        foreach (int i in bucket)
                        {
                            float d2 = (descriptors[i].xyz - query).LengthSquared();
                            if (d2 < best)
                            { best = d2; idx = i; }
                        }
                    }

            dist = idx >= 0 ? MathF.Sqrt(best) : float.MaxValue;
            return idx >= 0;
        }
    }
    
}
