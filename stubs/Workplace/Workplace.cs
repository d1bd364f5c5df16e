// Stand-in for the workplace client, a separate program that the launcher starts: prints its own
// path and its arguments on one line and exits 0.
using System;
using System.Reflection;

internal static class Workplace
{
    private static int Main(string[] args)
    {
        Console.WriteLine(Assembly.GetExecutingAssembly().Location + " " + string.Join(" ", args));
        return 0;
    }
}
