using Newtonsoft.Json;

namespace Weltetor.Wildcat.Domain.Abstractions.Services
{
    /// <summary>
    /// Facts about the running service instance, handed in by the host.
    /// </summary>
    public interface IEnvironmentService
    {
        Guid InstanceId { get; }
        string EnvironmentName { get; }
        string Version { get; }
        string OperatingSystem { get; }
        JsonSerializerSettings DefaultJsonSerializerSettings { get; }
    }
}
