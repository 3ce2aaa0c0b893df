// Command-line runner of the RenbeTo server stand-in: args are the Cégjelző data file and an optional port.
using NortaLio.Stubs;

using var server = new RenbeToServer(args[0]);
server.Start(args.Length > 1 ? int.Parse(args[1]) : 0);
Console.WriteLine($"RenbeTo stand-in: {server.BaseAddress} (NORTALIO_RENBETO_URL). Enter: leállítás.");
Console.ReadLine();
