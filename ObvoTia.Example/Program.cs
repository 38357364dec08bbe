using System;
using System.IO;
using UnityEngine;

namespace ObvoTia.Example
{
	/// <summary>
	/// The host's part, which Unity plays: load the first scene, then run the frames.
	///   mono ObvoTia.Example.exe [folder] [frames]
	/// folder: holds the player's data (Application.persistentDataPath: options, driver, tracks, Mods) and the
	/// cache (Application.temporaryCachePath, where the game mounts RUNNING); ./ObvoTia by default.
	/// frames: the game quits after that many frames; it runs until Enter is pressed otherwise.
	/// The game's data (SOFTDATA) is read from Application.streamingAssetsPath, by default Data/StreamingAssets
	/// beside this program, where the build copies it.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			string folder = Path.GetFullPath(args.Length > 0 ? args[0] : "ObvoTia");
			int frames = args.Length > 1 ? int.Parse(args[1]) : -1;
			Application.persistentDataPath = Path.Combine(folder, "Player");
			Application.temporaryCachePath = Path.Combine(folder, "Cache");

			bool stop = false;
			new System.Threading.Thread(() => stop = Console.ReadLine() != null) { IsBackground = true }.Start();
			Scene.Load();
			for (int frame = 0; !Engine.hasQuit; frame++)
			{
				if (stop || frame == frames) Application.Quit();
				Engine.Run(1);
			}
		}
	}
}
