/*
 * Positional record pairing a Name and Sub with a Count and LastTime.
 */
namespace Lanrafen.Model.Core;

public record QueState(string Name, string Sub, int Count, DateTime LastTime);
