// Stand-in for Squirrel.Windows (no registry serves it here): only what src/ calls.
namespace Squirrel
{
    public enum ShortcutLocation
    {
        StartMenu,
        Desktop,
    }
}
