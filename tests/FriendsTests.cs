/*
 * Tests the friends interface, with ann signed in on GalaxyAPI and bob on a second instance that
 * shares the same server folder. The listener appends each delivered change flag to changes, so
 * the assertions check the flags in the order ProcessData delivered them. The first test also
 * checks that Shutdown writes rich presence to the saved data and that ClearRichPresence removes
 * it. The second test checks that the flags describe only what changed since the previous request.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using PersonaStateChange = Galaxy.IPersonaDataChangedListener.PersonaStateChange;

namespace Galaxy.Tests
{
	public class FriendsTests : GalaxyTest
	{
		private readonly List<PersonaStateChange> changes = new List<PersonaStateChange>();

		/// <summary>
		/// The listener is registered after both sign-ins, so the sign-ins themselves add nothing
		/// to changes.
		/// </summary>
		private IFriends FriendsListening()
		{
			var listener = new PersonaDataChangedListener();
			listener.OnDataChanged += (id, change) => changes.Add(change);
			GalaxyAPI.ListenerRegistrar().Register(listener);
			return GalaxyAPI.Friends();
		}

		[Fact]
		public void ReadsAnotherUsersPersonaAndSetsRichPresence()
		{
			// This record sets the avatar base address, and the avatar URLs are expected to start
			// with it and to contain bob's id.
			Server("avatars\thttps://avatars.test");
			ulong ann = SignedIn("ann").GetGalaxyID().ToUint64();
			IGalaxy other = OtherSignedIn("bob");
			GalaxyID bob = other.GetUser().GetGalaxyID();
			IFriends friends = FriendsListening();
			Assert.Equal("ann", friends.GetPersonaName());

			friends.RequestUserInformation(bob);
			GalaxyAPI.ProcessData();
			// The first request for a user reports the name and the avatar together, as one
			// combined flag value.
			Assert.Equal(new[] { PersonaStateChange.PERSONA_CHANGE_NAME | PersonaStateChange.PERSONA_CHANGE_AVATAR }, changes);
			Assert.Equal("bob", friends.GetFriendPersonaName(bob));
			string small = friends.GetFriendAvatarUrl(bob, AvatarType.SMALL);
			string large = friends.GetFriendAvatarUrl(bob, AvatarType.LARGE_HIGH_RESOLUTION);
			Assert.StartsWith("https://avatars.test/", small);
			Assert.Contains(bob.ToUint64().ToString(), large);
			Assert.NotEqual(small, large);

			friends.SetRichPresence("status", "In the menu");
			friends.SetRichPresence("level", "3");
			friends.DeleteRichPresence("level");
			GalaxyAPI.Shutdown();
			// Only status remains, because level was deleted before Shutdown. Each presence line
			// holds the word presence, the user id, the key and the value, separated by tabs.
			Assert.Equal(new[] { "presence\t" + ann + "\tstatus\tIn the menu" }, Saved().Where(line => line.StartsWith("presence")));

			// Ann signs in on a fresh start, and ClearRichPresence followed by Shutdown removes
			// all her presence lines.
			SignedIn("ann");
			GalaxyAPI.Friends().ClearRichPresence();
			GalaxyAPI.Shutdown();
			Assert.DoesNotContain(Saved(), line => line.StartsWith("presence"));
		}

		[Fact]
		public void FlagsSayWhatChangedSinceTheLastRequest()
		{
			SignedIn("ann");
			IGalaxy other = OtherSignedIn("bob");
			GalaxyID bob = other.GetUser().GetGalaxyID();
			IFriends friends = FriendsListening();
			// Before any request, bob's persona is unknown, so the name is null and the error is
			// INVALID_STATE.
			Assert.Null(friends.GetFriendPersonaName(bob));
			Assert.Equal(ErrorType.INVALID_STATE, GalaxyAPI.GetError().GetErrorType());

			friends.RequestUserInformation(bob);
			GalaxyAPI.ProcessData();
			friends.RequestUserInformation(bob);
			GalaxyAPI.ProcessData();
			// Bob signs in again with the three-argument overload and the name Robert, so the
			// third request reports only a name change.
			other.GetUser().SignIn("bob", 3, "Robert");
			other.ProcessData();
			friends.RequestUserInformation(bob);
			GalaxyAPI.ProcessData();
			// The expected flags are name plus avatar on the first request, NONE on the unchanged
			// repeat, and NAME after the rename.
			Assert.Equal(new[] { PersonaStateChange.PERSONA_CHANGE_NAME | PersonaStateChange.PERSONA_CHANGE_AVATAR,
				PersonaStateChange.PERSONA_CHANGE_NONE, PersonaStateChange.PERSONA_CHANGE_NAME }, changes);
			Assert.Equal("Robert", friends.GetFriendPersonaName(bob));
		}
	}
}
