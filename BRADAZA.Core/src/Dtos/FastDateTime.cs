using System;


namespace BRADAZA.Core.Dtos
{
    /// <summary>
    /// Cached clock that calls DateTime.Now at most about once per Precision interval, trading
    /// accuracy for fewer clock reads.
    /// </summary>
    public static class FastDateTime
    {
        private static readonly object Locker = new object();
        private static DateTime _lastTime = DateTime.Now;
        private static int _lastTickCount = Environment.TickCount;

        public static DateTime Now
        {
            get
            {
                // The lock keeps the cached time and tick count updated together.
                lock (Locker)
                {
                    var currentTickCount = Environment.TickCount;
                    // The second test catches Environment.TickCount wrapping negative after about
                    // 24.9 days, which would otherwise stop refreshes.
                    if (currentTickCount - _lastTickCount >= Precision.TotalMilliseconds ||
                        currentTickCount < _lastTickCount)
                    {
                        _lastTime = DateTime.Now;
                        _lastTickCount = currentTickCount;
                    }
                    return _lastTime;
                }
            }
        }

        /// <summary>
        /// The combined time upon which the now time will be lazily updated.
        /// By default it is one second.
        /// </summary>
        public static TimeSpan Precision { get; set; } = TimeSpan.FromSeconds(1);
    }
}
