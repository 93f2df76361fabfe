/*
 * Checks the services' JsonSerializerOptions: DateTimeOffset.MinValue and MaxValue are written as
 * null, while other dates keep their ISO form with offset.
 */
using System.Text.Json;
using static Administration.Data.Tests.Stand;

namespace Administration.Data.Tests;

public class JsonTests
{
    [Fact]
    public void DateAtMinimumOrMaximumIsWrittenAsNullByTheServicesOptions()
    {
        var options = Joined().Get<JsonSerializerOptions>();

        var json = JsonSerializer.Serialize(new[] { DateTimeOffset.MinValue, DateTimeOffset.MaxValue, new DateTimeOffset(2026, 12, 18, 0, 0, 0, TimeSpan.Zero) }, options);

        Assert.Equal("[null,null,\"2026-12-18T00:00:00+00:00\"]", json);
    }
}
