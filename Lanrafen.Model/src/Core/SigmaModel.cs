namespace Lanrafen.Model.Core
{
    /// <summary>
    /// An estimate of the noise standard deviation sigma together with the provenance
    /// of how it was obtained. The branch on <see cref="Basis"/> is the sanctioned
    /// localization point for "which sigma did we use".
    /// </summary>
    public sealed record SigmaEstimate
    {
        public SigmaEstimate(double Sigma, SigmaBasis Basis)
        {
            this.Sigma = Sigma;
            this.Basis = Basis;
        }

        /// <summary>
        /// Init-only, so with-expressions copy an estimate; equality compares both Sigma and Basis.
        /// </summary>
        public double Sigma { get; init; }

        public SigmaBasis Basis { get; init; }

        /// <summary>
        /// A record with an ordinary constructor gets no generated Deconstruct, so this one enables
        /// var (sigma, basis) = estimate.
        /// </summary>
        public void Deconstruct(out double Sigma, out SigmaBasis Basis)
        {
            Sigma = this.Sigma;
            Basis = this.Basis;
        }
    }
}
