/*
 * Describes tradable instruments and how they are grouped. InstrumentConfig is the persisted
 * record: Required marks fields that validation rejects when null, empty or whitespace, and
 * NotMapped marks runtime-only state kept out of the stored schema. A LegConfig can be seeded from
 * an InstrumentConfig to place that instrument in a multi-leg setup. InstrumentGroup names a set
 * of symbols per container, and SourceInstrumentGroup adds a source id and country to that.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Core;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Lanrafen.Model.Configs
{
    public class LegConfig
    {
        [Required(AllowEmptyStrings = false)]
        public string Identifier { get; set; }

        [Required(AllowEmptyStrings = false)]
        public string Symbol { get; set; }

        [Required(AllowEmptyStrings = false)]
        public string SourceName { get; set; }

        public string Market { get; set; }

        public string AccountNumber { get; set; }

        public bool IsTarget { get; set; }

        public double ShareCount { get; set; }

        public double Ratio { get; set; } = 1.0;

        public double Multiplier { get; set; } = 1.0;

        public bool IsTradable { get; set; } = true;

        /// <summary>
        /// Left empty so a leg can be built from stored data or set field by field.
        /// </summary>
        public LegConfig()
        { }

        /// <summary>
        /// Copies only Identifier, Symbol, SourceName and Market; the leg keeps its defaults of
        /// Ratio 1, Multiplier 1, IsTradable true, IsTarget false and ShareCount 0.
        /// </summary>
        public LegConfig(InstrumentConfig config)
        {
            Identifier = config.Identifier;
            Symbol = config.Symbol;
            SourceName = config.SourceName;
            Market = config.Market;
        }
    }

    public class InstrumentConfig
    {
        /// <summary>
        /// The database assigns the Id on insert, so new records can leave it unset.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public string Id { get; set; }

        [Required(AllowEmptyStrings = false)]
        public string Identifier { get; set; }

        [Required(AllowEmptyStrings = false)]
        public string Symbol { get; set; }

        [Required(AllowEmptyStrings = false)]
        public string SourceName { get; set; }

        [Required(AllowEmptyStrings = false)]
        public string ContainerName { get; set; }

        public string Market { get; set; }

        public bool AllowRolling { get; set; }

        public string BaseSymbol { get; set; }

        public int InstrumentId { get; set; }

        public string Currency { get; set; }

        public double UIMultiplier { get; set; } = 0.01;

        public bool AllowCustomTick { get; set; }

        public double CustomTickSize { get; set; } = 0.5;

        public double PriceTick { get; set; } = 0.10;

        public double VolumeTick { get; set; } = 1;

        public double ShareCount { get; set; }

        public double MinWeight { get; set; } = 10;

        public double MinVolume { get; set; }

        public string Name { get; set; }

        public string Industry { get; set; }

        public string Sector { get; set; }

        public string Flag { get; set; }

        public bool SaveOrderbook { get; set; }

        /// <summary>
        /// With Symbol "ABC", SourceName "S" and Market "M" this gives "ABC (S M)".
        /// </summary>
        public string SymbolSourceMarket => $"{Symbol} ({SourceName} {Market})";

        /// <summary>
        /// For the same values this gives "ABC_M"; a null Market leaves "ABC_".
        /// </summary>
        public string SymbolMarket => Symbol + "_" + Market;

        /// <summary>
        /// An explicit Flag wins; otherwise the flag comes from SourceName with every "Test"
        /// removed and the ends trimmed, so "ABC Test" becomes "ABC". SourceName must be non-null
        /// on that path.
        /// </summary>
        public string CountryFlag
        {
            get
            {
                if (!string.IsNullOrEmpty(Flag))
                    return Flag;

                return SourceName.Replace("Test", string.Empty).Trim();
            }
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy of every field, the NotMapped runtime fields
        /// included.
        /// </summary>
        public InstrumentConfig Clone()
        {
            return (InstrumentConfig)MemberwiseClone();
        }

        /// <summary>
        /// The NotMapped fields below describe live trading state and are filled at runtime, not
        /// loaded from storage.
        /// </summary>
        [NotMapped]
        public bool IsActive { get; set; }

        [NotMapped]
        public bool? IsShortable { get; set; }

        [NotMapped]
        public DateTime OpenTime { get; set; }

        [NotMapped]
        public DateTime CloseTime { get; set; }

        [NotMapped]
        public InstrumentType InstrumentType { get; set; }

        [NotMapped]
        public string Underlying { get; set; }

        [NotMapped]
        public double Strike { get; set; }
    }

    public class InstrumentGroup
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public string Id { get; set; }

        [Required(AllowEmptyStrings = false)]
        public string Name { get; set; }

        [Required(AllowEmptyStrings = false)]
        public string ContainerName { get; set; }

        /// <summary>
        /// All of the group's symbols are held in one string.
        /// </summary>
        public string Symbols { get; set; }
    }

    public class SourceInstrumentGroup : InstrumentGroup
    {
        public string SourceId { get; set; }

        public string Country { get; set; }
    }
}
