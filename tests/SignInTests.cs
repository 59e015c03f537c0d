/*
 * Tests signing in with the three SignIn overloads, the failures and the lost session reported to
 * the auth listener, and the user data kept in the server folder. Each request takes effect only
 * at ProcessData, so any check made between a call and ProcessData still sees the previous state.
 */
using System.Collections.Generic;
using System.Text;
using Xunit;
using FailureReason = Galaxy.IAuthListener.FailureReason;

namespace Galaxy.Tests
{
	public class SignInTests : GalaxyTest
	{
		[Fact]
		public void SignsInAndKeepsUserData()
		{
			// With this client record the no-argument SignIn succeeds; without it, that call fails
			// with GALAXY_SERVICE_NOT_SIGNED_IN, as the next test shows.
			GalaxyAPI.InitLocal("client", "secret", Server("client\tcarl"));
			var auth = new AuthListener();
			int successes = 0;
			auth.OnSuccess += () => successes++;
			GalaxyAPI.ListenerRegistrar().Register(auth);
			IUser user = GalaxyAPI.User();

			user.SignIn("ann", "pw");
			Assert.False(user.SignedIn());
			GalaxyAPI.ProcessData();
			Assert.True(user.SignedIn());
			Assert.True(user.IsLoggedOn());
			ulong ann = user.GetGalaxyID().ToUint64();
			user.SignIn("ticket-one", 6, "Bob");
			GalaxyAPI.ProcessData();
			ulong bob = user.GetGalaxyID().ToUint64();
			// A second ticket with the same name gives the same id as the first.
			user.SignIn("ticket-two", 6, "Bob");
			GalaxyAPI.ProcessData();
			Assert.Equal(bob, user.GetGalaxyID().ToUint64());
			user.SignIn();
			GalaxyAPI.ProcessData();
			Assert.Equal(4, successes);
			// There are four successes but only three distinct ids: ann, Bob and the no-argument
			// sign-in.
			Assert.Equal(3, new HashSet<ulong> { ann, bob, user.GetGalaxyID().ToUint64() }.Count);

			// The data must survive Shutdown and a new InitLocal on the same folder, and it can be
			// read back only after RequestUserData has been delivered.
			user.SetUserData("level", "3");
			GalaxyAPI.Shutdown();
			GalaxyAPI.InitLocal("client", "secret", folder);
			user = GalaxyAPI.User();
			user.SignIn();
			GalaxyAPI.ProcessData();
			user.RequestUserData();
			GalaxyAPI.ProcessData();
			Assert.Equal("3", user.GetUserData("level"));
			Assert.Equal(1u, user.GetUserDataCount());
			// A delete shows up in the read copy at once, without ProcessData.
			user.DeleteUserData("level");
			Assert.Null(user.GetUserData("level"));
			Assert.Equal(0u, user.GetUserDataCount());
		}

		[Fact]
		public void FailuresAndALostSessionReachTheListener()
		{
			GalaxyAPI.InitLocal("client", "secret", folder);
			var auth = new AuthListener();
			var reasons = new List<FailureReason>();
			int lost = 0;
			auth.OnFailure += reason => reasons.Add(reason);
			auth.OnLost += () => lost++;
			GalaxyAPI.ListenerRegistrar().Register(auth);
			IUser user = GalaxyAPI.User();

			// The empty password and the ticket sign-in both fail as invalid credentials. The
			// no-argument sign-in fails because this folder has no client record.
			user.SignIn("ann", "");
			user.SignIn("ticket", 7, "Ann");
			user.SignIn();
			GalaxyAPI.ProcessData();
			Assert.Equal(new[] { FailureReason.FAILURE_REASON_INVALID_CREDENTIALS, FailureReason.FAILURE_REASON_INVALID_CREDENTIALS,
				FailureReason.FAILURE_REASON_GALAXY_SERVICE_NOT_SIGNED_IN }, reasons);
			Assert.False(user.SignedIn());

			user.SignIn("ann", "pw");
			GalaxyAPI.ProcessData();
			// Signing ann in on a second instance ends the first session, but GalaxyAPI notices
			// this only at its next ProcessData, which delivers OnLost.
			IGalaxy other = OtherSignedIn("ann");
			Assert.True(user.IsLoggedOn());
			GalaxyAPI.ProcessData();
			Assert.Equal(1, lost);
			// After the loss, IsLoggedOn is false while SignedIn stays true.
			Assert.False(user.IsLoggedOn());
			Assert.True(user.SignedIn());
			Assert.True(other.GetUser().IsLoggedOn());
		}

		[Fact]
		public void UserDataIsReadOnlyOnceDeliveredAndByIndexInRange()
		{
			IUser user = SignedIn("ann");
			// Setting data is allowed before delivery, but reading gives null and INVALID_STATE
			// until RequestUserData has been delivered.
			user.SetUserData("level", "12345");
			Assert.Null(user.GetUserData("level"));
			Assert.Equal(ErrorType.INVALID_STATE, GalaxyAPI.GetError().GetErrorType());

			user.RequestUserData();
			GalaxyAPI.ProcessData();
			var key = new StringBuilder(3);
			var value = new StringBuilder(8);
			// The key buffer of size 3 holds only two characters, so "level" is cut to "le". The
			// five-character value fits in the buffer of size 8.
			Assert.True(user.GetUserDataByIndex(0, key, 3, value, 8));
			Assert.Equal("le", key.ToString());
			Assert.Equal("12345", value.ToString());
			// Index 1 is past the only entry.
			Assert.False(user.GetUserDataByIndex(1, key, 3, value, 8));
			Assert.Equal(ErrorType.INVALID_ARGUMENT, GalaxyAPI.GetError().GetErrorType());
		}
	}
}
