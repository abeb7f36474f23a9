/*
 * Guards applied to accepted scan-match steps before export. The main guard derives yaw, planar
 * step length and agreement with the predicted step. It turns these into candidate bands, then
 * walks an ordered chain of keep-or-suppress branches. Where a band needs it,
 * TryEvaluateZeroYawEquivalence scores the step and a copy with identity rotation against the same
 * queryer and compares the two. TrySuppressYawWithRecentLocalmap runs the same comparison against
 * a local map, built only once its cheap gates pass. TryDampenWeakExportTranslation scales a
 * low-score step's translation down toward the predicted step length. Each method shares no state
 * and reports only through its return value and out parameters.
 */
using System.Numerics;
using DetourCore.Algorithms;
using CycleGUI;
using DetourDance.Lidar3DSLAM;
using static DetourDance.Lidar3DSLAM.Lidar3DOdometry;

namespace DetourLite;

internal static partial class Lidar3DReplayTool
{
    /// <summary>
    /// Decides whether the yaw of an accepted scan-match step should be held at zero. It returns
    /// true only with a non-empty reason. It returns false to keep the yaw, and then reason stays
    /// empty and countAsFallback stays false. The branches are ordered, and the first
    /// match wins.
    /// </summary>
    private static bool TrySuppressUnobservedExportYaw(
        Lidar3DOdometry.Queryer3D queryer,
        Vector3[] points,
        int[] featType,
        QT_Transform step,
        float score,
        ICP3DResult evidence,
        QT_Transform predicted,
        int yawContinuationRun,
        out string reason,
        out bool countAsFallback,
        out bool zeroYawEquivalent,
        out ScanRegPoseEvaluation acceptedYawEval,
        out ScanRegPoseEvaluation zeroYawEval)
    {
        // Outputs are reset first, so every early return false leaves them in their default state.
        // Both evaluations stay default unless the zero-yaw equivalence check actually runs.
        reason = "";
        countAsFallback = false;
        zeroYawEquivalent = false;
        acceptedYawEval = default;
        zeroYawEval = default;

        // Both transforms get computeMat before YawDegrees reads their yaw.
        step.computeMat();
        predicted.computeMat();
        var yawDegrees = YawDegrees(step);
        // Every yaw threshold below is compared against absYaw in degrees, as the reason strings
        // print. xyStep ignores Z, so vertical motion never counts toward the step-length bands.
        var signedYaw = NormalizeDegrees(yawDegrees);
        var absYaw = Math.Abs(signedYaw);
        var xyStep = new Vector2(step.T.X, step.T.Y).Length();
        var predictedYaw = NormalizeDegrees(YawDegrees(predicted));
        // Taking the difference through NormalizeDegrees keeps two yaws on either side of the
        // normalization boundary from looking far apart.
        var yawPredDiff = Math.Abs(NormalizeDegrees(signedYaw - predictedYaw));
        var predictedAbsYaw = Math.Abs(predictedYaw);
        var predictedDiffFromRaw = (step.T - predicted.T).Length();
        // A continuation needs the predicted and measured yaw both to be at least 0.12 deg with
        // the same sign. The transient and sustained variants hold only while yawContinuationRun
        // is below 4 or 8. For example, a run of 5 gives transient false and sustained true.
        var yawContinuationAfterPrediction = predictedAbsYaw >= 0.12 &&
                                             absYaw >= 0.12 &&
                                             Math.Sign(signedYaw) == Math.Sign(predictedYaw);
        var yawTransientContinuationAfterPrediction = yawContinuationAfterPrediction &&
                                                      yawContinuationRun < 4;
        var yawSustainedContinuationAfterPrediction = yawContinuationAfterPrediction &&
                                                      yawContinuationRun < 8;
        // Describes a step whose yaw is within 0.035 deg of a predicted step of length at least
        // 25. Its translation must also lie within 10 of that prediction, with a score below 0.78.
        // An early-run continuation of predicted turning is excluded.
        var predictionEcho = predicted.T.Length() >= 25f &&
                             yawPredDiff < 0.035 &&
                             predictedDiffFromRaw < 10f &&
                             absYaw >= 0.08 &&
                             score < 0.78f &&
                             !yawTransientContinuationAfterPrediction;
        // With fewer than 30 correspondences, the observability fields are not consulted. Both
        // yawWeakObservability and yawWellObserved are then false.
        var hasCorrespondenceEvidence = evidence.correspondenceCount >= 30;
        var yawWeakObservability = hasCorrespondenceEvidence &&
                                   (evidence.yawDegenerate ||
                                    evidence.yawObservability < 0.10f ||
                                    evidence.yawInformation < 8f);
        var yawWellObserved = hasCorrespondenceEvidence &&
                              !yawWeakObservability &&
                              evidence.yawObservability >= 0.78f &&
                              evidence.correspondenceCount >= 760;
        // Each candidate flag below is one band of absYaw, xyStep, score and correspondenceCount.
        // All are computed once here and consumed by the ordered branches further down.
        var zeroYawEquivalenceChecked = false;
        var lowConfidenceTranslation = score < 0.62f;
        var weakSmallStepTranslationRescue = score < 0.795f &&
                                             absYaw >= 0.18 &&
                                             absYaw <= 0.85 &&
                                             xyStep >= 420f &&
                                             xyStep < 1800f &&
                                             evidence.correspondenceCount < 1200;
        var tinyYawStepCandidate = absYaw >= 0.0005 &&
                                  absYaw <= 0.006 &&
                                  xyStep >= 420f &&
                                  xyStep < 2600f &&
                                  score < 0.82f;
        var veryLowScoreTinyYawCandidate = absYaw > 0.04 &&
                                          absYaw < 0.18 &&
                                          xyStep >= 420f &&
                                          xyStep < 2600f &&
                                          score < 0.45f &&
                                          evidence.correspondenceCount < 700;
        var lowConfidenceTinyYawCandidate = absYaw > 0.04 &&
                                          absYaw < 0.18 &&
                                          xyStep >= 420f &&
                                          xyStep < 2600f &&
                                          score < 0.62f &&
                                          evidence.correspondenceCount < 900;
        var ultraTinyShortStepYawCandidate = absYaw >= 0.0005 &&
                                            absYaw < 0.006 &&
                                            xyStep < 420f &&
                                            score < 0.72f;
        var tinyShortStepYawCandidate = absYaw >= 0.006 &&
                                      absYaw <= 0.04 &&
                                      xyStep < 90f &&
                                      score < 0.66f &&
                                      evidence.correspondenceCount >= 820 &&
                                      evidence.correspondenceCount < 900;
        var tinyShortStepLowSupportYawCandidate = absYaw >= 0.006 &&
                                                absYaw <= 0.04 &&
                                                xyStep < 90f &&
                                                score < 0.52f &&
                                                evidence.correspondenceCount < 820;
        var tinyMediumStepLowSupportYawCandidate = absYaw >= 0.006 &&
                                                    absYaw <= 0.04 &&
                                                    xyStep >= 180f &&
                                                    xyStep < 420f &&
                                                    score < 0.62f &&
                                                    evidence.correspondenceCount < 700;
        var weakTinyDegenerateYawCandidate = score < 0.62f &&
                                            absYaw >= 0.08 &&
                                            absYaw <= 0.25 &&
                                            ((xyStep < 1200f && (!hasCorrespondenceEvidence || evidence.correspondenceCount < 700)) ||
                                             yawWeakObservability);
        var tinyShortStepYawDriftCandidate = absYaw >= 0.006 &&
                                            absYaw <= 0.04 &&
                                            xyStep < 420f &&
                                            score < 0.66f &&
                                            evidence.correspondenceCount < 900;
        var lowConfidenceShortStepYawCandidate = absYaw >= 0.08 &&
                                                absYaw <= 0.22 &&
                                                xyStep < 90f &&
                                                score < 0.9f &&
                                                evidence.correspondenceCount < 900;
        var customShortStepTinyMaxYaw = absYaw >= 0.08 &&
                                       absYaw <= 0.22 &&
                                       xyStep < 90f &&
                                       score >= 0.58f &&
                                       evidence.correspondenceCount >= 900 &&
                                       evidence.yawObservability < 0.95f;
        // The first true flag in this priority sets both the yaw cap and the xy cap. Example:
        // absYaw 0.3, xyStep 300, score 0.7. No flag applies (xy is not below 90, not at least
        // 420, and the score is not below 0.62), so the caps are 0.55 deg and 420.
        var effectiveTinyMaxYaw = customShortStepTinyMaxYaw ? 1.65 :
                                  predictionEcho ? 1.35 :
                                  lowConfidenceTranslation ? 1.15 :
                                  weakSmallStepTranslationRescue ? 0.85 :
                                  tinyYawStepCandidate ? 0.08 : 0.55;
        var effectiveTinyMaxXy = customShortStepTinyMaxYaw ? 160f :
                                 predictionEcho ? 2600f :
                                 lowConfidenceTranslation ? 1900f :
                                 weakSmallStepTranslationRescue ? 1800f :
                                 tinyYawStepCandidate ? 2600f : 420f;
        // Minimum yaw for the equivalence check: 0.0005 for the tiny-yaw bands, 0.006 for the tiny
        // short or medium bands, otherwise 0.012. With the example above, 0.3 lies in [0.012,
        // 0.55], 300 < 420 and 0.7 >= 0.12, so the check runs.
        var effectiveMinYaw = tinyYawStepCandidate || ultraTinyShortStepYawCandidate ? 0.0005 :
                              tinyShortStepYawCandidate || tinyShortStepLowSupportYawCandidate || tinyMediumStepLowSupportYawCandidate ? 0.006 :
                              0.012;
        if (absYaw >= effectiveMinYaw &&
            absYaw <= effectiveTinyMaxYaw &&
            xyStep < effectiveTinyMaxXy &&
            score >= 0.12f)
        {
            zeroYawEquivalenceChecked = true;
            // A failed evaluation counts as not equivalent, and because zeroYawEquivalenceChecked
            // stays true, the check below then keeps the yaw rather than suppressing it.
            if (!TryEvaluateZeroYawEquivalence(
                    queryer,
                    points,
                    featType,
                    step,
                    absYaw,
                    xyStep,
                    predictionEcho || customShortStepTinyMaxYaw,
                    out zeroYawEquivalent,
                    out acceptedYawEval,
                    out zeroYawEval))
            {
                zeroYawEquivalent = false;
            }
        }

        // After this return, zeroYawEquivalent is true exactly when the check ran. So every later
        // use of it also means that the check ran and passed.
        if (zeroYawEquivalenceChecked && !zeroYawEquivalent)
            return false;
        // Marks a short, high-scoring step whose yaw observability is below 0.76. The flag both
        // blocks the keep-yaw gates below and triggers its own suppression branch.
        var lowerSmallStepYawConfidence = absYaw >= 0.08 &&
                                         absYaw <= 0.22 &&
                                         xyStep < 90f &&
                                         score >= 0.78f &&
                                         evidence.yawObservability < 0.76f &&
                                         score < 0.93f &&
                                         evidence.correspondenceCount < 1600;
        // The custom short-step band decides alone, before any keep gate. Its yaw and xy ranges
        // fit inside the caps it sets (1.65 deg, 160) and its minimum yaw is 0.012, so the check
        // has always run here. Yaw is suppressed exactly when zero yaw scored as equivalent.
        if (customShortStepTinyMaxYaw)
        {
            if (zeroYawEquivalenceChecked && zeroYawEquivalent)
            {
                reason = $"high-confidence low-translation yaw stabilized yaw={absYaw:0.000}deg xy={xyStep:0.0} score={score:0.000} yawObs={evidence.yawObservability:0.000} corr={evidence.correspondenceCount} eval={acceptedYawEval.score:0.000}/{zeroYawEval.score:0.000} rmse={acceptedYawEval.rmse:0.0}/{zeroYawEval.rmse:0.0}";
                countAsFallback = true;
                return true;
            }
            return false;
        }
        // The && operators bind tighter than ||. So this holds for (score >= 0.42, corr >= 680,
        // yawObs >= 0.82) or for (score >= 0.40, corr >= 700, yawObs >= 0.90 and not an early
        // continuation run below 4).
        var strongLargeYawObservability = score >= 0.42f &&
                                         evidence.correspondenceCount >= 680 &&
                                         evidence.yawObservability >= 0.82f ||
                                         score >= 0.40f &&
                                         evidence.correspondenceCount >= 700 &&
                                         evidence.yawObservability >= 0.90f &&
                                         !(yawContinuationAfterPrediction && yawContinuationRun < 4);
        // Keeps a larger yaw on a short-to-medium step that continues predicted turning for at
        // least two steps with strong observability. Example: predictedAbsYaw 0.4 allows
        // yawPredDiff up to max(0.75, 0.4*2.25+0.18) = 1.08 deg.
        var supportedPredictionContinuationYaw = absYaw >= 0.35 &&
                                                 absYaw <= 1.65 &&
                                                 xyStep >= 45f &&
                                                 xyStep < 260f &&
                                                 !(yawContinuationAfterPrediction && yawContinuationRun < 2) &&
                                                 strongLargeYawObservability &&
                                                 yawContinuationAfterPrediction &&
                                                 yawPredDiff <= Math.Max(0.75, predictedAbsYaw * 2.25 + 0.18) &&
                                                 !yawWeakObservability &&
                                                 !lowerSmallStepYawConfidence &&
                                                 (!zeroYawEquivalenceChecked || !zeroYawEquivalent);
        // For absYaw >= 0.006, a long step (>= 420) needs score >= 0.56 with corr >= 620, and a
        // shorter one needs 0.62 with 760. Either may instead pass with well-observed yaw of at
        // least 0.12, given score >= 0.56, or >= 0.50 in a sustained continuation. Weak
        // observability or lowerSmallStepYawConfidence vetoes both paths.
        var transientThresholds = absYaw >= 0.006 ?
                                  (xyStep >= 420f ?
                                   (score >= 0.56f && evidence.correspondenceCount >= 620 ||
                                    (yawWellObserved && absYaw >= 0.12 && (score >= 0.56f || (yawSustainedContinuationAfterPrediction && score >= 0.50f)))) :
                                   (score >= 0.62f && evidence.correspondenceCount >= 760 ||
                                    (yawWellObserved && absYaw >= 0.12 && (score >= 0.56f || (yawSustainedContinuationAfterPrediction && score >= 0.50f))))) &&
                                  !yawWeakObservability &&
                                  !lowerSmallStepYawConfidence : false;
        // Keeps yaw that departs from the prediction by at least 0.003 deg but within a bound
        // scaled to the predicted yaw. Example: predictedAbsYaw 0.1 gives a bound of max(0.05,
        // 0.192) = 0.192. A sustained continuation lowers the score bar to 0.44 but raises the
        // correspondence bar to 760.
        var mediumToHighScoreTransientThresholds = absYaw >= 0.006 &&
                                                yawPredDiff >= 0.003 &&
                                                yawPredDiff <= Math.Max(0.05, predictedAbsYaw * 1.8 + 0.012) &&
                                                (yawSustainedContinuationAfterPrediction ? score >= 0.44f : score >= 0.48f) &&
                                                evidence.correspondenceCount >= (yawSustainedContinuationAfterPrediction ? 760 : 620) &&
                                                !yawWeakObservability;
        // Any of the three keep gates wins over every suppression branch below.
        if (transientThresholds || mediumToHighScoreTransientThresholds || supportedPredictionContinuationYaw)
            return false;

        // From here the branches run in a fixed order and the first match suppresses. Each reason
        // string logs the evidence that was used, and each branch sets countAsFallback in its own
        // way.
        if (lowerSmallStepYawConfidence)
        {
            reason = $"small-step open-scene yaw stabilized yaw={absYaw:0.000}deg xy={xyStep:0.0} score={score:0.000} yawObs={evidence.yawObservability:0.000} corr={evidence.correspondenceCount}";
            countAsFallback = absYaw >= 0.08;
            return true;
        }

        if (ultraTinyShortStepYawCandidate)
        {
            reason = $"ultra-tiny yaw stabilized yaw={absYaw:0.0000}deg xy={xyStep:0.0} score={score:0.000} yawObs={evidence.yawObservability:0.000} corr={evidence.correspondenceCount}" +
                     (zeroYawEquivalenceChecked ? $" zeroEq={(zeroYawEquivalent ? 1 : 0)} eval={acceptedYawEval.score:0.000}/{zeroYawEval.score:0.000} rmse={acceptedYawEval.rmse:0.0}/{zeroYawEval.rmse:0.0}" : "");
            // Counted as fallback only when the score or the correspondence support is weak.
            countAsFallback = score < 0.62f || evidence.correspondenceCount < 900;
            return true;
        }

        // Not counted as fallback. When equivalence did not hold, such a step still matches
        // tinyShortStepYawDriftCandidate below (its bands contain this one), which suppresses it
        // and does count it as fallback.
        if (tinyShortStepYawCandidate && zeroYawEquivalenceChecked && zeroYawEquivalent)
        {
            reason = $"tiny short-step yaw stabilized yaw={absYaw:0.000}deg xy={xyStep:0.0} score={score:0.000} yawObs={evidence.yawObservability:0.000} corr={evidence.correspondenceCount} eval={acceptedYawEval.score:0.000}/{zeroYawEval.score:0.000} rmse={acceptedYawEval.rmse:0.0}/{zeroYawEval.rmse:0.0}";
            return true;
        }

        if (tinyShortStepLowSupportYawCandidate)
        {
            reason = $"tiny short-step low-support yaw stabilized yaw={absYaw:0.000}deg xy={xyStep:0.0} score={score:0.000} yawObs={evidence.yawObservability:0.000} corr={evidence.correspondenceCount}" +
                     (zeroYawEquivalenceChecked ? $" zeroEq={(zeroYawEquivalent ? 1 : 0)} eval={acceptedYawEval.score:0.000}/{zeroYawEval.score:0.000} rmse={acceptedYawEval.rmse:0.0}/{zeroYawEval.rmse:0.0}" : "");
            countAsFallback = true;
            return true;
        }

        // The reason records "zeroEq=not-evaluated" when the equivalence check was skipped for
        // this step.
        if (tinyShortStepYawDriftCandidate)
        {
            reason = $"tiny short/medium yaw drift stabilized yaw={absYaw:0.000}deg xy={xyStep:0.0} score={score:0.000} yawObs={evidence.yawObservability:0.000} corr={evidence.correspondenceCount}" +
                     (zeroYawEquivalenceChecked ? $" zeroEq={(zeroYawEquivalent ? 1 : 0)} eval={acceptedYawEval.score:0.000}/{zeroYawEval.score:0.000} rmse={acceptedYawEval.rmse:0.0}/{zeroYawEval.rmse:0.0}" : " zeroEq=not-evaluated");
            countAsFallback = true;
            return true;
        }

        if (lowConfidenceShortStepYawCandidate)
        {
            reason = $"small-step low-support yaw stabilized yaw={absYaw:0.000}deg xy={xyStep:0.0} score={score:0.000} yawObs={evidence.yawObservability:0.000} corr={evidence.correspondenceCount}" +
                     (zeroYawEquivalenceChecked ? $" zeroEq={(zeroYawEquivalent ? 1 : 0)} eval={acceptedYawEval.score:0.000}/{zeroYawEval.score:0.000} rmse={acceptedYawEval.rmse:0.0}/{zeroYawEval.rmse:0.0}" : " zeroEq=not-evaluated");
            countAsFallback = true;
            return true;
        }

        // Tiny yaw of at most 0.05 deg is suppressed on a very short step (xy < 35, score <
        // 0.995), under weak observability, or when zero yaw was equivalent. This branch never
        // counts as fallback.
        if (absYaw <= 0.05 &&
            ((xyStep < 35f && score < 0.995f) ||
             yawWeakObservability ||
             zeroYawEquivalent ||
             (xyStep < 60f && yawWeakObservability && score < 0.992f) ||
             (xyStep < 60f && zeroYawEquivalent && score < 0.985f)))
        {
            reason = $"micro yaw stabilized yaw={absYaw:0.000}deg xy={xyStep:0.0} score={score:0.000} yawObs={evidence.yawObservability:0.000} yawInfo={evidence.yawInformation:0.0}" +
                     (zeroYawEquivalenceChecked ? $" zeroEq={(zeroYawEquivalent ? 1 : 0)} eval={acceptedYawEval.score:0.000}/{zeroYawEval.score:0.000} rmse={acceptedYawEval.rmse:0.0}/{zeroYawEval.rmse:0.0}" : "");
            return true;
        }
        // A prediction echo is suppressed here only when zero yaw scored as equivalent.
        if (predictionEcho && zeroYawEquivalent)
        {
            reason = $"prediction-echo yaw stabilized yaw={absYaw:0.000}deg predDiff={yawPredDiff:0.000}deg tDiff={predictedDiffFromRaw:0.0} xy={xyStep:0.0} score={score:0.000} eval={acceptedYawEval.score:0.000}/{zeroYawEval.score:0.000} rmse={acceptedYawEval.rmse:0.0}/{zeroYawEval.rmse:0.0}";
            countAsFallback = true;
            return true;
        }
        if (tinyMediumStepLowSupportYawCandidate)
        {
            reason = $"tiny medium-step low-support yaw stabilized yaw={absYaw:0.000}deg xy={xyStep:0.0} score={score:0.000} yawObs={evidence.yawObservability:0.000} corr={evidence.correspondenceCount}" +
                     (zeroYawEquivalenceChecked ? $" zeroEq={(zeroYawEquivalent ? 1 : 0)} eval={acceptedYawEval.score:0.000}/{zeroYawEval.score:0.000} rmse={acceptedYawEval.rmse:0.0}/{zeroYawEval.rmse:0.0}" : "");
            countAsFallback = true;
            return true;
        }
        // Both long-step tiny-yaw bands share one branch. The lowConf field in the reason tells
        // which of the two matched.
        if (veryLowScoreTinyYawCandidate || lowConfidenceTinyYawCandidate)
        {
            reason = $"weak long-step yaw stabilized yaw={absYaw:0.000}deg xy={xyStep:0.0} score={score:0.000} yawObs={evidence.yawObservability:0.000} corr={evidence.correspondenceCount} lowConf={(lowConfidenceTinyYawCandidate ? 1 : 0)}" +
                     (zeroYawEquivalenceChecked ? $" zeroEq={(zeroYawEquivalent ? 1 : 0)} eval={acceptedYawEval.score:0.000}/{zeroYawEval.score:0.000} rmse={acceptedYawEval.rmse:0.0}/{zeroYawEval.rmse:0.0}" : " zeroEq=not-evaluated");
            countAsFallback = true;
            return true;
        }
        // The tiny-yaw band is suppressed unless the check ran and failed with a strong score and
        // correspondence support.
        if (tinyYawStepCandidate && (!zeroYawEquivalenceChecked || zeroYawEquivalent || score < 0.72f || evidence.correspondenceCount < 900))
        {
            reason = $"tiny-yaw drift stabilized yaw={absYaw:0.000}deg xy={xyStep:0.0} score={score:0.000} yawObs={evidence.yawObservability:0.000} corr={evidence.correspondenceCount}" +
                     (zeroYawEquivalenceChecked ? $" zeroEq={(zeroYawEquivalent ? 1 : 0)} eval={acceptedYawEval.score:0.000}/{zeroYawEval.score:0.000} rmse={acceptedYawEval.rmse:0.0}/{zeroYawEval.rmse:0.0}" : " zeroEq=not-evaluated");
            countAsFallback = true;
            return true;
        }
        // Without correspondence evidence, with equivalence, or with a score below 0.45, a weak or
        // degenerate small yaw is dropped.
        if (weakTinyDegenerateYawCandidate &&
            (!hasCorrespondenceEvidence || zeroYawEquivalent || score < 0.45f))
        {
            reason = $"weak short-step yaw stabilized yaw={absYaw:0.000}deg xy={xyStep:0.0} score={score:0.000} yawObs={evidence.yawObservability:0.000} corr={evidence.correspondenceCount}" +
                     (zeroYawEquivalenceChecked ? $" zeroEq={(zeroYawEquivalent ? 1 : 0)} eval={acceptedYawEval.score:0.000}/{zeroYawEval.score:0.000} rmse={acceptedYawEval.rmse:0.0}/{zeroYawEval.rmse:0.0}" : " zeroEq=not-evaluated");
            countAsFallback = true;
            return true;
        }

        if (predictionEcho && weakSmallStepTranslationRescue)
        {
            reason = $"prediction-echo yaw held yaw={absYaw:0.000}deg xy={xyStep:0.0} score={score:0.000} yawObs={evidence.yawObservability:0.000} corr={evidence.correspondenceCount}" +
                     (zeroYawEquivalenceChecked ? $" zeroEq={(zeroYawEquivalent ? 1 : 0)} eval={acceptedYawEval.score:0.000}/{zeroYawEval.score:0.000} rmse={acceptedYawEval.rmse:0.0}/{zeroYawEval.rmse:0.0}" : "");
            countAsFallback = true;
            return true;
        }

        // Generic equivalence branch. The yaw limit is 1.15 deg under low-confidence translation
        // and 0.30 otherwise. Fallback counts only for yaw of at least 0.12 or without
        // correspondence evidence.
        if (zeroYawEquivalent)
        {
            if (absYaw <= (lowConfidenceTranslation ? 1.15 : 0.30) &&
                (xyStep < 220f ||
                 score < 0.985f ||
                 yawWeakObservability ||
                 !hasCorrespondenceEvidence ||
                 lowConfidenceTranslation))
            {
                reason = $"zero-yaw equivalent stabilized yaw={absYaw:0.000}deg xy={xyStep:0.0} score={score:0.000} yawObs={evidence.yawObservability:0.000} yawInfo={evidence.yawInformation:0.0} eval={acceptedYawEval.score:0.000}/{zeroYawEval.score:0.000} rmse={acceptedYawEval.rmse:0.0}/{zeroYawEval.rmse:0.0}";
                countAsFallback = absYaw >= 0.12 || !hasCorrespondenceEvidence;
                return true;
            }
        }

        // Reached when the branch above declined an equivalent step. For example, a score of 0.70
        // with absYaw 0.5 exceeds the 0.30 limit but is still in the rescue band.
        if (weakSmallStepTranslationRescue && zeroYawEquivalent)
        {
            reason = $"long-step zero-yaw equivalent stabilized yaw={absYaw:0.000}deg predDiff={yawPredDiff:0.000}deg xy={xyStep:0.0} score={score:0.000} yawObs={evidence.yawObservability:0.000} corr={evidence.correspondenceCount} eval={acceptedYawEval.score:0.000}/{zeroYawEval.score:0.000} rmse={acceptedYawEval.rmse:0.0}/{zeroYawEval.rmse:0.0}";
            countAsFallback = true;
            return true;
        }

        if (weakSmallStepTranslationRescue &&
            !zeroYawEquivalent &&
            (predictionEcho ||
             score < 0.76f ||
             absYaw < 0.35 ||
             evidence.correspondenceCount < 880 ||
             (evidence.correspondenceCount < 1000 && (score < 0.775f && absYaw <= 0.65 || score < 0.795f && absYaw <= 0.52))))
        {
            reason = $"weak long-step yaw stabilized yaw={absYaw:0.000}deg predDiff={yawPredDiff:0.000}deg xy={xyStep:0.0} score={score:0.000} yawObs={evidence.yawObservability:0.000} corr={evidence.correspondenceCount}" +
                     (zeroYawEquivalenceChecked ? $" zeroEq=0 eval={acceptedYawEval.score:0.000}/{zeroYawEval.score:0.000} rmse={acceptedYawEval.rmse:0.0}/{zeroYawEval.rmse:0.0}" : "");
            countAsFallback = true;
            return true;
        }

        // Last band-specific suppression, for low-score yaw between 0.18 and 1.0 deg. Example for
        // the last clause: a predicted yaw of 0.5 deg suppresses when yawPredDiff exceeds
        // max(0.32, 0.525) = 0.525 on a step under 750.
        if (score < 0.66f &&
            absYaw <= 1.0 &&
            absYaw >= 0.18 &&
            xyStep < 2500f &&
            (zeroYawEquivalent ||
             predictionEcho ||
             score < 0.60f ||
             yawWeakObservability ||
             !hasCorrespondenceEvidence ||
             evidence.correspondenceCount < 900 ||
             (xyStep < 750f && yawPredDiff > Math.Max(0.32, Math.Abs(YawDegrees(predicted)) * 0.65 + 0.2))))
        {
            reason = $"low-confidence yaw stabilized yaw={absYaw:0.000}deg predDiff={yawPredDiff:0.000}deg xy={xyStep:0.0} score={score:0.000} yawObs={evidence.yawObservability:0.000} corr={evidence.correspondenceCount}" +
                     (zeroYawEquivalenceChecked ? $" zeroEq={(zeroYawEquivalent ? 1 : 0)} eval={acceptedYawEval.score:0.000}/{zeroYawEval.score:0.000} rmse={acceptedYawEval.rmse:0.0}/{zeroYawEval.rmse:0.0}" : "");
            countAsFallback = true;
            return true;
        }

        // Yaw below 0.12 deg that no branch claimed is kept.
        if (absYaw < 0.12)
            return false;

        // The free allowance grows with step length. Example: xyStep 900 gives max(0.18, 2.0) =
        // 2.0 deg, so 1.5 deg is kept unless zero yaw was equivalent or observability is weak.
        var freeYawAllowance = Math.Max(0.18, xyStep / 450.0);
        if (absYaw <= freeYawAllowance && !zeroYawEquivalent && !yawWeakObservability)
            return false;

        // Yaw counts as amplified above max(0.45, xyStep/260); at xyStep 260 that is 1.0 deg.
        // Unamplified yaw survives only with score >= 0.985 and xyStep >= 180.
        var yawAmplified = absYaw > Math.Max(0.45, xyStep / 260.0);
        var lowConfidenceSmallStep = score < 0.985f || xyStep < 180f;
        if (!yawAmplified && !lowConfidenceSmallStep)
            return false;

        reason = $"yaw suppressed as under-observed yaw={absYaw:0.000}deg free={freeYawAllowance:0.000}deg xy={xyStep:0.0} score={score:0.000}" +
                 (zeroYawEquivalenceChecked ? $" zeroEq={(zeroYawEquivalent ? 1 : 0)} eval={acceptedYawEval.score:0.000}/{zeroYawEval.score:0.000} rmse={acceptedYawEval.rmse:0.0}/{zeroYawEval.rmse:0.0}" : "");
        countAsFallback = true;
        return true;
    }

    /// <summary>
    /// Scores the step and a copy with identity rotation but the same translation, so roll and
    /// pitch are dropped along with yaw. It returns false when the inputs are too small or either
    /// evaluation fails. Otherwise it returns true and sets equivalent when zero yaw scores within
    /// tolerance of the accepted step.
    /// </summary>
    private static bool TryEvaluateZeroYawEquivalence(
        Lidar3DOdometry.Queryer3D queryer,
        Vector3[] points,
        int[] featType,
        QT_Transform step,
        double yawDeg,
        double xyStep,
        bool predictionEcho,
        out bool equivalent,
        out ScanRegPoseEvaluation accepted,
        out ScanRegPoseEvaluation zeroYaw)
    {
        equivalent = false;
        accepted = default;
        zeroYaw = default;
        // Fewer than 80 points skips the evaluation entirely, and equivalent stays false.
        if (queryer == null || points == null || points.Length < 80)
            return false;

        var zeroYawStep = QT_Transform.Create(Quaternion.Identity, step.T);
        zeroYawStep.computeMat();
        // Half the points, clamped to [240, 900]. Example: 600 points give 300, and 3000 points
        // give 900.
        var sample = Math.Min(900, Math.Max(240, points.Length / 2));
        if (!Lidar3DOdometry.TryEvaluateScanRegPoseScore(queryer, points, featType, step, sample, out accepted))
            return false;
        if (!Lidar3DOdometry.TryEvaluateScanRegPoseScore(queryer, points, featType, zeroYawStep, sample, out zeroYaw))
            return false;

        // Tolerances shrink as yaw grows and are tighter for steps of 80 or more. Example: xyStep
        // 50 and yaw 0.1 give 0.014 score and 32 rmse.
        var shortStep = xyStep < 80;
        var scoreTolerance = shortStep
            ? (yawDeg < 0.06 ? 0.018f : yawDeg < 0.18 ? 0.014f : 0.010f)
            : (yawDeg < 0.06 ? 0.012f : yawDeg < 0.18 ? 0.009f : 0.006f);
        var rmseTolerance = shortStep
            ? (yawDeg < 0.06 ? 40f : yawDeg < 0.18 ? 32f : 24f)
            : (yawDeg < 0.06 ? 28f : yawDeg < 0.18 ? 22f : 16f);
        // This matches the weak long-step rescue band of the caller, widening the tolerances to at
        // least 0.035 and 70.
        var mediumLowConfidenceMultiYawStep = xyStep >= 420 &&
                                              xyStep < 1800 &&
                                              yawDeg >= 0.18 &&
                                              yawDeg <= 0.85 &&
                                              accepted.score < 0.795f;
        if (mediumLowConfidenceMultiYawStep)
        {
            scoreTolerance = Math.Max(scoreTolerance, 0.035f);
            rmseTolerance = Math.Max(rmseTolerance, 70f);
        }
        // Prediction echoes widen the tolerances further, but less so once yaw reaches 0.75 deg.
        // Math.Max means a wider tolerance already set above is never narrowed.
        if (predictionEcho)
        {
            var predictionEchoScoreTolerance = shortStep ? 0.045f : 0.035f;
            var predictionEchoRmseTolerance = shortStep ? 70f : 55f;
            if (yawDeg >= 0.75)
            {
                predictionEchoScoreTolerance = shortStep ? 0.030f : 0.024f;
                predictionEchoRmseTolerance = shortStep ? 55f : 42f;
            }
            scoreTolerance = Math.Max(scoreTolerance, predictionEchoScoreTolerance);
            rmseTolerance = Math.Max(rmseTolerance, predictionEchoRmseTolerance);
        }

        // Example: accepted 0.70/100 and zero yaw 0.69/120 with tolerances 0.014/32 give 0.704 >=
        // 0.70 and 120 <= 132, so the two are equivalent.
        equivalent = zeroYaw.score + scoreTolerance >= accepted.score && zeroYaw.rmse <= accepted.rmse + rmseTolerance;
        return true;
    }

    /// <summary>
    /// Second opinion for two weak-yaw cases, comparing the step with its identity-rotation copy
    /// against a recent local map. The factory is invoked only after the cheap yaw, step and score
    /// gates pass, so the map is not built otherwise. True means zero yaw is equivalent there, and
    /// reason is filled.
    /// </summary>
    private static bool TrySuppressYawWithRecentLocalmap(
        Vector3[] points,
        int[] featType,
        QT_Transform step,
        float score,
        ICP3DResult evidence,
        Func<Vector3[]> recentLocalmapFactory,
        out string reason,
        out ScanRegPoseEvaluation accepted,
        out ScanRegPoseEvaluation zeroYaw)
    {
        reason = "";
        accepted = default;
        zeroYaw = default;
        if (recentLocalmapFactory == null || points == null || points.Length < 120)
            return false;

        step.computeMat();
        var yawAbs = Math.Abs(NormalizeDegrees(YawDegrees(step)));
        var xyStep = new Vector2(step.T.X, step.T.Y).Length();
        // One gate is a large yaw on a short low-score step with few correspondences. The other is
        // a yaw of at least 0.80 deg on a very short step.
        var weakLowScoreYaw = yawAbs >= 0.18 &&
                              xyStep < 220f &&
                              score < 0.62f &&
                              evidence.correspondenceCount < 900;
        var weakShortStepHighYaw = yawAbs >= 0.80 &&
                                   xyStep < 90f &&
                                   score < 0.72f;
        if (!weakLowScoreYaw && !weakShortStepHighYaw)
            return false;

        var localmap = recentLocalmapFactory();
        // A map with fewer than 1200 points gives no verdict.
        if (localmap.Length < 1200)
            return false;

        // The queryer's point budget is the scan size clamped to [1600, 3600]. Example: 1000 scan
        // points give 1600.
        var maxLocalmapPoints = Math.Min(3600, Math.Max(1600, points.Length));
        var localQueryer = new BenchmarkPointQueryer(localmap, maxLocalmapPoints, 420f, false, false);
        // The evaluation sample is half the scan, clamped to [320, 1100].
        var sample = Math.Min(1100, Math.Max(320, points.Length / 2));
        var zeroYawStep = QT_Transform.Create(Quaternion.Identity, step.T);
        zeroYawStep.computeMat();
        if (!Lidar3DOdometry.TryEvaluateScanRegPoseScore(localQueryer, points, featType, step, sample, out accepted))
            return false;
        if (!Lidar3DOdometry.TryEvaluateScanRegPoseScore(localQueryer, points, featType, zeroYawStep, sample, out zeroYaw))
            return false;

        // Example: yaw 1.2 with score 0.5 starts from 0.020/42 and is widened to 0.026/58.
        var scoreTolerance = yawAbs >= 1.0 ? 0.020f : 0.014f;
        var rmseTolerance = yawAbs >= 1.0 ? 42f : 28f;
        if (score < 0.52f)
        {
            scoreTolerance = Math.Max(scoreTolerance, 0.026f);
            rmseTolerance = Math.Max(rmseTolerance, 58f);
        }

        // The same equivalence test as in TryEvaluateZeroYawEquivalence, but with these local-map
        // tolerances.
        if (!(zeroYaw.score + scoreTolerance >= accepted.score && zeroYaw.rmse <= accepted.rmse + rmseTolerance))
            return false;

        reason = $"recent-localmap zero-yaw equivalent yaw={yawAbs:0.000}deg xy={xyStep:0.0} score={score:0.000} corr={evidence.correspondenceCount} lmPts={localmap.Length} lmEval={accepted.score:0.000}/{zeroYaw.score:0.000} rmse={accepted.rmse:0.0}/{zeroYaw.rmse:0.0}";
        return true;
    }

    /// <summary>
    /// Caps the length of a low-score step relative to the predicted step. damped starts as
    /// candidate, so a false return leaves it unchanged. The cap is measured on XY, but the scale
    /// applies to the whole translation including Z, and the rotation is kept.
    /// </summary>
    private static bool TryDampenWeakExportTranslation(
        QT_Transform candidate,
        QT_Transform predicted,
        float score,
        out QT_Transform damped,
        out string reason)
    {
        damped = candidate;
        reason = "";

        candidate.computeMat();
        predicted.computeMat();
        var candidateXy = new Vector2(candidate.T.X, candidate.T.Y);
        var predictedXy = new Vector2(predicted.T.X, predicted.T.Y);
        var candidateStep = candidateXy.Length();
        var predictedStep = predictedXy.Length();
        // Steps shorter than 80 in XY are never damped.
        if (candidateStep < 80f)
            return false;

        // Five triggers are checked: a jump after a near-still prediction, and several overshoots
        // beyond the predicted length. Each overshoot uses a score bar and a margin that widen
        // with the predicted length.
        var burstLargeStepAfterSmallPrediction = predictedStep < 45f &&
                                                 candidateStep > 260f &&
                                                 score < 0.72f;
        var suddenExcursion = score < 0.58f &&
                              predictedStep < 45f &&
                              candidateStep > (score < 0.52f ? 70f : 95f);
        var excessiveMoveFromPrediction = score < 0.58f &&
                                          predictedStep >= 25f &&
                                          candidateStep > predictedStep + (score < 0.52f ? 55f : 85f);
        var highScoreExcessiveMoveFromPrediction = score < 0.62f &&
                                                  predictedStep >= 120f &&
                                                  candidateStep > predictedStep + 120f;
        var mediumStepHighScoreMoveFromPrediction = score < 0.66f &&
                                                  predictedStep >= 420f &&
                                                  candidateStep > predictedStep + Math.Max(220f, predictedStep * 0.18f);
        if (!burstLargeStepAfterSmallPrediction &&
            !suddenExcursion &&
            !excessiveMoveFromPrediction &&
            !highScoreExcessiveMoveFromPrediction &&
            !mediumStepHighScoreMoveFromPrediction)
            return false;

        // A burst is capped at predictedStep+35, and another near-still prediction at
        // predictedStep+20, with floors of 35 and 25. Otherwise the margin is 35, 55, 80 or 140 by
        // score band. Example: predicted 30, candidate 300, score 0.7 give a burst cap of 65.
        var capDistance = burstLargeStepAfterSmallPrediction
            ? Math.Max(35f, predictedStep + 35f)
            : predictedStep < 45f
            ? Math.Max(25f, predictedStep + 20f)
            : predictedStep + (score < 0.52f
                ? 35f
                : score < 0.58f
                    ? 55f
                    : score < 0.62f
                        ? 80f
                        : 140f);
        if (candidateStep <= capDistance)
            return false;

        // With the example above, the scale is 65/300 ≈ 0.217. The 1e-6 floor only guards the
        // division.
        var scale = capDistance / Math.Max(1e-6f, candidateStep);
        var cappedT = candidate.T * scale;
        damped = QT_Transform.Create(candidate.Q, cappedT);
        damped = StabilizeGroundVehicleStep(damped);
        damped.computeMat();
        reason = $"weak translation capped score={score:0.000} xy={candidateStep:0.0}->{capDistance:0.0} predXY={predictedStep:0.0} burst={(burstLargeStepAfterSmallPrediction ? 1 : 0)} sudden={(suddenExcursion ? 1 : 0)} accel={(excessiveMoveFromPrediction || highScoreExcessiveMoveFromPrediction || mediumStepHighScoreMoveFromPrediction ? 1 : 0)}";
        return true;
    }
}
