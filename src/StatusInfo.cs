/*
 * Carries a status text, its level and whether it is overdue.
 */
namespace TorsaNia
{
    public sealed class StatusInfo
    {
        public string Text;
        public StatusLevel Level;
        public bool Overdue;
    }
}
