/*
 * Parses the updater's command-line options and hands them to UpdateApply.Run once both
 * directories exist. Exit code 2 means bad usage and 1 means a missing directory; otherwise Run's
 * own code is returned.
 */
namespace CyroMex;

internal static class Program
{
    private static int Main(string[] args)
    {
        int Usage()
        {
            Console.Error.WriteLine("CyroMex --wait <pid> --from <dir> --to <dir> --restart <exe>");
            return 2;
        }

        var wait = 0;
        var from = "";
        var to = "";
        var restart = "";

        for (var i = 0; i < args.Length; i++)
        {
            // A flag given as the last argument has no value and is ignored. A repeated flag
            // overrides the earlier one.
            if (args[i] == "--wait" && i + 1 < args.Length)
                wait = int.TryParse(args[++i], out var pid) ? pid : -1;
            else if (args[i] == "--from" && i + 1 < args.Length)
                from = args[++i];
            else if (args[i] == "--to" && i + 1 < args.Length)
                to = args[++i];
            else if (args[i] == "--restart" && i + 1 < args.Length)
                restart = args[++i];
        }

        if (wait < 0 || string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to) || string.IsNullOrWhiteSpace(restart))
            return Usage();

        if (!Directory.Exists(from) || !Directory.Exists(to))
        {
            Console.Error.WriteLine("Invalid from/to directory.");
            return 1;
        }

        return UpdateApply.Run(wait, from, to, restart);
    }
}
