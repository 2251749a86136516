using System;

namespace Fader;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // PolicyConfig starts Fader itself with this switch to try the routing call in a process
        // it can afford to lose, so it runs before anything of the interface exists.
        if (args.Contains("--policy-probe")) return Audio.PolicyConfig.ProbeMain(args);
        new App { Tray = args.Contains("--tray") }.Run();
        return 0;
    }

    public static string Arg(string[] args, string name)
    {
        // Returns the value after the first matching flag; null if the flag is absent or is the
        // last argument.
        var i = Array.IndexOf(args, name);
        if (i < 0 || i + 1 >= args.Length) return null;
        return args[i + 1];
    }
}
