/*
 * Options classes implement this to report whether their configured values are usable.
 */
namespace Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions
{
    public interface IConfigOptions
    {
        bool IsValid();
    }
}
