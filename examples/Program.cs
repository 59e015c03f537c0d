/*
 * Runs a session against the Galaxy library step by step. Each call only queues a request, and the
 * following GalaxyAPI.ProcessData delivers its result, so every read comes after the ProcessData
 * that filled it. The listeners are registered before the first SignIn so that every outcome
 * reaches its handler. The program exits with 2 on wrong arguments, 1 when starting or signing in
 * fails, and 0 when the session finishes.
 */
using System;
using System.Collections.Generic;
using Galaxy;

// A short game session: start the library, sign the player in, count a win in the stats, unlock
// an achievement, post the wins to a leaderboard, print its top entries, set rich presence and
// shut down. Results are printed as the listeners receive them, inside ProcessData.
if (args.Length != 2) {
	Console.WriteLine("usage: dotnet run --project examples -- <login> <password>");
	return 2;
}

GalaxyAPI.InitLocal("example-client", "example-secret", AppContext.BaseDirectory);
// A non-null error after InitLocal means the start failed, and the program then leaves without
// calling Shutdown.
if (GalaxyAPI.GetError() != null) {
	Console.WriteLine("Init failed: " + GalaxyAPI.GetError().GetMsg());
	return 1;
}

var auth = new AuthListener();
var retrieve = new StatsAndAchievementsRetrieveListener();
var store = new StatsAndAchievementsStoreListener();
var achievements = new AchievementChangedListener();
auth.OnSuccess += () => Console.WriteLine("Signed in");
auth.OnFailure += reason => Console.WriteLine("Sign-in failed: " + reason);
retrieve.OnSuccess += id => Console.WriteLine("Stats retrieved");
retrieve.OnFailure += (id, reason) => Console.WriteLine("Stats not retrieved: " + reason);
store.OnSuccess += () => Console.WriteLine("Stats stored");
store.OnFailure += reason => Console.WriteLine("Stats not stored: " + reason);
achievements.OnUnlocked += name => Console.WriteLine("Achievement unlocked: " + GalaxyAPI.Stats().GetAchievementDisplayName(name));
IListenerRegistrar registrar = GalaxyAPI.ListenerRegistrar();
registrar.Register(auth);
registrar.Register(retrieve);
registrar.Register(store);
registrar.Register(achievements);

IUser user = GalaxyAPI.User();
user.SignIn(args[0], args[1]);
// SignIn only queues the request, so IsLoggedOn is read after ProcessData has delivered the auth
// result.
GalaxyAPI.ProcessData();
if (!user.IsLoggedOn()) {
	GalaxyAPI.Shutdown();
	return 1;
}

GalaxyID me = user.GetGalaxyID();
IStats stats = GalaxyAPI.Stats();
// GetStatInt reads the retrieved copy, so the retrieval must be delivered first; reading
// undelivered data gives an error.
stats.RequestUserStatsAndAchievments(me);
GalaxyAPI.ProcessData();
// For example, 3 stored wins become 4, and 4 is then written to the stat, the leaderboard and the
// rich presence.
int wins = stats.GetStatInt("wins", me) + 1;
stats.SetStatInt("wins", wins);
stats.SetAchievement("first_win");
stats.StoreStatsAndAchievements();
GalaxyAPI.ProcessData();

stats.SetLeaderboardScore("most_wins", wins);
stats.RequestLeaderboards();
// The range is zero-based and inclusive, so 0 to 9 asks for at most the first ten ranks.
stats.RequestLeaderboardEntriesGlobal("most_wins", 0, 9);
GalaxyAPI.ProcessData();
var top = new List<(uint rank, int score, GalaxyID id)>();
// Entries are read by index until one comes back with rank 0, which marks the index past the last
// entry.
for (uint i = 0; ; i++) {
	stats.GetRequestedLeaderboardEntry(i, out uint rank, out int score, out GalaxyID id);
	if (rank == 0)
		break;
	top.Add((rank, score, id));
	// Another user's persona name can be read only after their information has been requested and
	// delivered, hence one request per entry and one ProcessData after the loop.
	GalaxyAPI.Friends().RequestUserInformation(id);
}
GalaxyAPI.ProcessData();
Console.WriteLine(stats.GetLeaderboardDisplayName("most_wins") + ":");
foreach (var entry in top)
	Console.WriteLine("  " + entry.rank + ". " + GalaxyAPI.Friends().GetFriendPersonaName(entry.id) + " " + entry.score);

// Rich presence is kept in the server data, which Shutdown writes out.
GalaxyAPI.Friends().SetRichPresence("status", "Won " + wins + " games");
GalaxyAPI.Shutdown();
Console.WriteLine("Shut down");
return 0;
