namespace Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions
{
    public class LoggingOptions : IConfigOptions
    {
        /// <summary>
        /// The value of the excludelogs request header that marks a request's events with ExcludeLogs.
        /// </summary>
        public string ExcludeLogsKey { get; set; }

        public bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(ExcludeLogsKey);
        }
    }
}
