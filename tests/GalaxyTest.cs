using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galaxy.Tests
{
	/// <summary>
	/// Gives each test a folder of its own for the server data and stops every instance after it:
	/// the native state is process-wide.
	/// </summary>
	public abstract class GalaxyTest : IDisposable
	{
		protected readonly string folder = Directory.CreateTempSubdirectory("galaxy").FullName;

		/// <summary>
		/// Writes the server data, one record a line, fields separated by tabs.
		/// </summary>
		protected string Server(params string[] records)
		{
			File.WriteAllLines(Path.Combine(folder, "server-data.txt"), records);
			return folder;
		}

		protected string[] Saved()
		{
			return File.ReadAllLines(Path.Combine(folder, "server-data.txt"));
		}

		/// <summary>
		/// Starts GalaxyAPI on the test's folder and signs the login in.
		/// </summary>
		protected IUser SignedIn(string login)
		{
			GalaxyAPI.InitLocal("client", "secret", folder);
			GalaxyAPI.User().SignIn(login, "password");
			GalaxyAPI.ProcessData();
			return GalaxyAPI.User();
		}

		/// <summary>
		/// Starts a GalaxyFactory instance beside GalaxyAPI and signs the login in there.
		/// </summary>
		protected IGalaxy OtherSignedIn(string login)
		{
			IGalaxy other = GalaxyFactory.CreateInstance();
			other.InitLocal("client", "secret", folder);
			other.GetUser().SignIn(login, "password");
			other.ProcessData();
			return other;
		}

		public void Dispose()
		{
			GalaxyFactory.ResetInstance();
			GalaxyAPI.Shutdown();
			Directory.Delete(folder, true);
		}
	}
}
