/*
 * Binds a list of calendar events to ListView rows, filling each row's title, organizer and time
 * text and colouring the row's stripe and title by whether the event is currently active.
 */
using Android.App;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;

namespace RoomBadge
{
    public class BookingAdapter : BaseAdapter<CalendarEvent>
    {
        private readonly Activity _context;
        private readonly List<CalendarEvent> _events;

        /// <summary>
        /// Stores the caller's list reference, so Count and indexing follow that list; MainActivity
        /// builds a new adapter each time it replaces its event list.
        /// </summary>
        public BookingAdapter(Activity context, List<CalendarEvent> events)
        {
            _context = context;
            _events = events;
        }

        public override int Count => _events.Count;
        public override CalendarEvent this[int position] => _events[position];
        /// <summary>
        /// The row position doubles as the item id, so an id stays tied to an event only while the
        /// list order is unchanged.
        /// </summary>
        public override long GetItemId(int position) => position;

        public override View? GetView(int position, View convertView, ViewGroup parent)
        {
            var inflater = _context.LayoutInflater ?? throw new InvalidOperationException("LayoutInflater is null");
            // Reuses a recycled row when the ListView supplies one and inflates a new one
            // otherwise; passing false keeps the inflater from attaching the row to parent, since
            // the ListView does that itself.
            var view = convertView ?? inflater.Inflate(Resource.Layout.item_booking, parent, false)
                       ?? throw new InvalidOperationException("Failed to inflate item_booking");
            var ev = _events[position];

            var stripe = view.FindViewById<View>(Resource.Id.bookingStripe);
            var title = view.FindViewById<TextView>(Resource.Id.bookingTitle);
            var organizer = view.FindViewById<TextView>(Resource.Id.bookingOrganizer);
            var time = view.FindViewById<TextView>(Resource.Id.bookingTime);

            if (title != null) title.Text = ev.Title;
            if (organizer != null) organizer.Text = ev.Organizer;
            if (time != null) time.Text = ev.TimeRange;

            // Active events get a highlighted stripe and bright title, others a dim stripe and
            // dimmer title; colours are set on every call because recycled rows keep those of
            // their previous event.
            if (stripe != null)
            {
                var color = ev.IsActive ? Color.ParseColor("#4F6EF7") : Color.ParseColor("#333333");
                stripe.SetBackgroundColor(color);
            }

            if (title != null)
                title.SetTextColor(ev.IsActive ? Color.ParseColor("#FFFFFF") : Color.ParseColor("#777777"));

            return view;
        }
    }
}
