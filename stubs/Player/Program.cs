// The start (stand-in for the Unity player): builds the first scene and runs the player loop.
namespace Valvator.Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 0;
        }
    }
}
