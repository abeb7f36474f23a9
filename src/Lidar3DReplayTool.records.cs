/*
 * Declares plain value types that the rest of the replay tool uses to hold per-step scoring
 * diagnostics, a pair of frames with their indices, and a pose with a point count per frame index.
 * They carry data only and have no behaviour.
 */
using System.Numerics;
using System.Text.Json;
using DetourCore;
using DetourCore.Algorithms;
using DetourCore.CartDefinition.Lidar;
using DetourDance.Lidar3D;
using Newtonsoft.Json.Linq;

namespace DetourLite
{
    internal static partial class Lidar3DReplayTool
    {
        /// <summary>
        /// Being a struct, each record is copied on assignment, so changing a field of a copy
        /// leaves the stored value unchanged.
        /// </summary>
        private struct ExportStepDiagnostics
        {
            public float Score;
            public float AcceptedScore;
            public float AcceptedRmse;
            public float ZeroYawScore;
            public float ZeroYawRmse;
            public bool ZeroYawEquivalent;
            public double RawStepYawDeg;
            public double RawYawTrendDeg;
            public float YawObservability;
            public float YawInformation;
            public int CorrespondenceCount;
            public bool YawDegenerate;
            public bool PreserveWeakYaw;
            /// <summary>
            /// Reason is the only reference-type field, so a default-constructed value holds null
            /// here.
            /// </summary>
            public string Reason;
        }

        private struct FramePair
        {
            public string Previous;
            public string Current;
            public int PreviousIndex;
            public int CurrentIndex;
        }

        private struct PoseRecord
        {
            public int FrameIndex;
            public QT_Transform Pose;
            public int Points;
        }
    }
}
