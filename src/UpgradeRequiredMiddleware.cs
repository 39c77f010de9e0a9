/*
 * Adds an UpgradeRequired response header when a request with "client" and "client-version"
 * headers names an older version than one already in established use for the same client and
 * environment. Each client/version pair lives in a static dictionary shared by all requests and
 * capped near 1000 keys. Repeat requests bump a pair's call count and record its address. A pair
 * counts as established only once both counters have gone null, which takes more than 500 calls
 * and more than 20 distinct addresses.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.AspNetCore.Http;
using Serilog;

namespace Weltetor.Wildcat.Middlewares;

public class UpgradeRequiredMiddleware
{
    private readonly ILogger _logger;
    private readonly RequestDelegate _next;
    private const int MaxVersionItems = 1000;
    private static ConcurrentDictionary<string, VersionItem> _versionItems = new ConcurrentDictionary<string, VersionItem>();

    public UpgradeRequiredMiddleware(ILogger logger, RequestDelegate next)
    {
        _logger = logger;
        _next = next;
    }
        
    public async Task Invoke(HttpContext context)
    {
        Handle(context);
        await _next.Invoke(context);
    }

    private void Handle(HttpContext context)
    {
        if (!context.Request.Headers.ContainsKey("client") || !context.Request.Headers.ContainsKey("client-version"))
        {
            return;
        }

        // Only headers added by earlier middleware can be present here, since this runs before
        // downstream.
        if (context.Response.Headers.ContainsKey("UpgradeRequired"))
        {
            _logger.Verbose("Response header already contains 'UpgradeRequired'");
            return;
        }
        
        var requestClient = (string)context.Request.Headers["client"];
        var requestVersion = (string)context.Request.Headers["client-version"];
        var versionItem = new VersionItem(requestClient, requestVersion, context.Connection.RemoteIpAddress?.ToString());
        if (!versionItem.IsValid)
        {
            return;
        }

        var versionKey = versionItem.GetKey();
        // When a new key would join a full dictionary, every entry with either counter still
        // non-null is removed; entries whose counters are both null stay.
        if (!_versionItems.ContainsKey(versionKey) && _versionItems.Count >= MaxVersionItems)
        {
            // Too many versions: forget the ones that aren't trusted yet
            foreach (var untrusted in _versionItems.Where(item => item.Value.NumberOfCalls is not null || item.Value.IpAddressCount is not null))
            {
                _versionItems.TryRemove(untrusted);
            }
        }

        var item = _versionItems.GetOrAdd(versionKey, versionItem);
        // GetOrAdd returns the new item only when it was inserted. The first request for a key is
        // therefore counted by the constructor, and later requests through the stored item.
        if (item != versionItem)
        {
            item.IncreaseCalls();
            item.AddAddress(context.Connection.RemoteIpAddress?.ToString());
        }
        
        // Sorting both versions in descending order makes the first match the highest established
        // newer version. For example, a "2.0.0-beta.3" request with "2.0.0-beta.5" and
        // "2.1.0-beta.1" both established gets "2.1.0-beta.1". ToArray sorts a snapshot copy.
        var minimumVersion = _versionItems.ToArray()
            .OrderByDescending(item => item.Value.Version)
            .ThenByDescending(item => item.Value.EnvironmentVersion)
            .FirstOrDefault(item =>
                                item.Value.Client == versionItem.Client
                                && item.Value.Environment == versionItem.Environment
                                && (item.Value.Version > versionItem.Version || (item.Value.EnvironmentVersion > versionItem.EnvironmentVersion && item.Value.Version == versionItem.Version))
                                && item.Value.NumberOfCalls is null
                                && item.Value.IpAddressCount is null);

        // FirstOrDefault yields the default pair when nothing qualifies, and then no header is
        // set.
        if (!minimumVersion.Equals(default(KeyValuePair<string, VersionItem>)))
        {
            context.Response.Headers.Append("UpgradeRequired", minimumVersion.Value.UnparsedVersion);
        }
    }
}

public class VersionItem
{
    private List<string> _clientIps = new List<string>();
    private object lockObject = new object();

    /// <summary>
    /// Parses "1.2.3-beta.4" into Version 1.2.3, Environment "beta" and EnvironmentVersion 4. With
    /// no dash or more than one dash, Environment stays null. An unparsable first part leaves
    /// Version null, which makes IsValid false.
    /// </summary>
    public VersionItem(string client, string version, string address)
    {
        Client = client;
        UnparsedVersion = version;
        NumberOfCalls = 1;
        
        var items = version.Split("-");

        if (Version.TryParse(items[0], out var parsedVersion))
        {
            Version = parsedVersion;
        }

        if (items.Length == 2)
        {
            var environments = items[1].Split(".");
            Environment = environments[0];

            if (environments.Length == 2 && int.TryParse(environments[1], out var environmentVersion))
            {
                EnvironmentVersion = environmentVersion;
            }
        }

        _clientIps = new List<string> {address};
    }

    public string Client { get; }

    public string UnparsedVersion { get; }

    public Version Version { get; }

    public string Environment { get; }

    public int? EnvironmentVersion { get; }

    public int? NumberOfCalls { get; private set; }
    
    public int? IpAddressCount => _clientIps?.Count;

    public bool IsValid => !(Client is null || Version is null);

    public void IncreaseCalls()
    {
        lock (lockObject)
        {
            if (NumberOfCalls is null)
            {
                return;
            }

            // Counting starts at 1 in the constructor, so the 501st call for a key reaches 501 and
            // sets the count to null for good.
            NumberOfCalls = NumberOfCalls + 1;

            if (NumberOfCalls > 500)
            {
                NumberOfCalls = null;
            }
        }
    }

    public void AddAddress(string address)
    {
        lock (lockObject)
        {
            if (_clientIps == null)
            {
                // Max of number addresses or we don't trust this item
                return;
            }
            
            if (_clientIps.Any(i => i == address))
            {
                // We've already seen it
                return;
            }

            _clientIps.Add(address);

            // The first address comes from the constructor, so the 21st distinct one sets the list
            // to null, and IpAddressCount then reports null.
            if (_clientIps.Count > 20)
            {
                // Too many different addresses, we don't trust this item
                _clientIps = null;
            }
        }
    }

    public string GetKey()
    {
        var result = new StringBuilder();
        // Client "app" with "1.2.3-beta.4" gives the key "app-1.2.3-beta.4"; without an
        // environment part it is "app-1.2.3".
        result.Append($"{Client}-{Version}");

        if (Environment != null)
        {
            result.Append($"-{Environment}");
        }

        if (EnvironmentVersion.HasValue)
        {
            result.Append($".{EnvironmentVersion}");
        }

        return result.ToString();
    }
}
