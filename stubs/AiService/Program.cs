// Stands in for the AI chat service: runs AiServer on loopback until Enter is pressed.
// Usage: dotnet run --project stubs/AiService [port]
using LorroFen.Stubs.AiService;

using var server = new AiServer(args.Length > 0 && int.TryParse(args[0], out int port) ? port : 0);
Console.WriteLine("AI stand-in listening on " + server.Url + " (set it as Url in %AppData%\\LorroFen\\ai.json)");
Console.ReadLine();
