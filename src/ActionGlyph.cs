/*
 * Seven icon kinds numbered from zero in declaration order, so Preview is 0 and Undo is 6.
 */
namespace TorsaNia
{
    internal enum ActionGlyph
    {
        Preview,
        Save,
        Search,
        Folder,
        Copy,
        Start,
        Undo
    }
}
