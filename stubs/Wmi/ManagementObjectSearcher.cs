// Stand-in for Windows' WMI (the System.Management package), which Linux does not have. It answers
// "SELECT ... FROM ClassName" with the instances of that class read from the text file named by the
// environment variable WMI_INSTANCES_FILE: one block per instance headed [ClassName], then
// Property=Value lines. Only the members HardwareCollector calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management;

/// <summary>
/// Runs one WMI query against the instances file; the scope is not used, since the file has no
/// namespaces.
/// </summary>
public class ManagementObjectSearcher : IDisposable
{
    private readonly string queryString;

    public ManagementObjectSearcher(string queryString)
    {
        this.queryString = queryString;
    }

    public ManagementObjectSearcher(string scope, string queryString)
        : this(queryString)
    {
    }

    /// <summary>
    /// Throws without an instances file, as on a machine without WMI; a class with no instances
    /// gives an empty collection.
    /// </summary>
    public ManagementObjectCollection Get()
    {
        string? path = Environment.GetEnvironmentVariable("WMI_INSTANCES_FILE");
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            throw new PlatformNotSupportedException("WMI를 사용할 수 없습니다: WMI_INSTANCES_FILE이 없습니다.");
        }

        int from = queryString.LastIndexOf(" FROM ", StringComparison.OrdinalIgnoreCase);
        string className = queryString.Substring(from + " FROM ".Length).Trim();
        var instances = new List<ManagementObject>();
        Dictionary<string, object>? properties = null;

        foreach (string rawLine in File.ReadLines(path))
        {
            string line = rawLine.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                properties = null;
                if (line[1..^1].Trim().Equals(className, StringComparison.OrdinalIgnoreCase))
                {
                    properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    instances.Add(new ManagementObject(properties));
                }

                continue;
            }

            int separator = line.IndexOf('=');
            if (properties != null && separator > 0)
            {
                properties[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
        }

        return new ManagementObjectCollection(instances);
    }

    public void Dispose()
    {
    }
}

public class ManagementObjectCollection : IEnumerable, IDisposable
{
    private readonly IReadOnlyList<ManagementObject> instances;

    internal ManagementObjectCollection(IReadOnlyList<ManagementObject> instances)
    {
        this.instances = instances;
    }

    public IEnumerator GetEnumerator()
    {
        return instances.GetEnumerator();
    }

    public void Dispose()
    {
    }
}

public class ManagementBaseObject
{
    private readonly IReadOnlyDictionary<string, object> properties;

    internal ManagementBaseObject(IReadOnlyDictionary<string, object> properties)
    {
        this.properties = properties;
    }

    /// <summary>
    /// A property the instance lacks throws, as WMI does.
    /// </summary>
    public object this[string propertyName] => properties.TryGetValue(propertyName, out object? value)
        ? value
        : throw new KeyNotFoundException($"Not found: {propertyName}");
}

public class ManagementObject : ManagementBaseObject
{
    internal ManagementObject(IReadOnlyDictionary<string, object> properties)
        : base(properties)
    {
    }
}
