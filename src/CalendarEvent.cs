/*
 * Holds one calendar booking and builds display text from the local clock: whether it is running
 * now, its start–end times, and, while it runs, when the room frees up.
 */
using System;

namespace RoomBadge
{
    public class CalendarEvent
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Organizer { get; set; } = "";
        public DateTime Start { get; set; }
        public DateTime End { get; set; }

        public bool IsActive => Start <= DateTime.Now && End > DateTime.Now;
        public string TimeRange => $"{Start:HH:mm}–{End:HH:mm}";

        public string TimeRemaining
        {
            get
            {
                if (!IsActive) return "";
                var remaining = End - DateTime.Now;
                // The cast truncates toward zero, so 90 seconds left shows as 1 min.
                return $"Ledig kl. {End:HH:mm} ({(int)remaining.TotalMinutes} min igjen)";
            }
        }
    }
}
