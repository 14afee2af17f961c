/*
 * Supplies IClock with the machine's local current time and date.
 */
using System;

namespace CalendarApp.Services
{
    public sealed class SystemClock : IClock
    {
        public DateTime Now => DateTime.Now;
        public DateTime Today => DateTime.Today;
    }
}
