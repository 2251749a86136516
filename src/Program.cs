using System;

namespace Fader;

public static class Program
{
    public static string Arg(string[] args, string name)
    {
        // Returns the value after the first matching flag; null if the flag is absent or is the
        // last argument.
        var i = Array.IndexOf(args, name);
        if (i < 0 || i + 1 >= args.Length) return null;
        return args[i + 1];
    }
}
