/*
 * Serializes values to JSON with a double converter that writes NaN as 0 and infinities as plus or
 * minus LargeFiniteValue, so the output always parses.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanrafen.Analytics.SpreadLab;

internal static class SpreadLabJson
{
    // STJ rejects non-finite numbers. NaN is written as zero and infinities
    // as large finite values, so the output stays parseable.
    private const double LargeFiniteValue = 1e9;

    internal static string Serialize<T>(T value)
        => JsonSerializer.Serialize(value, CreateOptions());

    /// <summary>
    /// A new options object, and with it a new converter, is built on each Serialize call.
    /// </summary>
    private static JsonSerializerOptions CreateOptions()
        => new() { Converters = { new SafeDoubleJsonConverter() } };

    private sealed class SafeDoubleJsonConverter : JsonConverter<double>
    {
        /// <summary>
        /// Reading does no reverse substitution, so a written 1e9 reads back as 1e9 and not as
        /// infinity.
        /// </summary>
        public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.GetDouble();

        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
        {
            if (double.IsNaN(value))
            {
                writer.WriteNumberValue(0d);
                return;
            }

            if (double.IsPositiveInfinity(value))
            {
                writer.WriteNumberValue(LargeFiniteValue);
                return;
            }

            if (double.IsNegativeInfinity(value))
            {
                writer.WriteNumberValue(-LargeFiniteValue);
                return;
            }

            writer.WriteNumberValue(value);
        }
    }
}
