// Stand-in for a MongoDB server used by QuaroDor, since no MongoDB server can be had on these machines: command line.
using MongoStandIn;

if (args.Length is < 1 or > 2 || (args.Length == 2 && !int.TryParse(args[1], out _)))
{
    Console.Error.WriteLine("usage: MongoStandIn <dataFolder> [port]   (default port 27017)");
    return 2;
}

using var server = new MongoStandInServer(args[0]);
var port = server.Start(args.Length == 2 ? int.Parse(args[1]) : 27017);
Console.WriteLine($"MongoStandIn listening on 127.0.0.1:{port}");
Thread.Sleep(Timeout.Infinite);
return 0;
