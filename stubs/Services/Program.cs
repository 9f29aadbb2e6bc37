// Stand-in for the two public services that Contador asks: the latest release of its release host
// and the public player statistics. Not the real services. See StandInServices.cs and the README.
// Usage: dotnet run --project stubs/Services -- PORT [FOLDER]   (FOLDER holds release.json and players.json)
using Contador.StandIn;

if (args.Length == 0 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Uso: Contador.StandInServices PUERTO [CARPETA]");
    return 2;
}
var folder = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
using var services = new StandInServices(port, folder);
Console.WriteLine($"Servicios de sustitución en http://127.0.0.1:{port}/ con los archivos de {folder}. Ctrl+C para terminar.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
