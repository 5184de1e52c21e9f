// Runs the Passport stand-in (PassportStandIn.cs) from the command line until it is stopped.
using System;
using System.Threading;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/PassportStandIn -- <port> <user> <password>");
    return 2;
}

var standIn = new PassportStandIn(int.Parse(args[0]), args[1], args[2]);
standIn.Start();
Console.WriteLine("Passport stand-in listening on " + standIn.BaseUrl);
Thread.Sleep(Timeout.Infinite);
return 0;
