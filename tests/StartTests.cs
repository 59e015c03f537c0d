/*
 * Tests starting and stopping through the static GalaxyAPI and through GalaxyFactory instances, a
 * listener disposed after registration, and mistakes at start. Each failed start leaves the
 * interfaces null. Errors of factory instances are read through GalaxyFactory.GetErrorManager,
 * while GalaxyAPI errors come from GalaxyAPI.GetError.
 */
using System.IO;
using Xunit;

namespace Galaxy.Tests
{
	public class StartTests : GalaxyTest
	{
		[Fact]
		public void StartsPumpsAndShutsDownBothWays()
		{
			Assert.Null(GalaxyAPI.User());
			GalaxyAPI.InitLocal("client", "secret", folder);
			Assert.Null(GalaxyAPI.GetError());
			Assert.NotNull(GalaxyAPI.User());
			Assert.NotNull(GalaxyAPI.Friends());
			Assert.NotNull(GalaxyAPI.Stats());
			Assert.NotNull(GalaxyAPI.ListenerRegistrar());
			GalaxyAPI.ProcessData();

			// A factory instance starts on the same folder beside GalaxyAPI. Shutting it down
			// nulls its own interfaces, while GalaxyAPI still has to be shut down separately.
			IGalaxy galaxy = GalaxyFactory.CreateInstance();
			Assert.Null(galaxy.GetUser());
			galaxy.InitLocal("client", "secret", folder);
			Assert.Null(GalaxyFactory.GetErrorManager().GetLastError());
			Assert.NotNull(galaxy.GetUser());
			Assert.NotNull(galaxy.GetFriends());
			Assert.NotNull(galaxy.GetStats());
			galaxy.ProcessData();
			galaxy.Shutdown();
			Assert.Null(galaxy.GetUser());
			Assert.Null(galaxy.GetStats());

			GalaxyAPI.Shutdown();
			Assert.Null(GalaxyAPI.User());
			Assert.Null(GalaxyAPI.Friends());
			Assert.Null(GalaxyAPI.Stats());
			Assert.Null(GalaxyAPI.ListenerRegistrar());
			// Shutdown writes the server data file even though this test never wrote one.
			Assert.True(File.Exists(Path.Combine(folder, "server-data.txt")));
		}

		[Fact]
		public void ADisposedListenerIsOutOfTheRegistrar()
		{
			GalaxyAPI.InitLocal("client", "secret", folder);
			var kept = new AuthListener();
			var disposed = new AuthListener();
			int keptCalls = 0, disposedCalls = 0;
			kept.OnSuccess += () => keptCalls++;
			GalaxyAPI.ListenerRegistrar().Register(kept);
			GalaxyAPI.ListenerRegistrar().Register(disposed);
			// Disposing the listener takes it out of the registrar, so the handler added
			// afterwards is never called, while the kept listener sees the sign-in.
			disposed.Dispose();
			disposed.OnSuccess += () => disposedCalls++;

			GalaxyAPI.User().SignIn("ann", "pw");
			GalaxyAPI.ProcessData();
			Assert.Equal(1, keptCalls);
			Assert.Equal(0, disposedCalls);
		}

		[Fact]
		public void StartMistakesLeaveTheInstanceUnstarted()
		{
			// An empty client id gives INVALID_ARGUMENT, with a non-empty name and message.
			GalaxyAPI.Init("", "secret");
			IError error = GalaxyAPI.GetError();
			Assert.Equal(ErrorType.INVALID_ARGUMENT, error.GetErrorType());
			Assert.NotEmpty(error.GetName());
			Assert.NotEmpty(error.GetMsg());
			Assert.Null(GalaxyAPI.User());

			// A folder that does not exist is also an invalid argument.
			GalaxyAPI.InitLocal("client", "secret", Path.Combine(folder, "missing"));
			Assert.Equal(ErrorType.INVALID_ARGUMENT, GalaxyAPI.GetError().GetErrorType());
			Assert.Null(GalaxyAPI.User());

			IGalaxy galaxy = GalaxyFactory.CreateInstance();
			galaxy.Init("client", "");
			Assert.Equal(ErrorType.INVALID_ARGUMENT, GalaxyFactory.GetErrorManager().GetLastError().GetErrorType());
			Assert.Null(galaxy.GetUser());

			// A directory in place of the data file makes the start fail with RUNTIME_ERROR
			// instead.
			Directory.CreateDirectory(Path.Combine(folder, "server-data.txt"));
			galaxy.InitLocal("client", "secret", folder);
			Assert.Equal(ErrorType.RUNTIME_ERROR, GalaxyFactory.GetErrorManager().GetLastError().GetErrorType());
			Assert.Null(galaxy.GetUser());
		}
	}
}
