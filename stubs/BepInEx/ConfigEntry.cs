// Replacement for BepInEx's ConfigEntry<T>: one bound setting whose Value the plug-in reads and sets.
namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }
}
