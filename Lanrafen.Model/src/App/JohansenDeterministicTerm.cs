/*
 * Selects the deterministic term used in a Johansen test.
 */
namespace Lanrafen.Model.App
{
    public enum JohansenDeterministicTerm
    {
        None,
        RestrictedConstant,
        UnrestrictedConstant,
    }
}
