// Plain stand-in for the MiroNor server (auth, billing, VPN nodes' control, wheel and quests).
// The real server can't be had: this in-memory ASP.NET Core minimal API serves the paths the app's
// clients call, on loopback only. Billing answers unpaid: only a test's own in-process call
// (Backend.State.Grant) gives a plan. Start: dotnet run --project stubs/MiroNor.Backend -- --urls http://127.0.0.1:5080
MiroNor.Backend.Backend.Build(args).Run();
