/*
 * Talks to Microsoft Graph for one room mailbox using the OAuth client credentials grant. Each
 * public method first awaits EnsureTokenAsync, which fetches or reuses an app-only access token,
 * then builds a request through AuthRequest and sends it over one shared HttpClient.
 * GetTodayEventsAsync reads the day's calendar view into CalendarEvent objects, CreateBookingAsync
 * posts a new event, and EndEventEarlyAsync moves an existing event's end to now. The token and
 * its expiry are instance state, so keeping one instance avoids a token request on every call.
 * HTTP failures surface as exceptions from EnsureSuccessStatusCode.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace RoomBadge
{
    /// <summary>
    /// Microsoft Graph API-klient med client credentials flow.
    /// Brukes for å lese kalenderen til rommets mailbox og legge til bookinger.
    /// </summary>
    public class GraphService
    {
        /// <summary>
        /// Static, so all instances share one HttpClient and its connection pool; the bearer header
        /// goes on each request message rather than on the client because instances can hold
        /// different tokens.
        /// </summary>
        private static readonly System.Net.Http.HttpClient Http = new();
        /// <summary>
        /// Read from the environment on every access and falling back to the public endpoints, so
        /// the base URLs can be redirected without code changes.
        /// </summary>
        private static string LoginUrl => Environment.GetEnvironmentVariable("ROOMBADGE_LOGIN_URL") ?? "https://login.microsoftonline.com";
        private static string GraphUrl => Environment.GetEnvironmentVariable("ROOMBADGE_GRAPH_URL") ?? "https://graph.microsoft.com";

        private readonly string _tenantId;
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _roomEmail;

        private string? _accessToken;
        /// <summary>
        /// MinValue together with a null token forces the first call to fetch a token.
        /// </summary>
        private DateTime _tokenExpiry = DateTime.MinValue;

        public GraphService(string tenantId, string clientId, string clientSecret, string roomEmail)
        {
            _tenantId = tenantId;
            _clientId = clientId;
            _clientSecret = clientSecret;
            _roomEmail = roomEmail;
        }

        private async Task EnsureTokenAsync()
        {
            // Reuses the cached token until two minutes before expiry: a token fetched at 10:00
            // with expires_in 3600 is reused until 10:58, and the next call after that fetches a
            // new one.
            if (_accessToken != null && DateTime.UtcNow < _tokenExpiry.AddMinutes(-2))
                return;

            var url = $"{LoginUrl}/{_tenantId}/oauth2/v2.0/token";
            // The .default scope requests the application permissions granted to the app
            // registration, which is the form the client credentials grant expects.
            var body = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("client_id", _clientId),
                new KeyValuePair<string, string>("client_secret", _clientSecret),
                new KeyValuePair<string, string>("scope", "https://graph.microsoft.com/.default"),
                new KeyValuePair<string, string>("grant_type", "client_credentials")
            });

            var response = await Http.PostAsync(url, body);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            var doc = JsonDocument.Parse(json);
            _accessToken = doc.RootElement.GetProperty("access_token").GetString();
            var expiresIn = doc.RootElement.GetProperty("expires_in").GetInt32();
            _tokenExpiry = DateTime.UtcNow.AddSeconds(expiresIn);
        }

        /// <summary>
        /// Attaches whatever token is cached at that moment, so callers must await EnsureTokenAsync
        /// first.
        /// </summary>
        private HttpRequestMessage AuthRequest(HttpMethod method, string url)
        {
            var req = new HttpRequestMessage(method, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            return req;
        }

        /// <summary>
        /// Henter dagens kalenderhendelser for rommets mailbox.
        /// </summary>
        public async Task<List<CalendarEvent>> GetTodayEventsAsync()
        {
            await EnsureTokenAsync();

            // The window spans the device's local calendar day from midnight to 23:59:59, written
            // without a UTC offset.
            var today = DateTime.Now.Date;
            var start = today.ToString("yyyy-MM-ddT00:00:00");
            var end = today.ToString("yyyy-MM-ddT23:59:59");

            // Results come sorted by start time and capped at 20 events, so any beyond the
            // twentieth in a day are not returned.
            var url = $"{GraphUrl}/v1.0/users/{_roomEmail}/calendarView" +
                      $"?startDateTime={start}&endDateTime={end}&$select=subject,organizer,start,end" +
                      $"&$orderby=start/dateTime" +
                      $"&$top=20";

            var req = AuthRequest(HttpMethod.Get, url);
            var response = await Http.SendAsync(req);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            var doc = JsonDocument.Parse(json);
            var events = new List<CalendarEvent>();

            // GetProperty throws if value, start, end, organizer or its name is missing, which
            // aborts the whole call; only id is optional and becomes an empty string when absent.
            foreach (var item in doc.RootElement.GetProperty("value").EnumerateArray())
            {
                var startStr = item.GetProperty("start").GetProperty("dateTime").GetString() ?? "";
                var endStr = item.GetProperty("end").GetProperty("dateTime").GetString() ?? "";
                var organizer = item.GetProperty("organizer").GetProperty("emailAddress").GetProperty("name").GetString() ?? "";
                var id = item.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";

                // The dateTime strings carry no offset, so DateTime.Parse yields an unspecified
                // kind that ToLocalTime treats as UTC when converting; a null subject gets a fixed
                // placeholder title.
                events.Add(new CalendarEvent
                {
                    Id = id,
                    Title = item.GetProperty("subject").GetString() ?? "(Uten tittel)",
                    Organizer = organizer,
                    Start = DateTime.Parse(startStr).ToLocalTime(),
                    End = DateTime.Parse(endStr).ToLocalTime()
                });
            }

            return events;
        }

        /// <summary>
        /// Booker rommet fra start til end.
        /// </summary>
        public async Task CreateBookingAsync(string title, DateTime start, DateTime end)
        {
            await EnsureTokenAsync();

            var url = $"{GraphUrl}/v1.0/users/{_roomEmail}/events";

            // Both times are converted to UTC, written in round-trip format and labelled UTC, so
            // the event lands on the same instant whatever the device's time zone; the room email
            // also serves as the location name.
            var payload = JsonSerializer.Serialize(new
            {
                subject = title,
                start = new { dateTime = start.ToUniversalTime().ToString("o"), timeZone = "UTC" },
                end = new { dateTime = end.ToUniversalTime().ToString("o"), timeZone = "UTC" },
                location = new { displayName = _roomEmail }
            });

            var req = AuthRequest(HttpMethod.Post, url);
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            var response = await Http.SendAsync(req);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Avslutter en pågående kalenderhendelse nå.
        /// </summary>
        public async Task EndEventEarlyAsync(string eventId)
        {
            await EnsureTokenAsync();

            var now = DateTime.UtcNow;
            var url = $"{GraphUrl}/v1.0/users/{_roomEmail}/events/{eventId}";

            // Only end is sent, so the PATCH leaves start and the other fields unchanged and cuts
            // the event at the current UTC instant.
            var payload = JsonSerializer.Serialize(new
            {
                end = new { dateTime = now.ToString("o"), timeZone = "UTC" }
            });

            var req = AuthRequest(HttpMethod.Patch, url);
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            var response = await Http.SendAsync(req);
            response.EnsureSuccessStatusCode();
        }
    }
}
