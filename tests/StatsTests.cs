/*
 * Tests stats and achievements: kills is an int stat, accuracy an avgrate stat, first a visible
 * achievement and hidden an invisible one. The listeners log into retrieved (the user id, or 0 on
 * failure) and into stored ("stored", "failed" or the name of each unlocked achievement), so the
 * tests check the exact order of the callbacks. Changes stay local until StoreStatsAndAchievements
 * is delivered, and reads from a second instance show what reached the server.
 */
using System.Collections.Generic;
using Xunit;

namespace Galaxy.Tests
{
	public class StatsTests : GalaxyTest
	{
		private readonly List<ulong> retrieved = new List<ulong>();
		private readonly List<string> stored = new List<string>();

		/// <summary>
		/// Defines the stats and achievements, signs ann in with all three listeners registered,
		/// and retrieves her stats.
		/// </summary>
		private GalaxyID AnnRetrieved()
		{
			// Each achievement record holds the name, the visible flag (1 or 0), the display name
			// and the description.
			Server("stat\tkills\tint", "stat\taccuracy\tavgrate",
				"achievement\tfirst\t1\tFirst Blood\tWin a fight", "achievement\thidden\t0\tHidden\tFind it");
			GalaxyID ann = SignedIn("ann").GetGalaxyID();
			var retrieve = new StatsAndAchievementsRetrieveListener();
			var store = new StatsAndAchievementsStoreListener();
			var unlock = new AchievementChangedListener();
			retrieve.OnSuccess += id => retrieved.Add(id.ToUint64());
			retrieve.OnFailure += (id, reason) => retrieved.Add(0);
			store.OnSuccess += () => stored.Add("stored");
			store.OnFailure += reason => stored.Add("failed");
			unlock.OnUnlocked += name => stored.Add(name);
			GalaxyAPI.ListenerRegistrar().Register(retrieve);
			GalaxyAPI.ListenerRegistrar().Register(store);
			GalaxyAPI.ListenerRegistrar().Register(unlock);
			GalaxyAPI.Stats().RequestUserStatsAndAchievments(ann);
			GalaxyAPI.ProcessData();
			return ann;
		}

		[Fact]
		public void RetrievesChangesStoresAndResets()
		{
			GalaxyID ann = AnnRetrieved();
			IStats stats = GalaxyAPI.Stats();
			Assert.Equal(new[] { ann.ToUint64() }, retrieved);
			Assert.Equal("First Blood", stats.GetAchievementDisplayName("first"));
			Assert.Equal("Find it", stats.GetAchievementDescription("hidden"));
			Assert.True(stats.IsAchievementVisible("first"));
			Assert.False(stats.IsAchievementVisible("hidden"));

			stats.SetStatInt("kills", 5);
			stats.SetAchievement("first");
			// The player's own copy shows the change at once, while another user's read still gets
			// 0 before the store.
			Assert.Equal(5, stats.GetStatInt("kills", ann));
			IStats other = OtherSignedIn("bob").GetStats();
			other.RequestUserStatsAndAchievments(ann);
			GalaxyFactory.GetInstance().ProcessData();
			Assert.Equal(0, other.GetStatInt("kills", ann));

			stats.StoreStatsAndAchievements();
			GalaxyAPI.ProcessData();
			// The store success is reported before the unlock notice for first.
			Assert.Equal(new[] { "stored", "first" }, stored);
			other.RequestUserStatsAndAchievments(ann);
			GalaxyFactory.GetInstance().ProcessData();
			Assert.Equal(5, other.GetStatInt("kills", ann));
			other.GetAchievement("first", out bool unlocked, out uint unlockTime, ann);
			Assert.True(unlocked);
			Assert.NotEqual(0u, unlockTime);

			// Reset takes effect locally at once and also on the server without a store call,
			// since the other instance then reads 0 and locked.
			stats.ResetStatsAndAchievements();
			Assert.Equal(0, stats.GetStatInt("kills", ann));
			other.RequestUserStatsAndAchievments(ann);
			GalaxyFactory.GetInstance().ProcessData();
			other.GetAchievement("first", out unlocked, out unlockTime, ann);
			Assert.False(unlocked);
			Assert.Equal(0, other.GetStatInt("kills", ann));
		}

		[Fact]
		public void OnlyNewlyUnlockedAchievementsAreReported()
		{
			AnnRetrieved();
			IStats stats = GalaxyAPI.Stats();
			// There are five stores and one ProcessData. Each store reports "stored", followed by
			// the achievements newly unlocked since the previous store. So first is reported again
			// after it has been cleared, stored and set again, while the repeated store reports
			// nothing new.
			stats.SetAchievement("first");
			stats.StoreStatsAndAchievements();
			stats.SetAchievement("hidden");
			stats.StoreStatsAndAchievements();
			stats.StoreStatsAndAchievements();
			stats.ClearAchievement("first");
			stats.StoreStatsAndAchievements();
			stats.SetAchievement("first");
			stats.StoreStatsAndAchievements();
			GalaxyAPI.ProcessData();
			Assert.Equal(new[] { "stored", "first", "stored", "hidden", "stored", "stored", "stored", "first" }, stored);
		}

		[Fact]
		public void AnAvgRateIsSummedCountOverSummedLength()
		{
			GalaxyID ann = AnnRetrieved();
			IStats stats = GalaxyAPI.Stats();
			Assert.Equal(0f, stats.GetStatFloat("accuracy", ann));
			// (1 + 6) / (2 + 8) = 0.7, which is not the mean of 0.5 and 0.75 (0.625).
			stats.UpdateAvgRateStat("accuracy", 1, 2);
			stats.UpdateAvgRateStat("accuracy", 6, 8);
			Assert.Equal(0.7f, stats.GetStatFloat("accuracy", ann), 5);
		}

		[Fact]
		public void MistakesGiveErrorsAndFailures()
		{
			GalaxyID ann = AnnRetrieved();
			IStats stats = GalaxyAPI.Stats();
			// An unknown stat, and reading an avgrate stat as an int, give INVALID_ARGUMENT. A
			// user whose stats were never retrieved gives INVALID_STATE.
			Assert.Equal(0, stats.GetStatInt("deaths", ann));
			Assert.Equal(ErrorType.INVALID_ARGUMENT, GalaxyAPI.GetError().GetErrorType());
			Assert.Equal(0, stats.GetStatInt("accuracy", ann));
			Assert.Equal(ErrorType.INVALID_ARGUMENT, GalaxyAPI.GetError().GetErrorType());
			Assert.Equal(0, stats.GetStatInt("kills", new GalaxyID(ann.ToUint64() + 1)));
			Assert.Equal(ErrorType.INVALID_STATE, GalaxyAPI.GetError().GetErrorType());

			// Retrieving for a made-up id fails, which the listener logs as 0.
			stats.RequestUserStatsAndAchievments(new GalaxyID(ann.ToUint64() + 1));
			GalaxyAPI.ProcessData();
			Assert.Equal(new[] { ann.ToUint64(), 0ul }, retrieved);

			IGalaxy other = GalaxyFactory.CreateInstance();
			other.InitLocal("client", "secret", folder);
			// Storing before any sign-in fails, and storing for bob, whose stats were never
			// retrieved, fails too.
			other.GetStats().StoreStatsAndAchievements();
			other.ProcessData();
			other.GetUser().SignIn("bob", "password");
			other.ProcessData();
			other.GetStats().StoreStatsAndAchievements();
			other.ProcessData();
			Assert.Equal(new[] { "failed", "failed" }, stored);
		}
	}
}
