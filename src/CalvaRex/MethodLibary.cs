/*
 * Nests a point struct of integer X and Y inside MethodLibary.
 */
namespace tasker
{
    public partial class MethodLibary
    {
        internal struct Win32Point
        {
            public int X;
            public int Y;
        }
    }
}
