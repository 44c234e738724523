namespace Lanrafen.Model.Interfaces
{
    /// <summary>
    /// Maps numbers and states to colour strings. The interface fixes no format or thresholds.
    /// </summary>
    public interface IColorService
    {
        /// <summary>
        /// Get Active Switch Colors
        /// </summary>
        string GetActiveColor(bool isRunning);
        string GetBackgroundColor(double data);
        string GetColor(double data);
        string GetPNLColor(double data);

        /// <summary>
        /// Takes the same double as GetPNLColor but is a separate member.
        /// </summary>
        string GetPnlColorDefination(double data);
        /// <summary>
        /// Get Health Color
        /// </summary>
        string GetHealthColor(double data);

    }
}
