// Loopback stand-ins for the servers the app calls and that can't be had here (ROOMBADGE_LOGIN_URL, ROOMBADGE_GRAPH_URL
// and ROOMBADGE_API_URL point at it): Microsoft's sign-in, Microsoft Graph's calendar, and the Room Badge backend.
// Start: dotnet run --project stubs/Servers -- --urls http://127.0.0.1:PORT [--seed FILE]
using System.Globalization;
using System.Text.Json.Nodes;

namespace RoomBadge.Servers;

// One meeting in a room's calendar; Start and End in UTC.
public class GraphEvent
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string Room { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Organizer { get; init; } = "";
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
}

public static class Program
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var calendar = new List<GraphEvent>();
        builder.Services.AddSingleton(calendar);
        var app = builder.Build();

        // The seed file: [{ "room", "subject", "organizer", "fromNow" (minutes, may be negative), "minutes" }].
        if (app.Configuration["seed"] is { } seed)
            foreach (var m in JsonNode.Parse(File.ReadAllText(seed))!.AsArray())
            {
                var start = DateTime.UtcNow.AddMinutes((double)m!["fromNow"]!);
                calendar.Add(new GraphEvent { Room = (string)m["room"]!, Subject = (string)m["subject"]!, Organizer = (string)m["organizer"]!,
                                              Start = start, End = start.AddMinutes((double)m["minutes"]!) });
            }

        // Microsoft sign-in stand-in: every client credentials request gets a new random access token.
        var tokens = new HashSet<string>();
        app.MapPost("/{tenant}/oauth2/v2.0/token", () =>
        {
            var token = Guid.NewGuid().ToString("N");
            lock (tokens) tokens.Add(token);
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
        });

        // Microsoft Graph calendar replacement: a room's events in memory, for bearers of a token issued above.
        var graph = app.MapGroup("/v1.0/users/{room}").AddEndpointFilter(async (context, next) =>
        {
            var auth = context.HttpContext.Request.Headers.Authorization.ToString();
            lock (tokens) if (!auth.StartsWith("Bearer ") || !tokens.Contains(auth[7..])) return Results.Unauthorized();
            return await next(context);
        });

        graph.MapGet("/calendarView", (string room, string startDateTime, string endDateTime, HttpRequest request) =>
        {
            var (from, to) = (Utc(startDateTime), Utc(endDateTime));
            var top = int.TryParse(request.Query["$top"], out var n) ? n : 10;
            lock (calendar)
                return Results.Json(new { value = calendar.Where(e => InRoom(e, room) && e.Start < to && e.End > from)
                                                          .OrderBy(e => e.Start).Take(top).Select(Json).ToList() });
        });

        graph.MapPost("/events", async (string room, HttpRequest request) =>
        {
            var body = (await JsonNode.ParseAsync(request.Body))!;
            var created = new GraphEvent { Room = room, Subject = (string?)body["subject"] ?? "", Organizer = room,
                                           Start = Utc((string)body["start"]!["dateTime"]!), End = Utc((string)body["end"]!["dateTime"]!) };
            lock (calendar) calendar.Add(created);
            return Results.Json(Json(created), statusCode: 201);
        });

        graph.MapPatch("/events/{id}", async (string room, string id, HttpRequest request) =>
        {
            var body = (await JsonNode.ParseAsync(request.Body))!;
            lock (calendar)
            {
                var found = calendar.FirstOrDefault(e => InRoom(e, room) && e.Id == id);
                if (found == null) return Results.NotFound();
                if (body["end"]?["dateTime"] is { } end) found.End = Utc((string)end!);
                return Results.Json(Json(found));
            }
        });

        // Room Badge backend stand-in: the licences are held there, so every request is refused.
        app.MapFallback(() => Results.StatusCode(403));
        return app;
    }

    private static bool InRoom(GraphEvent e, string room) => string.Equals(e.Room, room, StringComparison.OrdinalIgnoreCase);

    // Graph's dateTime: without an offset it is taken as UTC.
    private static DateTime Utc(string dateTime) =>
        DateTime.Parse(dateTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    private static object Json(GraphEvent e) => new
    {
        id = e.Id,
        subject = e.Subject,
        organizer = new { emailAddress = new { name = e.Organizer } },
        start = new { dateTime = e.Start.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), timeZone = "UTC" },
        end = new { dateTime = e.End.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), timeZone = "UTC" }
    };
}
