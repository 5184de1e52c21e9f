// Sends one request through PassportConnection and prints the status code and the body.
// dotnet run --project example -- <url> <user> <password> [verb]
using System;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <url> <user> <password> [verb]");
    return 2;
}

var connection = new PassportConnection(args[1], args[2]);
var nexusUrl = Environment.GetEnvironmentVariable("PASSPORT_NEXUS_URL");
if (!string.IsNullOrEmpty(nexusUrl))
    connection.NexusUrl = nexusUrl;

try
{
    var resp = connection.SendRequest(args[0], args.Length > 3 ? args[3] : "GET");
    Console.WriteLine("{0} {1}", (int)resp.StatusCode, resp.StatusCode);
    Console.WriteLine(PassportConnection.GetResponseData(resp));
    return 0;
}
catch (PassportException ex)
{
    Console.WriteLine("{0}: {1}", ex.Why, ex.Message);
    return 1;
}
