/*
 * One file in the checklist: its path label\rel (also its key), SHA-256, size and modification
 * time in UTC ticks.
 */
namespace TorsaNia
{
    public sealed class ManifestEntry
    {
        public string Path;
        public string Hash;
        public long Size;
        public long MtimeTicks;
    }
}
