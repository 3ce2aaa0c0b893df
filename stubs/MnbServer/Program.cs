// Stand-in for the MNB exchange-rate SOAP service: command-line start (args: rates file, optional port).
using var server = new MnbServer(args[0]);
server.Start(args.Length > 1 ? int.Parse(args[1]) : 0);
Console.WriteLine($"MNB stand-in: {server.BaseAddress} (NORTALIO_MNB_URL). Enter: leállítás.");
Console.ReadLine();
