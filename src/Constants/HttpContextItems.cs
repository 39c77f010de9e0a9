/*
 * Declares a single public string constant whose value equals its own name.
 */
namespace Weltetor.Wildcat.Middlewares.Constants
{
    public class HttpContextItems
    {
        public const string SkipRequestMonitoring = "SkipRequestMonitoring";
    }
}
