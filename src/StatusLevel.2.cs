namespace TorsaNia
{
    public enum StatusLevel
    {
        None = 0,
        Ok = 1,
        Warn = 2,
        Bad = 3,
    }
}
