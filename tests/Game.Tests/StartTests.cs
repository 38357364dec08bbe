using System.IO;
using Xunit;

public class StartTests
{
	[Fact]
	public void GameStartsWithItsFoldersPartsAndFrames()
	{
		using (var game = new GameHarness())
		{
			game.Start(g => g.GetComponent<MonoNetwork>().forceOffline = true);
			game.Frames(50);

			Assert.True(File.Exists(Path.Combine(game.Player, "My tracks", "CIRCUIT.PNG")));
			Assert.True(File.Exists(Path.Combine(game.Cache, "RUNNING", "HOSTS.XML")));
			Assert.Equal("127.0.0.1", game.Get(() => Game.network.API_ADDR));
			Assert.Equal(0, game.Errors);
			game.Quit();
			Assert.False(Directory.Exists(Path.Combine(game.Cache, "RUNNING")));
			foreach (string part in new[] { "Mod state is VANILLA", "Pubkey is", "Local driver is", "Setting lang to ENGLISH", "Loading SOUND", "Custom content built", "endpoints are: API=127.0.0.1:4080", "Game started", "destroying" })
				Assert.Contains(part, game.Log);
		}
	}
}
