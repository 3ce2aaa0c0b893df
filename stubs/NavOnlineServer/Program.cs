// Stand-in for the NAV Online Számla API v3: runs NavOnlineServer from the command line (args: data folder, optional port).
if (args.Length == 0) { Console.WriteLine("Használat: NavOnlineServer <adatmappa> [port]"); return; }
using var server = new NavOnlineServer(args[0]);
server.Start(args.Length > 1 ? int.Parse(args[1]) : 0);
Console.WriteLine($"NAV Online Számla stand-in: {server.BaseAddress} (NORTALIO_NAV_URL). Enter: leállítás.");
Console.ReadLine();
