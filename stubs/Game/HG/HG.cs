// Stand-in for Hopoo Games' HG utility library (the plug-in imports the namespace).
namespace HG
{
    public static partial class ArrayUtils { }
}
