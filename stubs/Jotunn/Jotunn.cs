// Stand-in for the Jotunn library's members that the plug-in calls (Jotunn.dll); not the real library.
namespace Jotunn
{
    public static class Main { }
}
