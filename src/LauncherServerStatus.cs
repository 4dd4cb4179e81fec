/*
 * Reduces a status JSON response to one state for the server entry with id "x3": online with a
 * player count, offline, scheduled, or unavailable with a reason code. ParsePublic takes a flat
 * shape with a boolean online flag and rewraps it into the servers-array shape, so both shapes go
 * through the same checks in Parse. Parse reports online only when the report time, the response
 * date and the cache age together show the figure is under 90 seconds old.
 */
using System;
    using System.Globalization;
    using System.Text.Json;

namespace TalneVel
{
    internal sealed record LauncherServerStatusResult(
        string State,
        int? PlayersOnline,
        string Reason,
        DateTimeOffset? ResponseDateUtc,
        DateTimeOffset? ReportedAtUtc);

    internal static class LauncherServerStatus
    {
        internal static LauncherServerStatusResult ParsePublic(JsonElement root, DateTimeOffset? responseDate, TimeSpan? cacheAge)
        {
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("online", out var availability)
                || availability.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return new("unavailable", null, "invalid_public_status", responseDate, null);
            }
            // Clone lets the values outlive the caller's document; a missing property serialises
            // as null, which Parse then rejects.
            object? players = root.TryGetProperty("playersOnline", out var playersElement) ? playersElement.Clone() : null;
            object? reported = root.TryGetProperty("reportedAt", out var reportedElement) ? reportedElement.Clone() : null;
            using var normalized = JsonDocument.Parse(JsonSerializer.Serialize(new
            {
                servers = new[] { new { id = "x3", state = "online", playersOnline = players, reportedAt = reported } }
            }));
            var result = Parse(normalized.RootElement, responseDate, cacheAge);
            // A false flag always yields offline with no count, whatever Parse concluded from the
            // rest.
            return !availability.GetBoolean()
                ? result with { State = "offline", PlayersOnline = null, Reason = "offline" }
                : result;
        }

        internal static LauncherServerStatusResult Parse(JsonElement root, DateTimeOffset? responseDate, TimeSpan? cacheAge)
        {
            DateTimeOffset? reported = null;
            // Captures reported, so failures after the report time has been read still carry it.
            LauncherServerStatusResult Unavailable(string why)
            {
                return new("unavailable", null, why, responseDate, reported);
            }

            if (!root.TryGetProperty("servers", out var servers) || servers.ValueKind != JsonValueKind.Array)
            {
                return Unavailable("invalid_servers");
            }
            JsonElement selected = default;
            int matches = 0;
            foreach (var server in servers.EnumerateArray())
            {
                if (server.ValueKind == JsonValueKind.Object
                    && server.TryGetProperty("id", out var id)
                    && id.ValueKind == JsonValueKind.String
                    && id.GetString() == "x3")
                {
                    selected = server;
                    matches++;
                }
            }
            // No matching entry and duplicate matching entries are both rejected.
            if (matches != 1)
            {
                return Unavailable("invalid_realm_count");
            }

            if (!selected.TryGetProperty("state", out var state) || state.ValueKind != JsonValueKind.String)
            {
                return Unavailable("invalid_state");
            }
            var value = state.GetString();
            if (value is "offline" or "scheduled")
            {
                return new(value, null, value, responseDate, null);
            }
            if (value is not "online")
            {
                return Unavailable("unavailable");
            }
            if (!selected.TryGetProperty("reportedAt", out var reportedElement)
                || reportedElement.ValueKind != JsonValueKind.String
                || !DateTimeOffset.TryParse(reportedElement.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var reportedAt))
            {
                return Unavailable("invalid_report_time");
            }
            reported = reportedAt;
            if (responseDate is null)
            {
                return Unavailable("missing_server_date");
            }
            // A missing cache age counts as zero; a negative age, or one of 90 seconds or more, is
            // stale.
            var age = cacheAge ?? TimeSpan.Zero;
            if (age < TimeSpan.Zero || age >= TimeSpan.FromSeconds(90))
            {
                return Unavailable("stale_cache");
            }
            // If the response time is 30 s after the report time and the cache age is 20 s, the
            // result is 50 s and accepted; with a cache age of 70 s it is 100 s and rejected. A
            // report dated 5 s or more after the response is also rejected.
            var observedAge = responseDate.Value - reportedAt + age;
            if (observedAge <= TimeSpan.FromSeconds(-5) || observedAge >= TimeSpan.FromSeconds(90))
            {
                return Unavailable("stale_report");
            }
            // The count must be a non-negative whole number that fits in an Int32, so 3.5 and -1
            // both give invalid_online.
            if (!selected.TryGetProperty("playersOnline", out var players)
                || players.ValueKind != JsonValueKind.Number
                || !players.TryGetInt32(out var count)
                || count < 0)
            {
                return Unavailable("invalid_online");
            }
            return new("online", count, "fresh", responseDate, reportedAt);
        }

    }
}
