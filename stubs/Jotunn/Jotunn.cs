// Stand-in for the Jotunn library's members that the plug-in calls (Jotunn.dll); not the real library.
namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod = 2 }
    public enum VersionStrictness { Patch = 3 }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

// The plug-in imports these namespaces without using a type from them; an internal marker keeps each namespace present.
namespace Jotunn.Configs { static class NamespaceMarker { } }
namespace Jotunn.Entities { static class NamespaceMarker { } }
namespace Jotunn.Extensions { static class NamespaceMarker { } }
namespace Jotunn.Logging { static class NamespaceMarker { } }
