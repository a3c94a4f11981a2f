/*
 * Turns a small JSON status payload into a game-server availability reading, returning the shared
 * Unknown value when the size, shape, schema, service name, timestamp or freshness checks fail.
 * Parse is the only entry point, and the caller supplies the current time, so freshness is judged
 * against the caller's clock.
 */
namespace MMO.Launcher.Core;

using System.Text.Json;

public enum GameServerAvailability
{
    Unknown,
    Online,
    Offline
}

public sealed record GameServerStatus(
    GameServerAvailability Availability,
    DateTimeOffset? ObservedAt)
{
    public const int MaximumBytes = 4096;
    public static readonly TimeSpan MaximumAge = TimeSpan.FromSeconds(90);

    public static GameServerStatus Unknown { get; } = new(GameServerAvailability.Unknown, null);

    public static GameServerStatus Parse(ReadOnlyMemory<byte> bytes, DateTimeOffset now)
    {
        // An empty payload or one over 4096 bytes is rejected before any JSON parsing.
        if (bytes.Length == 0 || bytes.Length > MaximumBytes)
        {
            return Unknown;
        }

        try
        {
            using var document = JsonDocument.Parse(bytes, new() { MaxDepth = 3 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Unknown;
            }

            // Duplicate names reject the payload, so the count check below needs four distinct
            // properties.
            var properties = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in root.EnumerateObject())
            {
                if (!properties.Add(property.Name))
                {
                    return Unknown;
                }
            }
            // The timestamp needs a zero offset and may be at most 5 seconds ahead of now and at
            // most 90 seconds old. For example, with now at 12:00:00, 11:58:29 is too old.
            if (properties.Count != 4 ||
                !root.TryGetProperty("schemaVersion", out var schema) ||
                !schema.TryGetInt32(out var schemaValue) || schemaValue != 1 ||
                !root.TryGetProperty("service", out var service) ||
                service.GetString() != "game-world" ||
                !root.TryGetProperty("observedAtUtc", out var observedElement) ||
                !observedElement.TryGetDateTimeOffset(out var observedAt) ||
                observedAt.Offset != TimeSpan.Zero ||
                observedAt > now.AddSeconds(5) ||
                now - observedAt > MaximumAge ||
                !root.TryGetProperty("status", out var statusElement))
            {
                return Unknown;
            }

            // An unrecognised status string still returns its observed time with Unknown
            // availability. A non-string status throws InvalidOperationException, which is caught
            // below.
            var availability = statusElement.GetString() switch
            {
                "online" => GameServerAvailability.Online,
                "offline" => GameServerAvailability.Offline,
                _ => GameServerAvailability.Unknown
            };
            return new(availability, observedAt);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            return Unknown;
        }
    }
}
