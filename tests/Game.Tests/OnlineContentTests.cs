using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using ContentServer.API.Items;
using ObvoTia.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Online content (accounts, shared tracks, records, statistics, badges) from the game's start
/// against the content server stand-in, through the game's windows and its ContentServerHTTPClient.
/// </summary>
public class OnlineContentTests
{
	const int NETWORK_FRAMES = 1500; // the token is checked every 4 s; frames are paced at 5 ms or more

	static void Launch(GameHarness game, ContentServerProcess server)
	{
		server.PointAt(game);
		game.Start(g => g.GetComponent<MonoNetwork>().useBroadcast = false);
	}

	[Fact]
	public void RegisterLogInAndTokenCheckAtStart()
	{
		using (var server = new ContentServerProcess())
		using (var game = new GameHarness())
		{
			Launch(game, server);
			game.Do(OnlineScene.MakeWelcome);
			game.Until(() => OnlineScene.welcome.registerContainer.activeSelf && !OnlineScene.welcome.bankLoadingContainer.activeSelf);
			game.Do(() => OnlineScene.Click(OnlineScene.welcome.registerButton));
			game.Do(OnlineScene.Type, "Tester1\nsecret-pw");
			game.Do(() => OnlineScene.Click(OnlineScene.welcome.submitButton));
			game.Until(() => OnlineScene.welcome.pressStartContainer.activeSelf, NETWORK_FRAMES);
			string token = game.Get(() => Game.i.localPlayer.token);
			Assert.Matches("^[0-9a-f]{32}$", token);
			game.Until(() => Game.network.isLoggedIn, NETWORK_FRAMES);

			// The next start logs in with the token kept in Driver.dat
			game.Quit();
			game.Start(g => g.GetComponent<MonoNetwork>().useBroadcast = false);
			Assert.Equal(token, game.Get(() => Game.i.localPlayer.token));
			game.Until(() => Game.network.isLoggedIn, NETWORK_FRAMES);
			Assert.Equal(Environment.UserName, game.Get(() => Game.i.localPlayer.playerName));

			// A wrong password is refused; the right one gives the account's token
			game.Do(() => Game.i.localPlayer.token = "");
			game.Until(() => !Game.network.isLoggedIn, NETWORK_FRAMES);
			game.Do(OnlineScene.MakeWelcome);
			game.Until(() => OnlineScene.welcome.registerContainer.activeSelf && !OnlineScene.welcome.bankLoadingContainer.activeSelf);
			game.Do(OnlineScene.Type, "tester1\nwrong-pw");
			game.Do(() => OnlineScene.Click(OnlineScene.welcome.submitButton));
			game.Until(() => OnlineScene.welcome.registerBadText.text != "", NETWORK_FRAMES);
			Assert.Equal(game.Get(() => Localization.Get("errors/UNKNOWN_USER")), game.Get(() => OnlineScene.welcome.registerBadText.text));
			Assert.Equal("", game.Get(() => Game.i.localPlayer.token));
			game.Do(OnlineScene.Type, "tester1\nsecret-pw");
			game.Do(() => OnlineScene.Click(OnlineScene.welcome.submitButton));
			game.Until(() => OnlineScene.welcome.pressStartContainer.activeSelf, NETWORK_FRAMES);
			Assert.Equal(token, game.Get(() => Game.i.localPlayer.token));
			Assert.Equal(1, server.Count("GET /check_password -> 400"));

			// Playing offline stops the token checks
			game.Do(() => OnlineScene.Click(OnlineScene.welcome.offlineButton));
			System.Threading.Thread.Sleep(300);
			int checks = server.Count("GET /check_token");
			System.Threading.Thread.Sleep(4500);
			game.Frames(5);
			Assert.Equal(checks, server.Count("GET /check_token"));
		}
	}
}

/// <summary>
/// Runs in the game's domain: the front end's windows as their scene holds them, with blank art.
/// </summary>
public static class OnlineScene
{
	public static FrontEndWelcomeScreen welcome;

	public static void MakeWelcome()
	{
		if (welcome) UnityEngine.Object.Destroy(welcome.gameObject);
		welcome = Make<FrontEndWelcomeScreen>(w =>
		{
			w.frontEnd = null;
			w.flagExample = new GameObject("FLAG", typeof(Image));
			new GameObject("BUTTON", typeof(Image), typeof(Button)).transform.SetParent(w.flagExample.transform);
			w.flagExample.transform.SetParent(w.languageBar);
		});
		// Start hides the language bar, under which the flags' buttons are then not found: shown again
		Engine.RunFrame();
		welcome.languageBar.gameObject.SetActive(true);
	}

	/// <summary>Login and password, one a line, into the welcome screen's form.</summary>
	public static void Type(string form)
	{
		welcome.loginTextMesh.text = form.Split('\n')[0];
		welcome.passwordTextMesh.text = form.Split('\n')[1];
	}

	public static void Click(Button button) =>
		button.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });

	/// <summary>
	/// The component on an object of its own, each of its unset engine fields given a blank object
	/// (a button with its image, eight of an array), then set and woken up.
	/// </summary>
	static T Make<T>(Action<T> set) where T : MonoBehaviour
	{
		var holder = new GameObject(typeof(T).Name, typeof(RectTransform));
		holder.SetActive(false);
		T component = holder.AddComponent<T>();
		Fill(component);
		set(component);
		holder.SetActive(true);
		return component;
	}

	static void Fill(object target)
	{
		foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
		{
			Type type = field.FieldType;
			if ((!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) || field.GetValue(target) != null) continue;
			if (type.IsArray && Blank(type.GetElementType()) != null)
			{
				Array array = Array.CreateInstance(type.GetElementType(), 8);
				for (int i = 0; i < 8; i++) array.SetValue(Blank(type.GetElementType()), i);
				field.SetValue(target, array);
			}
			else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>))
				field.SetValue(target, Activator.CreateInstance(type));
			else
				field.SetValue(target, Blank(type));
		}
	}

	static object Blank(Type type)
	{
		if (type == typeof(GameObject)) return new GameObject("BLANK", typeof(RectTransform));
		if (!typeof(Component).IsAssignableFrom(type) || !(type.Namespace ?? "").StartsWith("UnityEngine") && type.Namespace != "TMPro") return null;
		var blank = new GameObject(type.Name, typeof(RectTransform));
		if (typeof(Transform).IsAssignableFrom(type)) return blank.transform;
		if (typeof(Selectable).IsAssignableFrom(type)) blank.AddComponent<Image>();
		Component component = blank.AddComponent(type.IsAbstract ? typeof(Image) : type);
		if (component is Slider slider) slider.handleRect = (RectTransform)new GameObject("HANDLE", typeof(RectTransform)).transform;
		return component;
	}
}
