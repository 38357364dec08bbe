using System.IO;
using System.Linq;
using System.Text;
using DalnoVo.Cryptography;
using ICSharpCode.SharpZipLib.Tar;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Multiplayer.Tests
{
    /// <summary>
    /// The games browser of one game instance (GameHarness), over the lobbies that MonoNetwork makes up for it (simulateBroadcastLobbies, without mods)
    /// </summary>
    public class GamesBrowserTests
    {
        [Fact]
        public void PlayerWithAlteringModsIsShownNoLobbyWithoutMods()
        {
            using (var game = new GameHarness())
            {
                // A mod pack that alters the game (LOCALZTN), so that the player cannot join vanilla games
                Directory.CreateDirectory(Path.Combine(game.Player, "Mods"));
                using (var tar = new TarOutputStream(File.Create(Path.Combine(game.Player, "Mods", "SUNNY.PAK")), Encoding.UTF8))
                {
                    byte[] meta = new AES("So you found the key, huh").Encode("PAK2\nName: Sunny\nVersion: 3\nAuthor: Ana");
                    TarEntry entry = TarEntry.CreateTarEntry("?");
                    entry.Size = meta.Length;
                    tar.PutNextEntry(entry);
                    tar.Write(meta, 0, meta.Length);
                    tar.CloseEntry();
                    entry = TarEntry.CreateTarEntry("LOCALZTN/");
                    entry.TarHeader.TypeFlag = TarHeader.LF_DIR;
                    tar.PutNextEntry(entry);
                    tar.CloseEntry();
                }
                game.Start(g => g.GetComponent<MonoNetwork>().simulateBroadcastLobbies = true);
                Assert.False(game.Get(() => Game.network.CanJoinVanilla));

                // No directory is running: the start has logged its one error
                int errors = game.Errors;
                game.Do(Browsing.Open);
                game.Frames(2);
                Assert.Equal(0, game.Get(() => Object.FindObjectsOfType<FrontEndLobbyElement>().Count(o => !o.IsDisabled())));
                Assert.Equal(errors, game.Errors);
            }
        }
    }

    /// <summary>
    /// Runs in the game's domain: the games browser as the front end's scene holds it, with blank art
    /// </summary>
    public static class Browsing
    {
        static T Make<T>(Transform parent) where T : Component
        {
            var o = new GameObject(typeof(T).Name, typeof(RectTransform));
            o.transform.SetParent(parent);
            if (typeof(Selectable).IsAssignableFrom(typeof(T))) o.AddComponent<Image>();
            return o.AddComponent<T>();
        }

        public static void Open()
        {
            var screen = new GameObject("GamesBrowser", typeof(RectTransform));
            screen.SetActive(false);
            var browser = screen.AddComponent<GamesBrowser>();
            (browser.refreshButton, browser.backButton, browser.connectingText) = (Make<Button>(screen.transform), Make<Button>(screen.transform), Make<TextMeshProUGUI>(screen.transform));
            (browser.connectingGraphic, browser.containerGraphic) = (new GameObject("Connecting"), new GameObject("Container"));
            var row = new GameObject("Lobby", typeof(RectTransform));
            row.SetActive(false);
            row.transform.SetParent(screen.transform);
            browser.lobbyExample = row.AddComponent<FrontEndLobbyElement>();
            browser.lobbyExample.browser = browser;
            browser.lobbyExample.selectButton = Make<Button>(row.transform);
            (browser.lobbyExample.selectionBackground, browser.lobbyExample.tod, browser.lobbyExample.environment) = (Make<Image>(row.transform), Make<Image>(row.transform), Make<Image>(row.transform));
            browser.lobbyExample.text = Make<TextMeshProUGUI>(row.transform);
            screen.SetActive(true);
        }
    }
}
