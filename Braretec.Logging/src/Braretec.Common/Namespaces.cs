// Namespaces the service imports without using a member of them; an (internal) type makes each one exist.
namespace Braretec.Common
{
    internal static class NamespaceMarker { }
}

namespace Braretec.Common.Commons
{
    internal static class NamespaceMarker { }
}

namespace Braretec.Common.Data
{
    internal static class NamespaceMarker { }
}
