// Stand-in for the GdoPay payment service: dotnet run -- <port> <apiKey> [completionDelayMs]
using System;
using System.Threading;
using GdoPayStub;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: GdoPayService <port> <apiKey> [completionDelayMs]");
    return 2;
}
var port = int.Parse(args[0]);
using var service = new GdoPayService(port, args[1], args.Length > 2 ? int.Parse(args[2]) : 1500);
service.Start();
Console.WriteLine($"GdoPay stand-in listening on http://localhost:{port}/");
Thread.Sleep(Timeout.Infinite);
return 0;
