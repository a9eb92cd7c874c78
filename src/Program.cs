/*
 * Entry point that creates the game, runs it, and disposes it on exit.
 */
using Melreren;

class Program
{
    static void Main(string[] args)
    {
        using var g = new GameRoot();
        g.Run();
    }
}
