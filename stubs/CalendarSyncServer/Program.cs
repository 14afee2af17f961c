// Stand-in for the real calendar sync server, written only from the app's callers
// (SyncApiClient, SyncRealtimeClient, SyncService). All state is kept in memory and lost on exit.
//
// Usage: dotnet run --project stubs/CalendarSyncServer -- --urls http://127.0.0.1:5080 --owner-email owner@example.com --owner-password secret
// (--owner-username NAME is optional). Tests host it in-process through SyncServer.Build.
CalendarSyncServer.SyncServer.Build(args).Run();
