namespace Briledex.Core.Net
{
    /// The hour of day the server keeps for the world, read from the game's own day length.
    internal static class WorldClock
    {
        /// Most an hour may be set to.
        internal const float MostHours = 240f;

        /// Game seconds per game hour: the game's day length divided by 24, or 0 before a day runs.
        internal static double SecondsPerHour()
        {
            EnvMan man = EnvMan.instance;
            // For example, an 1800-second day gives 75 game seconds per hour.
            return man != null && man.m_dayLengthSec > 0L ? man.m_dayLengthSec / 24.0 : 0.0;
        }

        /// The day at a clock's count — the game's own counting — or -1 before one is running.
        internal static int DayAt(double seconds)
        {
            EnvMan man = EnvMan.instance;
            return man != null && man.m_dayLengthSec > 0L ? man.GetDay(seconds) : -1;
        }

        /// How far the day has turned at a clock's count, from 0 at the day's start towards 1 at its end.
        internal static float GoneAt(double seconds)
        {
            EnvMan man = EnvMan.instance;
            if (man == null || man.m_dayLengthSec <= 0L) return 0f;
            double day = man.m_dayLengthSec;
            // For example, a day of 1800 and a count of 4050 gives 450 / 1800 = 0.25. A negative
            // count comes out below zero and is returned as 0.
            double gone = seconds % day / day;
            return gone < 0.0 ? 0f : (float)gone;
        }

        internal enum Outcome
        {
            Moved,
            NotAdmin,
            NoClock,
            NoNumber,
        }
    }
}
