/*
 * Looks up DigitalData for a batch of identifiers and returns it as a dictionary keyed by string.
 */
using Lanrafen.Model.Core;

namespace Lanrafen.Model.Interfaces;

public interface IDigitalMetadataSource
{
    public Dictionary<string, DigitalData> GetDigitalMetadata(string[] identifiers);
}
