using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Lanrafen.Model.App
{
    /// <summary>
    /// Its namespace is Lanrafen.Model.App. Instrument is 0, the default.
    /// </summary>
    public enum ChartHandlerType
    {
        Instrument,
        Strategy,
        Indicator,
        List,
        Line,
    }
}
