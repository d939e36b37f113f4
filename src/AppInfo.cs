/*
 * Holds the program's name, version and web address as constants, so Texts.CliHelp can be built
 * from them when its class is initialised.
 */
namespace TorsaNia
{
    /// <summary>Name, Version und Kontaktadresse des Programms.</summary>
    public static class AppInfo
    {
        public const string Name = "DW BackupWächter";
        public const string Version = "1.1.1";
        public const string Website = "https://tools.example/";
    }
}
