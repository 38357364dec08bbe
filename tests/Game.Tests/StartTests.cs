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

			Assert.True(Directory.Exists(Path.Combine(game.Player, "My tracks")));
			Assert.True(File.Exists(Path.Combine(game.Cache, "RUNNING", "HOSTS.XML")));
			Assert.Equal("127.0.0.1", game.Get(() => Game.network.API_ADDR));
			Assert.Equal(0, game.Errors);
			game.Quit();
			Assert.False(Directory.Exists(Path.Combine(game.Cache, "RUNNING")));
			Assert.Contains("Game started", game.Log);
		}
	}
}
