// Stand-in for the Jotunn mod library: plain declarations of what the plug-in names. The game
// server's config sync and version check that act on them are not rebuilt here.
using System;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    public enum AdminOnlyStrictness { Always }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel Level { get; }
        public VersionStrictness Strictness { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness)
        {
            Level = level;
            Strictness = strictness;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public AdminOnlyStrictness Strictness { get; }

        public SynchronizationModeAttribute(AdminOnlyStrictness strictness)
        {
            Strictness = strictness;
        }
    }
}
