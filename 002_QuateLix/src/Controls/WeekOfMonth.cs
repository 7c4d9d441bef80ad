namespace QuateLix.Controls
{
    /// <summary>
    /// Which occurrence of a weekday in a month a monthly backup runs on.
    /// </summary>
    public enum WeekOfMonth
    {
        First,
        Second,
        Third,
        Forth,
        Last,
    }
}
