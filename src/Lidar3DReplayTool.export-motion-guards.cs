/*
 * Guards the per-frame motion steps of a lidar replay export by checking each candidate step
 * against the previous motion or a predicted step. Depending on the check, the step is capped in
 * length, blended toward the earlier motion, has its yaw limited or replaced, or is swapped for a
 * prediction or zero step. Every Try method hands back its input unchanged (or a default) and an
 * empty or short reason when it declines, and returns true with the adjusted transform and a
 * formatted reason when it intervenes. BuildRecentExportLocalmap supplies the voxel-averaged point
 * set that TryRegisterExportLocalmap reads through a factory. Several paths end in
 * StabilizeGroundVehicleStep, which keeps only a rotation about Z.
 */
using DetourCore.Algorithms;
using DetourCore;
using DetourDance.Lidar3DSLAM;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace DetourLite;

internal static partial class Lidar3DReplayTool
{
    /// <summary>
    /// Measures the XY displacement from previousPose to candidatePose against the last world step,
    /// previousWorldDelta, and tests it against a set of named patterns gated by score and
    /// correspondenceCount. If no pattern fires it returns false. Otherwise it builds
    /// predictedDelta by capping the step length or blending toward the earlier direction, adds it
    /// to previousPose.T, and picks a rotation from the yaw change.
    /// </summary>
    private static bool TryDampenWorldExportStep(
        QT_Transform previousPose,
        QT_Transform candidatePose,
        Vector3 previousWorldDelta,
        float score,
        int correspondenceCount,
        bool rejected,
        bool preserveSupportedYaw,
        out QT_Transform smoothedPose,
        out string reason)
    {
        // With these defaults, every false return hands back the candidate unchanged with an empty
        // reason.
        smoothedPose = candidatePose;
        reason = "";
        // Rejected steps are never smoothed here.
        if (rejected)
        {
            return false;
        }

        previousPose.computeMat();
        candidatePose.computeMat();
        // Lengths and directions use only X and Y. The Z of deltaVec and previousWorldDelta still
        // flows into the capped and blended results.
        Vector3 deltaVec = candidatePose.T - previousPose.T;
        Vector2 delta = new Vector2(deltaVec.X, deltaVec.Y);
        Vector2 previousDelta = new Vector2(previousWorldDelta.X, previousWorldDelta.Y);
        float deltaLength = delta.Length();
        float previousLength = previousDelta.Length();
        // Steps shorter than one unit in XY are left alone, whatever the other inputs.
        if (deltaLength < 1f)
        {
            return false;
        }

        // Example: previous XY 30, step 300, score 0.7 sets jump. The cap below is then max(35,
        // 30+35) = 65, so the step is scaled to 65.
        bool jump = previousLength < 45f && deltaLength > 260f && score < 0.72f;
        bool isolatedJump = previousLength < 25f && deltaLength > 90f && score < 0.8f;
        bool nearStaticBurst = previousLength < 18f && deltaLength > 60f && deltaLength < 140f && score < 0.62f;
        bool accelerationJump = score < 0.5f && previousLength >= 45f && previousLength < 120f && deltaLength > previousLength + 150f;
        bool movingAccelerationJump = score < 0.62f && previousLength >= 100f && deltaLength > previousLength + 115f;
        bool highSpeedAccelerationJump = score < 0.66f && previousLength >= 420f && deltaLength > previousLength + Math.Max(220f, previousLength * 0.18f);
        float cos = 1f;
        float forward = deltaLength;
        float lateral = 0f;
        // Direction is only measured when both steps are long enough. Otherwise cos stays 1,
        // forward equals the step length and lateral is 0, and every flag that requires
        // directional stays false.
        bool directional = previousLength > 15f && deltaLength > 18f;
        if (directional)
        {
            // forwardAxis is the unit previous direction, forward is the projection onto it, and
            // lateral is the absolute 2D cross product, i.e. the sideways distance. Example:
            // previous (100,0), step (80,60) gives cos 0.8, forward 80, lateral 60.
            cos = Vector2.Dot(delta, previousDelta) / Math.Max(1e-6f, deltaLength * previousLength);
            Vector2 forwardAxis = previousDelta * (1f / Math.Max(1e-6f, previousLength));
            forward = Vector2.Dot(delta, forwardAxis);
            lateral = MathF.Abs(delta.X * forwardAxis.Y - delta.Y * forwardAxis.X);
        }

        // Absolute normalised difference of the two YawDegrees values. Many flags below need it
        // under 0.18 (yawStable), so they only fire for translation changes without rotation.
        double yawDelta = Math.Abs(NormalizeDegrees(YawDegrees(candidatePose) - YawDegrees(previousPose)));
        bool yawStable = yawDelta < 0.18;
        bool directionKink = yawStable && directional && score < 0.45f
            && previousLength >= 70f && previousLength < 700f
            && deltaLength > previousLength + 70f
            && cos < 0.90f;
        bool modestDirectionKink =
            yawStable && directional && score < 0.66f
            && previousLength >= 260f && previousLength < 1300f
            && deltaLength > previousLength + Math.Max(180f, previousLength * 0.18f)
            && forward > previousLength * 0.6f
            && lateral > Math.Max(150f, previousLength * 0.2f)
            && cos < 0.975f;
        bool balancedLateralDirectionKink =
            yawStable && directional && score < 0.66f
            && previousLength >= 260f && deltaLength >= 260f
            && forward > previousLength * 0.55f
            && Math.Abs(deltaLength - previousLength) <= Math.Max(260f, previousLength * 0.32f)
            && lateral > Math.Max(120f, previousLength * 0.22f)
            && cos < 0.95f;
        // A short step that turns back against the previous one, or one shorter than 85 that is
        // sideways or has a very different length, counts as a short-range outlier unless the
        // score is high.
        bool shortReverse = directional && cos < -0.25f
            && Math.Max(deltaLength, previousLength) < 150f && score < 0.82f;
        bool shortOrthogonalOrMisaligned = directional
            && Math.Max(deltaLength, previousLength) < 85f
            && ((cos < 0.35f && score < 0.86f)
                || (Math.Abs(deltaLength - previousLength) > Math.Max(18f, previousLength * 0.55f) && score < 0.86f));
        // Uses the full 3D difference between the two steps, not just XY, for the size test.
        bool sharpDirectionKink =
            directional
            && cos < 0.10f
            && Math.Max(deltaLength, previousLength) < 260f
            && (deltaVec - previousWorldDelta).Length() > Math.Max(45f, previousLength * 0.55f)
            && score < 0.80f;
        // Three tiers of lateral outlier with a mostly forward step. Lower scores allow smaller
        // previous lengths and need a larger lateral share; the third tier covers steps of 1000 or
        // more with a small lateral fraction.
        bool modestLowSupportDirectionJump =
            yawStable && directional
            && previousLength >= 160f && deltaLength >= 160f
            && forward > previousLength * 0.7f
            && ((score < 0.42f
                && previousLength >= 160f && deltaLength >= 160f
                && lateral > Math.Max(130f, previousLength * 0.4f)) ||
                (score < 0.50f
                && previousLength >= 260f && deltaLength >= 260f
                && lateral > Math.Max(150f, previousLength * 0.28f)) ||
                (score < 0.60f
                && previousLength >= 1000f
                && lateral > Math.Max(180f, previousLength * 0.08f)));
        // The three deceleration patterns catch a step that keeps direction (cos near 1) but drops
        // sharply in length. The required previous speed rises from 220 to 900 as the allowed
        // score rises.
        bool veryLowSupportDecelerationJump = yawStable && directional
            && score < 0.45f
            && previousLength >= 220f
            && deltaLength < previousLength - Math.Max(150f, previousLength * 0.25f)
            && cos > 0.85f;
        bool movingLowSupportDecelerationJump = yawStable && directional
            && score < 0.56f
            && previousLength >= 420f
            && deltaLength < previousLength - Math.Max(260f, previousLength * 0.30f)
            && cos > 0.95f;
        bool highSpeedDecelerationJump = yawStable && directional
            && score < 0.60f
            && previousLength >= 900f
            && deltaLength < previousLength - Math.Max(180f, previousLength * 0.14f)
            && cos > 0.985f;
        // A zero correspondenceCount never counts as lowSupport. A step with 700–899
        // correspondences and a score of 0.58–0.72 is both lowSupport and goodSupport.
        bool lowSupport = correspondenceCount > 0 && correspondenceCount < 900 && score < 0.72f;
        bool goodSupport = correspondenceCount >= 700 && score >= 0.58f;
        // preservedYawSwing does not depend on preserveSupportedYaw. The other two preserved-yaw
        // patterns need that flag and a minimum correspondence count.
        bool preservedYawSwing = yawDelta >= 0.45f
            && score >= 0.46f
            && correspondenceCount >= 760
            && deltaLength < 95f
            && previousLength < 95f;
        bool preservedYawRotation = preserveSupportedYaw
            && yawDelta >= 0.035f
            && yawDelta < 0.45f
            && score >= 0.36f
            && correspondenceCount >= 480
            && Math.Max(deltaLength, previousLength) < 260f;
        // A short turn with visible yaw whose step is misaligned, sideways or changes length. It
        // is handled by its own shortened branch rather than being let through.
        bool preservedYawShortTurn = preserveSupportedYaw
            && yawDelta >= 0.45f
            && yawDelta <= 2.6f
            && deltaLength > 6f
            && Math.Max(deltaLength, previousLength) < 110f
            && score < 0.72f
            && correspondenceCount >= 540
            && ((!directional || cos < 0.75f)
                || lateral > Math.Max(20f, previousLength * 0.45f)
                || Math.Abs(deltaLength - previousLength) > Math.Max(18f, previousLength * 0.55f));
        // When a supported rotation explains the motion, the short-range flags are cleared so the
        // step passes unchanged. preservedYawShortTurn overrides this, and the flags stay set.
        if ((preservedYawSwing || preservedYawRotation) && !preservedYawShortTurn)
        {
            shortReverse = false;
            shortOrthogonalOrMisaligned = false;
            sharpDirectionKink = false;
            nearStaticBurst = false;
        }

        // A fast, nearly collinear step whose length differs from the previous one by a moderate
        // amount. Example: previous 1000, step 1100, cos 0.99, score 0.5, 800 correspondences: the
        // difference of 100 lies between max(70, 35) and max(420, 240), so it fires.
        bool directionalSpeedJump = yawStable && directional
            && (score < 0.66f || lowSupport)
            && !goodSupport
            && previousLength >= 700f && deltaLength >= 700f
            && cos > 0.982f
            && Math.Abs(deltaLength - previousLength) > Math.Max(70f, previousLength * 0.035f)
            && Math.Abs(deltaLength - previousLength) < Math.Max(420f, previousLength * 0.24f);
        // Only used later to decide whether the lateral excursion counts as short.
        float highSpeedForwardPullbackFloor = Math.Max(110f, previousLength * 0.075f);
        // Minimum lateral offset for the pullback pattern. Example: previous 2000, score 0.6 gives
        // max(85, 110) = 110.
        float directionalForwardPullback = Math.Max(score < 0.68f ? 85f : 105f, previousLength * (score < 0.68f ? 0.055f : 0.065f));
        bool directionalHighSpeedForwardPullback = yawStable && directional
            && score < 0.78f && (!goodSupport) && previousLength >= 700f && deltaLength >= 700f
            && cos > 0.965f
            && lateral > directionalForwardPullback
            && lateral < Math.Max(520f, previousLength * 0.32f)
            && Math.Abs(deltaLength - previousLength) < Math.Max(460f, previousLength * 0.28f);
        // No pattern matched, so the candidate is kept as is.
        if (!jump && !isolatedJump && !nearStaticBurst && !accelerationJump && !movingAccelerationJump && !highSpeedAccelerationJump
            && !shortReverse && !shortOrthogonalOrMisaligned && !directionKink && !modestDirectionKink && !balancedLateralDirectionKink && !sharpDirectionKink && !modestLowSupportDirectionJump
            && !veryLowSupportDecelerationJump
            && !movingLowSupportDecelerationJump
            && !highSpeedDecelerationJump
            && !directionalSpeedJump
            && !directionalHighSpeedForwardPullback
            && !preservedYawShortTurn)
        {
            return false;
        }

        Vector3 predictedDelta;
        // The capping branch wins over every damping branch. directionKink alone does not enter
        // here and is only blended below when a cap flag is also set.
        if (jump || isolatedJump || nearStaticBurst || accelerationJump || movingAccelerationJump || highSpeedAccelerationJump || modestDirectionKink)
        {
            // movingAccelerationJump, highSpeedAccelerationJump and modestDirectionKink all use
            // the last expression. Example: previous 500, score 0.6 gives 500 + 70 = 570.
            float maxReasonable = jump ? Math.Max(35f, previousLength + 35f)
                : isolatedJump ? Math.Max(25f, previousLength + 25f)
                : nearStaticBurst ? Math.Max(18f, previousLength + 18f)
                : accelerationJump ? previousLength + (score < 0.45f ? 35f : 70f)
                : previousLength + (score < 0.52f ? 35f : score < 0.62f ? 70f : 140f);
            // Once a cap flag is set, a step already within the cap returns false. The damping
            // branches below are not tried.
            if (deltaLength <= maxReasonable)
            {
                return false;
            }

            // Scales the full 3D step, so the candidate direction and its Z share are kept.
            Vector3 capped = deltaVec * (maxReasonable / Math.Max(1e-6f, deltaLength));
            if (directionKink || modestDirectionKink)
            {
                // The previous step rescaled so its XY length equals the cap. The blend weight is
                // the share taken from the capped candidate. Example: directionKink at score 0.3
                // keeps 90% of the previous direction.
                Vector3 previousOrientedDelta = previousWorldDelta * (maxReasonable / Math.Max(1e-6f, previousLength));
                float followWeight = directionKink
                    ? (score < 0.35f ? 0.10f : 0.16f)
                    : (score < 0.55f ? 0.18f : 0.26f);
                predictedDelta = Vector3.Lerp(previousOrientedDelta, capped, followWeight);
            }
            else
            {
                predictedDelta = capped;
            }

            reason = $"world motion capped score={score:0.000} xy={deltaLength:0.0}->{maxReasonable:0.0} prevXY={previousLength:0.0} cos={cos:0.000} burst={(jump ? 1 : 0)} isolated={(isolatedJump ? 1 : 0)} nearStaticBurst={(nearStaticBurst ? 1 : 0)} accel={(accelerationJump || movingAccelerationJump || highSpeedAccelerationJump ? 1 : 0)} dirKink={(directionKink ? 1 : 0)} modDirKink={(modestDirectionKink ? 1 : 0)}";
        }
        else
        {
            // The branches are tried in this order, so a step with several flags takes the first
            // match. A step flagged only by directionKink, shortReverse or sharpDirectionKink
            // reaches the generic weight in the last branch.
            if (directionalSpeedJump)
            {
                const float maxForwardPullback = 55f;
                // Example: previous 1000, step 1100 gives maxReasonable max(55, 25) = 55, so the
                // target is 1055 along the previous direction, keeping the candidate Z.
                float maxReasonable = Math.Max(maxForwardPullback, previousLength * 0.025f);
                float clampedForward = MathF.Max(
                    -maxReasonable,
                    MathF.Min(maxReasonable, deltaLength - previousLength));
                float predictedForward = Math.Max(1f, previousLength + clampedForward);
                Vector2 predictedXy = previousDelta / Math.Max(1e-6f, previousLength) * predictedForward;
                predictedDelta = new Vector3(predictedXy.X, predictedXy.Y, deltaVec.Z);
                reason = $"world motion damped score={score:0.000} xy={deltaLength:0.0} prevXY={previousLength:0.0} targetXY={predictedForward:0.0} cos={cos:0.000} lateral={lateral:0.0} yaw={yawDelta:0.000} corr={correspondenceCount} lowSupport={(lowSupport ? 1 : 0)} weight=longJerk shortReverse=0 nearStatic=0 mediumReverse=0 lateralOutlier=0 dirKink=0 decelDrop=0 longJerk=1";
            }
            else if (directionalHighSpeedForwardPullback)
            {
                // lateralAxis is the previous direction turned by +90°. sideSign is the signed
                // lateral offset, not just its sign, and only a weighted share of it is kept.
                Vector2 forwardAxisRaw = previousDelta / Math.Max(1e-6f, previousLength);
                Vector2 lateralAxis = new Vector2(-forwardAxisRaw.Y, forwardAxisRaw.X);
                float sideSign = Vector2.Dot(delta, lateralAxis);
                float pullback = Math.Max(65f, previousLength * (score < 0.68f ? 0.03f : 0.045f));
                // Forward motion is clamped to previous ± pullback. Example: previous 2000, score
                // 0.6 gives pullback max(65, 60) = 65, so a forward value of 2100 becomes 2065.
                float predictedForward = MathF.Max(previousLength - pullback, MathF.Min(previousLength + pullback, forward));
                bool shortSideExcursion = lateral <= highSpeedForwardPullbackFloor;
                // A small side excursion keeps 42–62% of the offset, a larger one only 14–30%,
                // rising with score.
                float sideWeight = shortSideExcursion
                    ? (score >= 0.72f ? 0.62f : score >= 0.64f ? 0.52f : 0.42f)
                    : (score >= 0.72f ? 0.30f : score >= 0.64f ? 0.20f : 0.14f);
                Vector2 predictedXy = forwardAxisRaw * predictedForward + lateralAxis * (sideSign * sideWeight);
                predictedDelta = new Vector3(predictedXy.X, predictedXy.Y, deltaVec.Z);
                reason = $"world motion damped score={score:0.000} xy={deltaLength:0.0} prevXY={previousLength:0.0} targetFwd={predictedForward:0.0} cos={cos:0.000} lateral={lateral:0.0} yaw={yawDelta:0.000} weight=longLat:{sideWeight:0.00} marginal={(shortSideExcursion ? 1 : 0)} shortReverse=0 nearStatic=0 mediumReverse=0 lateralOutlier=0 dirKink=0 decelDrop=0 longJerk=0 longLat=1";
            }
            else if (shortOrthogonalOrMisaligned || preservedYawShortTurn)
            {
                if (preservedYawShortTurn)
                {
                    // Limits the step to the previous length plus 18 (minimum 18) when direction
                    // is known, or to 28 otherwise. A shorter candidate keeps its own length.
                    float preservedForward = directional
                        ? Math.Min(deltaLength, Math.Max(18f, previousLength + 18f))
                        : Math.Min(deltaLength, 28f);
                    Vector3 preservedDelta = deltaVec * (preservedForward / Math.Max(1e-6f, deltaLength));
                    float preservedWeight;
                    if (directional)
                    {
                        // The previous step is rescaled to at most preservedForward and blended so
                        // that only 6% (turning back) or 10% of the candidate direction survives.
                        Vector3 previousOrientedPreservedDelta = previousWorldDelta * (Math.Min(preservedForward, Math.Max(1f, previousLength)) / Math.Max(1e-6f, previousLength));
                        preservedWeight = cos < -0.25f ? 0.06f : 0.10f;
                        predictedDelta = Vector3.Lerp(previousOrientedPreservedDelta, preservedDelta, preservedWeight);
                    }
                    else
                    {
                        preservedWeight = 1f;
                        predictedDelta = preservedDelta;
                    }
                    reason = $"world motion damped score={score:0.000} xy={deltaLength:0.0} prevXY={previousLength:0.0} targetXY={preservedForward:0.0} cos={cos:0.000} lateral={lateral:0.0} yaw={yawDelta:0.000} weight={preservedWeight:0.00} preservedYawStatic=1 shortReverse={(shortReverse ? 1 : 0)} nearStatic=1 mediumReverse={(sharpDirectionKink ? 1 : 0)} lateralOutlier=0 dirKink=0 decelDrop=0 longJerk=0";
                }
                else
                {
                    float shortFallbackWeight = cos < -0.25f ? 0.08f : 0.14f;
                    // Both steps are shrunk to 35% before blending, so the result is a short step.
                    // Example: weight 0.14 gives 0.35 × (0.86 × previous + 0.14 × candidate).
                    predictedDelta = Vector3.Lerp(previousWorldDelta * 0.35f, deltaVec * 0.35f, shortFallbackWeight);
                    reason = $"world motion damped score={score:0.000} xy={deltaLength:0.0} prevXY={previousLength:0.0} cos={cos:0.000} lateral={lateral:0.0} yaw={yawDelta:0.000} weight={shortFallbackWeight:0.00} shortReverse={(shortReverse ? 1 : 0)} nearStatic=1 mediumReverse=0 lateralOutlier=0 dirKink=0 decelDrop=0 longJerk=0";
                }
            }
            else
            {
                float fallbackWeight;
                // The weight is the share of the candidate step kept in the 3D blend from
                // previousWorldDelta. Higher scores keep more of the candidate.
                if (modestLowSupportDirectionJump || veryLowSupportDecelerationJump || movingLowSupportDecelerationJump || highSpeedDecelerationJump)
                {
                    fallbackWeight = score >= 0.55f ? 0.20f : 0.12f;
                }
                else if (balancedLateralDirectionKink)
                {
                    fallbackWeight = score >= 0.55f ? 0.20f : 0.14f;
                }
                else
                {
                    fallbackWeight = score >= 0.75f ? 0.18f : score >= 0.55f ? 0.14f : 0.10f;
                }
                predictedDelta = Vector3.Lerp(previousWorldDelta, deltaVec, fallbackWeight);
                reason = $"world motion damped score={score:0.000} xy={deltaLength:0.0} prevXY={previousLength:0.0} cos={cos:0.000} lateral={lateral:0.0} yaw={yawDelta:0.000} weight={fallbackWeight:0.00} shortReverse={(shortReverse ? 1 : 0)} nearStatic=0 mediumReverse={(sharpDirectionKink ? 1 : 0)} lateralOutlier={(modestLowSupportDirectionJump ? 1 : 0)} dirKink={(balancedLateralDirectionKink ? 1 : 0)} decelDrop={(veryLowSupportDecelerationJump || movingLowSupportDecelerationJump || highSpeedDecelerationJump ? 1 : 0)} longJerk=0";
            }
        }

        // A yaw change of 0.006 or more keeps the candidate rotation; a smaller change reuses the
        // previous rotation. Position is always previousPose.T plus predictedDelta.
        Quaternion preservedRotation = yawDelta >= 0.006f ? candidatePose.Q : previousPose.Q;
        smoothedPose = QT_Transform.Create(preservedRotation, previousPose.T + predictedDelta);
        smoothedPose.computeMat();
        return true;
    }

    /// <summary>
    /// Limits the yaw of a relative step when match support is weak, using three tiers. Steps under
    /// 220 XY get a fixed small cap. Longer steps may get a medium cap, and then a cap tied to the
    /// heading of the step's own motion. Translation is always kept, and the result is a pure
    /// rotation about Z.
    /// </summary>
    private static bool TryAlignWeakExportYawToMotion(
        QT_Transform previousPose,
        QT_Transform step,
        Vector3 previousWorldDelta,
        float score,
        int correspondenceCount,
        bool preserveWeakYaw,
        out QT_Transform adjusted,
        out string reason)
    {
        adjusted = step;
        reason = "";
        step.computeMat();
        previousPose.computeMat();

        double yaw = NormalizeDegrees(YawDegrees(step));
        double absYaw = Math.Abs(yaw);
        // Yaw under 0.35 is never adjusted, and preserveWeakYaw turns the method off entirely.
        if (absYaw < 0.35)
        {
            return false;
        }

        if (preserveWeakYaw)
        {
            return false;
        }

        float deltaLength = new Vector2(step.T.X, step.T.Y).Length();
        Vector2 previousDelta = new Vector2(previousWorldDelta.X, previousWorldDelta.Y);
        float previousLength = previousDelta.Length();
        // A zero correspondenceCount escapes the count-only tests but still meets the tests that
        // pair a score bound with a count bound, such as score < 0.48 with a count under 760.
        bool veryWeakSupport = score < 0.42f || (correspondenceCount > 0 && correspondenceCount < 580);
        bool weakSupport = (score < 0.48f && correspondenceCount < 760) || veryWeakSupport;
        bool veryWeakModerateSupport = (score < 0.58f && correspondenceCount < 820) || score < 0.52f || (correspondenceCount > 0 && correspondenceCount < 700);

        if (deltaLength < 220f)
        {
            if (!veryWeakModerateSupport)
            {
                return false;
            }

            // Example: a step of 100 with yaw −0.5 gives cap 0.10. Since 0.5 exceeds 0.13, the yaw
            // becomes −0.10. The 0.03 margin leaves yaw just above the cap untouched.
            double cap = deltaLength < 40f ? 0.04 : deltaLength < 120f ? 0.10 : 0.20;
            if (absYaw <= cap + 0.03)
            {
                return false;
            }

            double signedCap = Math.Sign(yaw) * cap;
            // Builds the rotation about Z alone, so any other rotation in the step is dropped.
            Quaternion smallMotionYaw = Quaternion.CreateFromAxisAngle(
                Vector3.UnitZ,
                (float)(signedCap * Math.PI / 180d));
            adjusted = QT_Transform.Create(smallMotionYaw, step.T);
            adjusted.computeMat();
            reason = $"weak small-motion yaw capped yaw={yaw:0.000}->{signedCap:0.000} score={score:0.000} corr={correspondenceCount} xy={deltaLength:0.0} prevXY={previousLength:0.0}";
            return true;
        }

        // Steps of 220 or more need weakSupport for either of the later tiers.
        if (!weakSupport)
        {
            return false;
        }

        bool mediumWeakYawBudget =
            deltaLength < 1500f
            && absYaw > 0.55
            && ((score < 0.44f) || (correspondenceCount > 0 && correspondenceCount < 650) || (score < 0.48f && correspondenceCount < 760));
        // If yaw is already within the medium cap plus margin, control falls through to the
        // motion-aligned tier instead of returning.
        if (mediumWeakYawBudget)
        {
            // A zero count counts as under 620, so it gets the tighter 0.35 cap.
            double mediumCap = veryWeakSupport || correspondenceCount < 620 ? 0.35 : 0.50;
            if (absYaw > mediumCap + 0.03)
            {
                double signedMediumCap = Math.Sign(yaw) * mediumCap;
                Quaternion mediumYaw = Quaternion.CreateFromAxisAngle(
                    Vector3.UnitZ,
                    (float)(signedMediumCap * Math.PI / 180d));
                adjusted = QT_Transform.Create(mediumYaw, step.T);
                adjusted.computeMat();
                reason = $"weak medium-motion yaw capped yaw={yaw:0.000}->{signedMediumCap:0.000} score={score:0.000} corr={correspondenceCount} xy={deltaLength:0.0} prevXY={previousLength:0.0}";
                return true;
            }
        }

        // The motion-aligned tier needs a step of at most 1500 and a previous step of at least 90
        // to give a usable heading.
        if (deltaLength > 1500f || previousLength < 90f)
        {
            return false;
        }

        // The step translation is rotated by the previous pose's rotation. motionYaw is its XY
        // heading minus the heading of the previous world step, normalised.
        Vector3 localT = Vector3.Transform(step.T, previousPose.Q);
        Vector2 localXY = new Vector2(localT.X, localT.Y);
        if (localXY.Length() < 90f)
        {
            return false;
        }

        double previousYawDegrees = Math.Atan2(previousDelta.Y, previousDelta.X) * 180d / Math.PI;
        double motionYaw = NormalizeDegrees(Math.Atan2(localXY.Y, localXY.X) * 180d / Math.PI - previousYawDegrees);
        double yawMismatch = Math.Abs(NormalizeDegrees(yaw - motionYaw));
        // Example: motionYaw 0.2 gives max(0.28, 0.27+0.18) = 0.45. Only a larger disagreement
        // between step yaw and motion heading continues.
        double minMismatch = Math.Max(0.28, Math.Abs(motionYaw) * 1.35 + 0.18);
        if (yawMismatch <= minMismatch)
        {
            return false;
        }

        // Example: motionYaw 0.2, score 0.45, 700 correspondences gives cap 0.44. With yaw 1.0 and
        // the same sign, the result is 0.2 + min(0.24, 0.12) = 0.32.
        double motionAlignedCap = Math.Max(
            0.18,
            Math.Abs(motionYaw) + (score < 0.42f || correspondenceCount < 620 ? 0.16 : 0.24));
        if (absYaw <= motionAlignedCap + 0.03)
        {
            return false;
        }

        double alignedYaw = Math.Sign(yaw) * motionAlignedCap;
        if (Math.Abs(motionYaw) >= 0.08 && Math.Sign(motionYaw) == Math.Sign(yaw))
        {
            alignedYaw = motionYaw + Math.Sign(yaw) * Math.Min(motionAlignedCap - Math.Abs(motionYaw), 0.12);
        }

        Quaternion aligned = Quaternion.CreateFromAxisAngle(
            Vector3.UnitZ,
            (float)(alignedYaw * Math.PI / 180d));
        adjusted = QT_Transform.Create(aligned, step.T);
        adjusted.computeMat();
        reason = $"weak yaw motion-aligned yaw={yaw:0.000}->{alignedYaw:0.000} motionYaw={motionYaw:0.000} score={score:0.000} corr={correspondenceCount} xy={deltaLength:0.0} prevXY={previousLength:0.0}";
        return true;
    }

    /// <summary>
    /// Keeps the candidate translation but takes the predicted rotation when the two yaws differ by
    /// 0.18–1.35. This applies only at score &lt; 0.68 with both XY lengths under 900, then reduces
    /// the result to a rotation about Z. Larger yaw differences are left to the other checks.
    /// </summary>
    private static bool TryLockInconsistentStepYaw(
        QT_Transform candidate,
        QT_Transform predicted,
        float score,
        out QT_Transform locked,
        out string reason)
    {
        locked = candidate;
        reason = "";
        if (predicted.T.Length() < 25f)
        {
            return false;
        }

        candidate.computeMat();
        predicted.computeMat();
        Vector2 candidateXY = new Vector2(candidate.T.X, candidate.T.Y);
        Vector2 predictedXY = new Vector2(predicted.T.X, predicted.T.Y);
        float candidateLength = candidateXY.Length();
        float predictedLength = predictedXY.Length();
        double yawDiff = Math.Abs(NormalizeDegrees(YawDegrees(candidate) - YawDegrees(predicted)));
        if (yawDiff < 0.18)
        {
            return false;
        }

        bool weakOrModerateSupport = score < 0.68f;
        bool yawDiffNotTriggerSized = yawDiff <= 1.35;
        bool slowOrModerateMotion = Math.Max(candidateLength, predictedLength) < 900f;
        if (!yawDiffNotTriggerSized || !weakOrModerateSupport || !slowOrModerateMotion)
        {
            return false;
        }

        locked = QT_Transform.Create(predicted.Q, candidate.T);
        locked = StabilizeGroundVehicleStep(locked);
        locked.computeMat();
        reason = $"inconsistent yaw locked score={score:0.000} yawDiff={yawDiff:0.000}deg candXY={candidateLength:0.0} predXY={predictedLength:0.0}; keeping scan translation";
        return true;
    }

    /// <summary>
    /// When either scan has fewer than 120 points, replaces the step. It uses the Z-only predicted
    /// step if that is at least 25 long and not judged implausible, otherwise QT_Transform.Zero. A
    /// false return also leaves fallback as QT_Transform.Zero.
    /// </summary>
    private static bool TryUseSparseEvidenceFallback(
        int previousPoints,
        int currentPoints,
        QT_Transform predicted,
        Options options,
        out QT_Transform fallback,
        out string reason)
    {
        fallback = QT_Transform.Zero;
        reason = "";
        int supportPoints = Math.Min(previousPoints, currentPoints);
        // A negative count is treated as zero, which always triggers the fallback.
        if (supportPoints <= 0)
        {
            supportPoints = 0;
        }

        if (supportPoints >= 120)
        {
            return false;
        }

        bool predictedUsable = predicted.T.Length() >= 25f && !IsExportImplausible(predicted, options);
        fallback = predictedUsable ? StabilizeGroundVehicleStep(predicted) : QT_Transform.Zero;
        fallback.computeMat();
        reason = $"sparse scan evidence prev={previousPoints} cur={currentPoints}; using {(predictedUsable ? "predicted step" : "zero fallback")}";
        return true;
    }

    /// <summary>
    /// Merges up to the last 8 frames into the last pose's frame and averages the points per voxel
    /// key. If the centroids exceed the target, they are thinned evenly. An empty array is returned
    /// for fewer than 3 frames, mismatched counts or no usable points.
    /// </summary>
    private static Vector3[] BuildRecentExportLocalmap(IReadOnlyList<Vector3[]> frames, IReadOnlyList<QT_Transform> poses, Options options)
    {
        if (frames == null || poses == null || frames.Count < 3 || frames.Count != poses.Count)
        {
            return Array.Empty<Vector3>();
        }

        QT_Transform lastPose = poses[poses.Count - 1];
        lastPose.computeMat();
        int start = Math.Max(0, frames.Count - 8);
        // Example: MaxPoints 1000 gives max(6000, 3000) = 6000. MaxPoints 4000 gives 12000, and
        // the value never exceeds 16000.
        int targetLocalmapPoints = Math.Min(16000, Math.Max(6000, options.MaxPoints * 3));
        Dictionary<int, (Vector3 Sum, int Count)> voxels = new Dictionary<int, (Vector3 Sum, int Count)>(targetLocalmapPoints * 2);
        for (int frameIndex = start; frameIndex < frames.Count; frameIndex++)
        {
            Vector3[] frame = frames[frameIndex];
            if (frame == null || frame.Length == 0)
            {
                continue;
            }

            // Each frame is mapped by the transform Solve returns for its pose against the last
            // pose.
            QT_Transform toLast = poses[frameIndex].Solve(lastPose);
            toLast.computeMat();
            // Example: 30000 points with MaxPoints 1000 gives max(600, 500) = 600 and a stride of
            // 50.
            int stride = Math.Max(1, frame.Length / Math.Max(600, options.MaxPoints / 2));
            for (int idx = 0; idx < frame.Length; idx += stride)
            {
                Vector3 p = frame[idx];
                // Drops non-finite points and points with squared length under 100 or over 4e10,
                // i.e. radius under 10 or over 200000.
                if (!IsFinite(p) || p.LengthSquared() < 100f || p.LengthSquared() > 4e10f)
                {
                    continue;
                }

                Vector3 world = toLast.Transform(p);
                if (!IsFinite(world))
                {
                    continue;
                }

                // Points are scaled by 1/180 before LessMath.toId, so all points sharing a key are
                // averaged together.
                int key = LessMath.toId(world / 180f);
                // A new key leaves cell at its zero default. Because the tuple is a value, it must
                // be written back to the dictionary after updating.
                voxels.TryGetValue(key, out var cell);
                cell.Sum += world;
                cell.Count++;
                voxels[key] = cell;
                // break leaves only the current frame. Each later frame can still add one new key
                // before the check fires again.
                if (voxels.Count > targetLocalmapPoints * 3)
                {
                    break;
                }
            }
        }

        if (voxels.Count == 0)
        {
            return Array.Empty<Vector3>();
        }

        Vector3[] sampled = voxels.Values
            .Select(a => a.Sum / a.Count)
            .Where(IsFinite)
            .ToArray();
        if (sampled.Length <= targetLocalmapPoints)
        {
            return sampled;
        }

        // Preserve voxel-centroid spatial spread. A simple index stride can alias
        // with the map ordering and produce a high-scoring but too-small localmap.
        float step = (float)sampled.Length / targetLocalmapPoints;
        // Example: 20000 centroids with a target of 6000 gives step 3.33, taking indices 0, 3, 6,
        // 10 and so on across the whole array.
        return Enumerable.Range(0, targetLocalmapPoints)
            .Select(i => sampled[Math.Min(sampled.Length - 1, (int)(i * step))])
            .ToArray();
    }

    /// <summary>
    /// Registers the current scan against a recent local map, starting from the predicted step. The
    /// step is accepted only if the score reaches a bound tied to scanScore, IsExportImplausible
    /// does not flag it and IsExportMotionInconsistent finds no inconsistency. localQt and
    /// localScore are updated after registration even when it returns false.
    /// </summary>
    private static bool TryRegisterExportLocalmap(
        Vector3[] current,
        Vector3[] sampledCurrent,
        int[] types,
        QT_Transform predicted,
        Func<Vector3[]>? recentLocalmapFactory,
        Options options,
        float scanScore,
        out QT_Transform localQt,
        out float localScore,
        out string reason)
    {
        localQt = predicted;
        localScore = 0f;
        reason = "not attempted";
        // The factory is called only past this check, so no map is built for a missing factory or
        // a predicted step under 25.
        if (recentLocalmapFactory == null || predicted.T.Length() < 25f)
        {
            return false;
        }

        Vector3[] localmap = recentLocalmapFactory();
        if (localmap.Length < 1_200)
        {
            reason = $"localmap too small points={localmap.Length}";
            return false;
        }

        int localmapLimit = Math.Min(options.MaxPoints, 2600);
        BenchmarkPointQueryer queryer = new BenchmarkPointQueryer(localmap, Math.Max(localmapLimit, 3200), 420f, false, false);
        // Pre-sampled points are reused when given; otherwise current is passed through
        // Downsample.
        Vector3[] sampled = sampledCurrent != null && sampledCurrent.Length > 0
            ? sampledCurrent
            : Downsample(current, 350f, localmapLimit, 200_000f);
        if (sampled.Length < 300)
        {
            reason = $"current sample too small points={sampled.Length}";
            return false;
        }

        // Types are used only when their count matches the sample. Otherwise every point gets type
        // 1.
        int[] sampledTypes = types != null && types.Length == sampled.Length ? types : Enumerable.Repeat(1, sampled.Length).ToArray();
        Lidar3DOdometry.ICP3DResult local = Lidar3DOdometry.RegisterScan(
            queryer,
            sampled,
            sampledTypes,
            predicted,
            iteration: 5,
            minMatchesPerType: 2,
            metricScoring: false);
        localQt = local.qt;
        // A sub-degree rotation change from the prediction is dropped first; the result is then
        // reduced to a rotation about Z.
        localQt = StabilizeGroundVehicleStep(LockSubdegreeLocalmapOrientation(localQt, predicted));
        localQt.computeMat();
        localScore = local.score;
        bool motionConsistent = !IsExportMotionInconsistent(localQt, predicted, out string motionReason);
        // scanScore × 0.65, clamped to 0.22–0.55. Example: scanScore 0.6 gives 0.39, and 0.2 gives
        // 0.22.
        float minimumLocalScore = Math.Max(0.22f, Math.Min(0.55f, scanScore * 0.65f));
        if (local.score >= minimumLocalScore && !IsExportImplausible(localQt, options) && motionConsistent)
        {
            reason = $"points={localmap.Length} minScore={minimumLocalScore:0.000}";
            return true;
        }

        reason = $"score={local.score:0.000} minScore={minimumLocalScore:0.000} t={localQt.T.Length():0.0} rot={RotationDegrees(localQt):0.00} consistent={(motionConsistent ? 1 : 0)} {motionReason}";
        return false;
    }

    /// <summary>
    /// Returns the initial rotation with the candidate translation when the residual from
    /// candidate.Solve(initial) rotates by less than one degree. Otherwise returns the candidate
    /// unchanged.
    /// </summary>
    private static QT_Transform LockSubdegreeLocalmapOrientation(QT_Transform candidate, QT_Transform initial)
    {
        candidate.computeMat();
        initial.computeMat();
        QT_Transform residual = candidate.Solve(initial);
        residual.computeMat();
        if (RotationDegrees(residual) >= 1.0)
        {
            return candidate;
        }

        QT_Transform locked = QT_Transform.Create(initial.Q, candidate.T);
        locked.computeMat();
        return locked;
    }

    /// <summary>
    /// Flags a candidate whose translation, yaw or XY direction strays too far from the prediction.
    /// Predictions under 25 and small motions are never flagged. The limits grow with the predicted
    /// length and predicted yaw.
    /// </summary>
    private static bool IsExportMotionInconsistent(QT_Transform candidate, QT_Transform predicted, out string reason)
    {
        reason = "";
        if (predicted.T.Length() < 25f)
        {
            return false;
        }

        candidate.computeMat();
        predicted.computeMat();
        Vector2 candidateXY = new Vector2(candidate.T.X, candidate.T.Y);
        Vector2 predictedXY = new Vector2(predicted.T.X, predicted.T.Y);
        float candidateLength = candidateXY.Length();
        float predictedLength = predictedXY.Length();
        // Both small-motion exits return false with an empty reason. The second one also requires
        // a yaw difference under 1.2.
        if (predictedLength < 90f && candidateLength < 180f)
        {
            return false;
        }

        float translationDiff = (candidate.T - predicted.T).Length();
        double yawDiff = Math.Abs(NormalizeDegrees(YawDegrees(candidate) - YawDegrees(predicted)));
        if (predictedLength < 180f && candidateLength < 260f && yawDiff < 1.2)
        {
            return false;
        }

        // Example: predicted XY 400 with yaw 0.5 gives a translation limit of max(360, 320) = 360
        // and a yaw limit of max(0.62, 0.87) = 0.87.
        float translationLimit = Math.Max(360f, predictedLength * 0.55f + 100f);
        double yawLimit = Math.Max(0.62, Math.Abs(YawDegrees(predicted)) * 1.10 + 0.32);
        bool reversed = false;
        float cos = 1f;
        if (candidateLength > 120f && predictedLength > 120f)
        {
            cos = Vector2.Dot(candidateXY, predictedXY) / Math.Max(1e-6f, candidateLength * predictedLength);
            // Only measured when both steps exceed 120. A cosine under 0.05 (roughly perpendicular
            // or opposite) counts as reversed.
            reversed = cos < 0.05f;
        }

        bool translationTooFar = translationDiff > translationLimit;
        bool rotationTooFar = yawDiff > yawLimit;
        if (!translationTooFar && !rotationTooFar && !reversed)
        {
            return false;
        }

        reason = $"motion inconsistent tDiff={translationDiff:0.0}/{translationLimit:0.0} yawDiff={yawDiff:0.000}/{yawLimit:0.000} cos={cos:0.000} candT={candidateLength:0.0} predT={predictedLength:0.0}";
        return true;
    }

    /// <summary>
    /// True when the candidate translation is far from the prediction, or when both steps exceed
    /// 260 and point more than slightly opposite (cos &lt; −0.35). Example: predicted 600 allows a
    /// difference up to max(520, 720) = 720.
    /// </summary>
    private static bool ShouldUsePredictionFallback(QT_Transform candidate, QT_Transform predicted)
    {
        if (predicted.T.Length() < 25f)
        {
            return false;
        }

        candidate.computeMat();
        predicted.computeMat();
        Vector2 candidateXY = new Vector2(candidate.T.X, candidate.T.Y);
        Vector2 predictedXY = new Vector2(predicted.T.X, predicted.T.Y);
        float candidateLength = candidateXY.Length();
        float predictedLength = predictedXY.Length();
        float translationDiff = (candidate.T - predicted.T).Length();
        double yawDiff = Math.Abs(NormalizeDegrees(YawDegrees(candidate) - YawDegrees(predicted)));

        bool badTranslation = translationDiff > Math.Max(520f, predictedLength * 0.9f + 180f);
        bool badDirection = false;
        if (candidateLength > 260f && predictedLength > 260f)
        {
            float cos = Vector2.Dot(candidateXY, predictedXY) / Math.Max(1e-6f, candidateLength * predictedLength);
            badDirection = cos < -0.35f;
        }

        return badTranslation || badDirection;
    }

    /// <summary>
    /// Blends the translation from the prediction toward the candidate for short reversals, sharp
    /// kinks or large direction changes. The candidate rotation is kept and reduced to Z only. The
    /// weight is the candidate's share.
    /// </summary>
    private static bool TryDampenExportMotion(
        QT_Transform candidate,
        QT_Transform predicted,
        float score,
        out QT_Transform damped,
        out string reason)
    {
        damped = candidate;
        reason = "";
        if (predicted.T.Length() < 25f)
        {
            return false;
        }

        candidate.computeMat();
        predicted.computeMat();
        Vector2 candidateXY = new Vector2(candidate.T.X, candidate.T.Y);
        Vector2 predictedXY = new Vector2(predicted.T.X, predicted.T.Y);
        float candidateLength = candidateXY.Length();
        float predictedLength = predictedXY.Length();
        float translationDiff = (candidate.T - predicted.T).Length();
        double yawDiff = Math.Abs(NormalizeDegrees(YawDegrees(candidate) - YawDegrees(predicted)));
        float maxLength = Math.Max(candidateLength, predictedLength);

        // Small motions with a yaw difference under 0.75 are never damped.
        if (maxLength < 100f && yawDiff < 0.75)
        {
            return false;
        }

        float cos = 1f;
        bool directional = candidateLength > 25f && predictedLength > 25f;
        if (directional)
        {
            cos = Vector2.Dot(candidateXY, predictedXY) / Math.Max(1e-6f, candidateLength * predictedLength);
        }

        bool motionReversal = directional && cos < -0.25f && maxLength < 150f && score < 0.82f;
        bool sharpDirectionKink = directional && cos < 0.10f && maxLength >= 55f && maxLength < 260f
            && translationDiff > Math.Max(45f, predictedLength * 0.55f) && score < 0.80f;
        // When either step is 25 or shorter, cos stays 1, so this condition cannot fire either.
        bool accelerationBurst = cos < 0.65f && maxLength > 100f && translationDiff > Math.Max(170f, predictedLength * 0.45f + 90f);
        if (!motionReversal && !sharpDirectionKink && !accelerationBurst)
        {
            return false;
        }

        // Example: a reversal at score 0.6 gives weight 0.14, so the translation is predicted +
        // 0.14 × (candidate − predicted). Bursts keep more of the candidate, 22–42%.
        float weight = motionReversal || sharpDirectionKink
            ? (score >= 0.75f ? 0.18f : score >= 0.55f ? 0.14f : 0.10f)
            : (score >= 0.75f ? 0.42f : score >= 0.55f ? 0.32f : 0.22f);
        Vector3 dampedT = Vector3.Lerp(predicted.T, candidate.T, weight);
        damped = QT_Transform.Create(candidate.Q, dampedT);
        damped = StabilizeGroundVehicleStep(damped);
        damped.computeMat();
        reason = $"motion damped tDiff={translationDiff:0.0} yawDiff={yawDiff:0.000} cos={cos:0.000} weight={weight:0.00} score={score:0.000} shortReverse={(motionReversal ? 1 : 0)} mediumReverse={(sharpDirectionKink ? 1 : 0)}";
        return true;
    }

    /// <summary>
    /// Rebuilds the rotation from the Z component of LessMath.EulerFromQ alone, passed as the angle
    /// about Z, and keeps the translation unchanged. Any other Euler component is dropped.
    /// </summary>
    private static QT_Transform StabilizeGroundVehicleStep(QT_Transform step)
    {
        step.computeMat();
        float planarYaw = (float)LessMath.EulerFromQ(step.Q).Z;
        return QT_Transform.Create(Quaternion.CreateFromAxisAngle(Vector3.UnitZ, planarYaw), step.T);
    }
}
