// Stand-in for the SolviTia subscription API and a custom-protocol node, for local runs and tests.
// Usage: dotnet run --project stubs/SolviTiaServer -- --urls http://127.0.0.1:5080 --accounts accounts.json
using SolviTiaServer;

var accountsIndex = Array.IndexOf(args, "--accounts");
if (accountsIndex < 0 || accountsIndex + 1 >= args.Length)
{
    Console.Error.WriteLine("usage: SolviTiaServer --urls http://127.0.0.1:5080 --accounts <file>");
    return 2;
}

var options = new StubOptions { Accounts = StubAccount.LoadFile(args[accountsIndex + 1]) };
await using var server = await StubServer.StartAsync(options, args);
Console.WriteLine($"SolviTia stub API on {server.BaseUrl}; custom node on 127.0.0.1:{server.Node.Port}");
await server.WaitForShutdownAsync();
return 0;
