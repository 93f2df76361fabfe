using System.Text.Json;
using System.Text.Json.Serialization;

namespace Administration.Converters
{
    /// <summary>
	/// MinDate values don't work with these methods as there are none with a timezone
	/// and the system can't object to the conversion. These converters pick out when the 
	/// date is the Minimum Date and instead converts it to a null value instead
	/// </summary>
    public class NullableDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(
          ref Utf8JsonReader reader,
          Type typeToConvert,
          JsonSerializerOptions options)
        {
			return reader.GetDateTimeOffset();
        }
        
        public override void Write(
            Utf8JsonWriter writer,
            DateTimeOffset value,
            JsonSerializerOptions options)
        {
			if (value.Date.Equals(DateTime.MinValue.Date) || value.Date.Equals(DateTime.MaxValue.Date))
			{
				writer.WriteNullValue();
				return;
			}
            writer.WriteStringValue(value);
        }
    }
}
