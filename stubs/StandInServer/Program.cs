// Stand-in server: a plain replacement for the services the console needs and that can't be had
// here, the OIDC sign-in provider (device-code login, userinfo with the role), the game's web API
// under /api and its SignalR hub at /hubs/game, all mapped in StandIn.cs. It keeps its data in
// memory and in a JSON file (setting DataFile, default standin-data.json in the working folder).
//   dotnet run --project stubs/StandInServer -- --urls http://127.0.0.1:5080
StandInServer.StandIn.Build(args).Run();
