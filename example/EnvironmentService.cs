// The example host's part: the facts of this running instance.
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Weltetor.Wildcat.Domain.Abstractions.Services;

namespace Weltetor.Wildcat.Middlewares.Example;

public class EnvironmentService : IEnvironmentService
{
    public EnvironmentService(IWebHostEnvironment hostEnvironment)
    {
        // Read once from the hosting environment, so it never changes afterwards.
        EnvironmentName = hostEnvironment.EnvironmentName;
    }

    /// <summary>
    /// A new id for each instance; Program registers this class as a singleton, so the id stays
    /// fixed for the process.
    /// </summary>
    public Guid InstanceId { get; } = Guid.NewGuid();
    public string EnvironmentName { get; }
    /// <summary>
    /// The version in this assembly's metadata, or null when the assembly name carries none.
    /// </summary>
    public string Version { get; } = typeof(EnvironmentService).Assembly.GetName().Version?.ToString();
    public string OperatingSystem { get; } = RuntimeInformation.OSDescription;
    public JsonSerializerSettings DefaultJsonSerializerSettings { get; } = new JsonSerializerSettings();
}
