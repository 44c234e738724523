/*
 * Funding quality tiers ordered Low (0) to High (2).
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Lanrafen.Model.Core
{
    public enum FundingQualityTier
    {
        Low,
        Medium,
        High
    }
}
