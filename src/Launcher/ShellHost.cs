// Stand-in for the start-up hook of the program's hiding layer. Nothing is hidden behind it here,
// so it has nothing to set up.
namespace Launcher
{
    internal static class ShellHost
    {
        internal static void Initialize()
        {
        }
    }
}
