using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gartetix.Core.Models.Updates;

/// <summary>
/// Reads a build number written either as a JSON number or as a string of digits ("1234"); null
/// reads as 0, the same as a missing one.
/// </summary>
public sealed class BuildNumberConverter : JsonConverter<int>
{
    public override bool HandleNull => true;

    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Number:
                return reader.GetInt32();
            case JsonTokenType.Null:
                return 0;
            case JsonTokenType.String
                when int.TryParse(reader.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out int value):
                return value;
            default:
                throw new JsonException($"build_number is not a number ({reader.TokenType})");
        }
    }

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value);
}
