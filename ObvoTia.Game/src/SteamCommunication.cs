/*
 * Ties the game to Steam at startup. When Steam is disabled, the component removes itself in
 * Awake. In Start, a newly created driver takes the Steam persona name and is saved. If Steam is
 * unreachable, the game is switched to offline mode and the component is removed.
 */
using UnityEngine;
using UnityEngine.UI;

using static Driver;

using System.Linq;
using DG.Tweening;
using ICSharpCode.SharpZipLib.Zip;

using Newtonsoft.Json;
using Steamworks;

using Broadcast.Client;
using DalnoVo.Cryptography;

public class SteamCommunication : MonoBehaviour
{
    protected Steamworks.CallResult<NumberOfCurrentPlayers_t> m_NumberOfCurrentPlayers;

    public bool disableSteam => Game.i.disableSteam;

    private void Awake() {
      if (disableSteam) {
        // Only this component is destroyed, and its GameObject stays.
        Destroy(this);
        return;
      }
    }

    private void OnEnable() {
        if (SteamManager.Initialized) { }
    }

    private void OnNumberOfCurrentPlayers(NumberOfCurrentPlayers_t pCallback, bool ioFailure) {
        // A success flag other than 1, or an IO failure, counts as an error and is only logged.
        if (pCallback.m_bSuccess != 1 || ioFailure) {
            LowDebug.Log("There was an error retrieving the NumberOfCurrentPlayers.");
            return;
        }
        LowDebug.Log("Number of online players: " + pCallback.m_cPlayers);
    }

    private void Start() {
      try {
        if (SteamManager.Initialized && Disk.wasDriverJustCreated) {
          Driver driver = Game.i.localPlayer;
          driver.playerName = SteamFriends.GetPersonaName();
          Disk.WriteLocalDriver();
          LowDebug.Log("Wrote persona name obtained from Steam: "+ driver.playerName);
        }
      } catch (SteamManager.NoSteamException) {
        LowDebug.LogError("Steam is unreachable - the game will default to offline mode entirely.");
        // Forcing the network offline and disabling Steam before destroying the component leaves
        // the game in offline mode from then on.
        Game.network.forceOffline = true;
        Game.i.disableSteam = true;
        Destroy(this);
      }
    }

    void Update() { }
}
