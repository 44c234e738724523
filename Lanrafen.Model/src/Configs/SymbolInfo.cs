/*
 * Declares SymbolInfo as an empty class with no members.
 */
using Lanrafen.Model.App;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Lanrafen.Model.Configs
{
    public class SymbolInfo
    { }
}
