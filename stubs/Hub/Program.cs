// Stand-in for the print hub: `dotnet run --project stubs/Hub [--host 127.0.0.1] [--port 5080] [--mqtt-port 1883]`.
using LantaLin.Stubs.Hub;

await HubServer.Build(args).RunAsync();
