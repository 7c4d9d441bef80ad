namespace QuateLix.Converters
{
    /// <summary>
    /// The size formatting of QuateLix.Utilities.SizeConverter under the name the gauges and the
    /// converters call it by (QuateLix.Converters.SizeConverter.TotalString).
    /// </summary>
    public class SizeConverter : QuateLix.Utilities.SizeConverter
    {
    }
}
