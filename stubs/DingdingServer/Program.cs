// Stand-in for the reminder server. Start: dotnet run --project stubs/DingdingServer [--urls http://localhost:5080] [--updates DIR]
DingdingServer.Server.Build(args).Run();
