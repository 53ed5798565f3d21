// Namespaces that callers import without using anything from them yet; a namespace exists in an assembly only through a type.
namespace MITEVEX.Common.Helpers { public static class HelpersNamespace { } }
namespace MITEVEX.Common.Http.Request { public static class RequestNamespace { } }
namespace MITEVEX.Common.Utility { public static class UtilityNamespace { } }
