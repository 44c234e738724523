/*
 * Immutable results of a cointegration estimate: the flag, rank, weight vector, half-life, spread
 * series, estimation time and the half-life regression diagnostics. HalfLifeEstimation carries the
 * regression figures behind the half-life, with IsValid marking whether they can be used. Each
 * type has a factory that builds its "no result" form, with NaN numbers and empty arrays.
 */
using System;

namespace Lanrafen.Model.App
{
    public sealed class CointegrationRegime
    {
        public bool IsCointegrated { get; }
        public int Rank { get; }
        public double[] Weights { get; }
        public double HalfLife { get; }
        public double[] SpreadSeries { get; }
        public DateTime EstimatedAt { get; }
        public HalfLifeEstimation HalfLifeDiagnostics { get; }

        public CointegrationRegime(
            bool isCointegrated,
            int rank,
            double[] weights,
            double halfLife,
            double[] spreadSeries,
            DateTime estimatedAt,
            HalfLifeEstimation halfLifeDiagnostics)
        {
            IsCointegrated = isCointegrated;
            Rank = rank;
            // Clones the input arrays so later edits to the caller's arrays do not reach this
            // object. A null array becomes an empty array rather than staying null.
            Weights = weights == null ? Array.Empty<double>() : (double[])weights.Clone();
            HalfLife = halfLife;
            SpreadSeries = spreadSeries == null ? Array.Empty<double>() : (double[])spreadSeries.Clone();
            EstimatedAt = estimatedAt;
            HalfLifeDiagnostics = halfLifeDiagnostics;
        }

        /// <summary>
        /// Builds the "not cointegrated" result: rank 0, empty weights and spread, NaN half-life
        /// and invalid diagnostics, stamped with the given time.
        /// </summary>
        public static CointegrationRegime NoCointegration(DateTime estimatedAt)
        {
            return new CointegrationRegime(
                isCointegrated: false,
                rank: 0,
                weights: Array.Empty<double>(),
                halfLife: double.NaN,
                spreadSeries: Array.Empty<double>(),
                estimatedAt: estimatedAt,
                halfLifeDiagnostics: HalfLifeEstimation.Invalid());
        }
    }

    public sealed class HalfLifeEstimation
    {
        public double HalfLife { get; }
        public double Alpha { get; }
        public double Beta { get; }
        /// <summary>Standard error of the beta coefficient.</summary>
        public double BetaStdError { get; }
        public double R2 { get; }
        /// <summary>
        /// Count of observations used in the regression. It is 0 in the Invalid form.
        /// </summary>
        public int Observations { get; }
        /// <summary>False when the regression could not be fit.</summary>
        public bool IsValid { get; }

        public HalfLifeEstimation(
            double halfLife,
            double alpha,
            double beta,
            double betaStdError,
            double r2,
            int observations,
            bool isValid)
        {
            HalfLife = halfLife;
            Alpha = alpha;
            Beta = beta;
            BetaStdError = betaStdError;
            R2 = r2;
            Observations = observations;
            IsValid = isValid;
        }

        /// <summary>
        /// Every numeric field is NaN, so code that reads HalfLife without checking IsValid gets
        /// NaN rather than a misleading zero.
        /// </summary>
        public static HalfLifeEstimation Invalid()
        {
            return new HalfLifeEstimation(
                halfLife: double.NaN,
                alpha: double.NaN,
                beta: double.NaN,
                betaStdError: double.NaN,
                r2: double.NaN,
                observations: 0,
                isValid: false);
        }
    }
}
