// Stand-in for NSE's option-chain and index APIs used by QuaroDor, since NSE cannot be reached from these machines: command line.
using NseStandIn;

if (args.Length is < 1 or > 2 || (args.Length == 2 && !int.TryParse(args[1], out _)))
{
    Console.Error.WriteLine("usage: NseStandIn <dataFolder> [port]   (default port 8080)");
    return 2;
}

using var server = new NseStandInServer(args[0]);
var port = server.Start(args.Length == 2 ? int.Parse(args[1]) : 8080);
Console.WriteLine($"NseStandIn listening on http://127.0.0.1:{port}");
Thread.Sleep(Timeout.Infinite);
return 0;
