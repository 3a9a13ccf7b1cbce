/*
 * Talks to the backend over HTTP: one GET reads the tablet's status, and two POSTs book or end a
 * meeting. All calls share one HttpClient and web-style JSON options, and each call reads the base
 * address afresh from ROOMBADGE_API_URL. A refused status request gives null, while a refused POST
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace RoomBadge
{
    /// <summary>
    /// Klient for Room Badge-backenden: status (rom, dagens møter, pågående møte), hurtigbooking og avslutning.
    /// Adressen kommer fra ROOMBADGE_API_URL.
    /// </summary>
    public static class TabletApiService
    {
        private static readonly System.Net.Http.HttpClient Http = new();
        /// <summary>
        /// Web defaults use camelCase names and case-insensitive matching, so a response field such
        /// as roomName fills RoomName and payload properties go out as licenseKey, deviceId and so
        /// on.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        private static string BaseUrl => Environment.GetEnvironmentVariable("ROOMBADGE_API_URL") ?? "https://api.roombadge.no";

        /// <summary>
        /// Henter status for nettbrettet; null når backenden svarer, men avviser (f.eks. ingen aktiv lisens).
        /// </summary>
        public static async Task<TabletStatus?> GetStatusAsync(string licenseKey, string deviceId)
        {
            // Both values are escaped, so characters such as & or + in a key can't split or alter
            // the query.
            var url = $"{BaseUrl}/tablet/status?licenseKey={Uri.EscapeDataString(licenseKey)}&deviceId={Uri.EscapeDataString(deviceId)}";
            var response = await Http.GetAsync(url);
            if (!response.IsSuccessStatusCode) return null;

            return JsonSerializer.Deserialize<TabletStatus>(await response.Content.ReadAsStringAsync(), Json);
        }

        public static Task BookAsync(string licenseKey, string deviceId, int minutes, string title) =>
            PostAsync("book", new { licenseKey, deviceId, minutes, title });

        public static Task EndAsync(string licenseKey, string deviceId, string eventId) =>
            PostAsync("end", new { licenseKey, deviceId, eventId });

        private static async Task PostAsync(string action, object payload)
        {
            var body = new StringContent(JsonSerializer.Serialize(payload, Json), Encoding.UTF8, "application/json");
            var response = await Http.PostAsync($"{BaseUrl}/tablet/{action}", body);
            // Throws HttpRequestException on any non-success status, and BookAsync and EndAsync
            // pass it on to their callers.
            response.EnsureSuccessStatusCode();
        }
    }

    public class TabletStatus
    {
        public bool RestartApp { get; set; }
        public string? RoomName { get; set; }
        /// <summary>
        /// Stays an empty list when the response has no events field.
        /// </summary>
        public List<CalendarEvent> Events { get; set; } = new();
        public CalendarEvent? Current { get; set; }
    }
}
