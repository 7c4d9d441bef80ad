namespace WDHttpHelper
{
    /// <summary>
    /// Lets a caller cancel a request without knowing its result type.
    /// </summary>
    public interface ICancelableRequest
    {
        /// <summary>
        /// Cancels any pending web request in-progress
        /// </summary>
        void CancelRequest();
    }
}
