// Stand-in for the SteamManager script that comes with Steamworks.NET (the component that starts
// the Steam API; not served by any registry). Steam isn't running here: Initialized is false.
using System;
using UnityEngine;

public class SteamManager : MonoBehaviour {
    public class NoSteamException : Exception {
        public NoSteamException() : base("Steam is not running.") { }
    }

    public static bool Initialized => false;
}
