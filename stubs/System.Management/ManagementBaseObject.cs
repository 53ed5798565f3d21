// Stand-in for System.Management on Linux (the package only throws there): the members Braretec.Windows.WMI calls.
using System.Collections;

namespace System.Management;

public class ManagementBaseObject : IDisposable
{
    private readonly IReadOnlyDictionary<string, object?> _properties;

    internal ManagementBaseObject(IReadOnlyDictionary<string, object?> properties) => _properties = properties;

    public object? GetPropertyValue(string propertyName) => _properties[propertyName];

    public void Dispose() { }
}

public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
{
    private readonly IEnumerable<ManagementBaseObject> _instances;

    internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> instances) => _instances = instances;

    public IEnumerator<ManagementBaseObject> GetEnumerator() => _instances.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose() { }
}
