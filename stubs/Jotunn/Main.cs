// Replacement for Jotunn's Main: the mod GUID plug-ins name as their dependency.
namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}
