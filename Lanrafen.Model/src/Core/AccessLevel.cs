/*
 * Access levels; default(AccessLevel) is AllSource, the first member.
 */
using System.ComponentModel.DataAnnotations;

namespace Lanrafen.Model.Core
{
    public enum AccessLevel
    {
        AllSource,
        UnlimitedStrategies,
        SpreadLabs,
        BackTest,
    }
}
