// Stand-in for the document server (used for running and testing DorsaZo here): command-line entry point.
using System;
using System.Threading;

namespace DocServer;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 3 && args.Length != 5 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: mono DocServer.exe PORT user password [webUser webPassword]");
            return 2;
        }
        var server = new Server(port, args[1], args[2], args.Length == 5 ? args[3] : null, args.Length == 5 ? args[4] : null);
        if (Environment.GetEnvironmentVariable("DOCSERVER_LOG") == "1") server.Log = Console.Out;
        server.Start();
        Console.WriteLine("Document server stand-in at " + server.BaseUrl + " (user " + server.Store.Admin.Handle +
            ", top-level " + server.Store.Root.Handle + ")");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
