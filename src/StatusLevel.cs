/*
 * None is zero and the default, followed by Ok 1, Warn 2, Bad 3.
 */
namespace TorsaNia
{
    public enum StatusLevel { None, Ok, Warn, Bad }
}
