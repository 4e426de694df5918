/*
 * Drives an automated two-player online match and reports each stage with plugin traces and an
 * exit code, 0 for success and 2 for failure. Install makes platform achievement calls and listed
 * Steam stat writes do nothing and adds a GameOver postfix; with the HUD flag it also hooks the
 * rematch prompt and map loading. Update runs each frame: it enforces a 300-second timeout, waits
 * for a full two-seat room, creates the local player, auto-picks cards and keeps killing local
 * players on the losing team. Static Harmony callbacks reach the driver through the plugin's
 * component and steer it through the shared flags.
 */
namespace RoundsP2P.Plugin;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using FriendlyFoe.Platform;
using HarmonyLib;
using InControl;
using Photon.Pun;
using Steamworks;
using TMPro;
using UnityEngine;

internal sealed class SmokeDriver : MonoBehaviour
{
  private bool _joined;
  private bool _finished;
  /// <summary>
  /// Private CardChoice fields read by reflection: the cards on offer and the pick-animation flag.
  /// </summary>
  private readonly FieldInfo _cards = AccessTools.Field(typeof(CardChoice), "spawnedCards");
  private readonly FieldInfo _pickingAnimation = AccessTools.Field(typeof(CardChoice), "isPlaying");
  /// <summary>
  /// Read once; enables the HUD and rematch checks and the patches they need.
  /// </summary>
  private static readonly bool TestHud = Array.IndexOf(
    Environment.GetCommandLineArgs(), "--rounds-p2p-hud-smoke") >= 0;
  private float _lastDamage;
  private float _started;
  private float _lastReport;
  /// <summary>
  /// Below any encoded score, so the first checked frame always traces the score.
  /// </summary>
  private int _lastScore = -1;
  private bool _capacityVerified;
  private bool _initialHudVerified;
  private bool _matchEnded;
  private bool _rematchRequested;
  private bool _replayingDelayedLoad;
  /// <summary>
  /// Counts RPCA_LoadLevel calls after the match ended; the rematch check needs exactly one.
  /// </summary>
  private int _rematchMapRequests;

  internal static void Install(Harmony harmony)
  {
    // A prefix returning false makes Harmony skip the original, so these calls do nothing.
    HarmonyMethod skipWrite = new(typeof(SmokeDriver), nameof(SuppressStats));
    foreach (string name in new[]
    {
      nameof(PlatformManager.UnlockAchievement),
      nameof(PlatformManager.ProgressAchievement),
      nameof(PlatformManager.ClearAchievementsProgress)
    })
    {
      harmony.Patch(
        AccessTools.Method(typeof(PlatformManager), name),
        prefix: skipWrite);
    }
    foreach (MethodInfo method in typeof(SteamUserStats)
      .GetMethods(BindingFlags.Public | BindingFlags.Static))
    {
      // Only public static bool methods with a listed name are patched, every overload of that
      // name included.
      if (method.ReturnType == typeof(bool) &&
        Array.IndexOf(new[]
        {
          nameof(SteamUserStats.SetAchievement),
          nameof(SteamUserStats.SetStat),
          nameof(SteamUserStats.UpdateAvgRateStat),
          nameof(SteamUserStats.ClearAchievement),
          nameof(SteamUserStats.ResetAllStats),
          nameof(SteamUserStats.StoreStats),
          nameof(SteamUserStats.IndicateAchievementProgress)
        }, method.Name) >= 0)
      {
        harmony.Patch(method,
          prefix: new HarmonyMethod(typeof(SmokeDriver), nameof(SuppressSteamWrite)));
      }
    }
    harmony.Patch(AccessTools.Method(typeof(GM_ArmsRace), "GameOver"),
      postfix: new HarmonyMethod(typeof(SmokeDriver), nameof(OnGameOver)));
    if (TestHud)
    {
      harmony.Patch(AccessTools.Method(typeof(GM_ArmsRace), "GameOverRematch"),
        postfix: new HarmonyMethod(typeof(SmokeDriver), nameof(OnRematchPrompt)));
      harmony.Patch(AccessTools.Method(typeof(MapManager), "RPCA_LoadLevel"),
        prefix: new HarmonyMethod(typeof(SmokeDriver), nameof(DelayRematchMapOnGuest)));
    }
  }

  private static bool SuppressStats()
  {
    return false;
  }

  private static bool SuppressSteamWrite(ref bool __result)
  {
    // Callers get false while the Steam call itself is skipped.
    __result = false;
    return false;
  }

  private void Start()
  {
    if (Array.IndexOf(Environment.GetCommandLineArgs(), "--rounds-p2p-mute") >= 0)
    {
      AudioListener.volume = 0f;
    }
    _started = Time.realtimeSinceStartup;
    Plugin.Instance.WriteTrace("smoke_started",
      "steam_stat_writes_suppressed;normal_rules_2_points_5_rounds");
  }

  private void Update()
  {
    if (_finished)
    {
      return;
    }
    Plugin plugin = Plugin.Instance;
    if (plugin == null)
    {
      return;
    }
    // Real time since Start, so a slowed or paused game clock does not stop the timeout.
    if (Time.realtimeSinceStartup - _started > 300f)
    {
      plugin.WriteTrace("smoke_failed", "timeout");
      _finished = true;
      Application.Quit(2);
      return;
    }
    if (Time.realtimeSinceStartup - _lastReport > 10f)
    {
      _lastReport = Time.realtimeSinceStartup;
      plugin.WriteTrace("smoke_progress",
        "room=" + PhotonNetwork.InRoom +
        ";loading=" + (LoadingScreen.instance != null && LoadingScreen.instance.IsLoading) +
        ";players=" + (PlayerManager.instance == null ? -1 : PlayerManager.instance.players.Count));
    }
    // Nothing below runs until the room holds exactly two players.
    if (!plugin.Active || !PhotonNetwork.InRoom ||
      PhotonNetwork.CurrentRoom.PlayerCount != 2)
    {
      return;
    }
    if (!_capacityVerified)
    {
      // Checked once; the room must also cap at two seats.
      if (PhotonNetwork.CurrentRoom.MaxPlayers != 2)
      {
        plugin.WriteTrace("smoke_failed",
          "wire_patch_did_not_enforce_max_players_2");
        _finished = true;
        Application.Quit(2);
        return;
      }
      _capacityVerified = true;
      plugin.WriteTrace("smoke_capacity_verified", "max_players=2");
    }
    GM_ArmsRace game = GM_ArmsRace.instance;
    LoadingScreen loading = LoadingScreen.instance;
    PlayerManager players = PlayerManager.instance;
    if (game == null || loading == null || players == null ||
      !game.gameObject.activeInHierarchy || loading.IsLoading)
    {
      return;
    }
    if (!_joined)
    {
      _joined = true;
      // Runs once per client, after the arena is active and loading is over, with no input device.
      PlayerAssigner.instance.CreatePlayer((InputDevice)null);
      plugin.WriteTrace("smoke_player_created",
        "actor=" + PhotonNetwork.LocalPlayer.ActorNumber);
    }
    CardChoice choice = CardChoice.instance;
    // Picks only while a pick is pending and its animation is not playing.
    if (choice != null && choice.IsPicking && choice.pickrID >= 0 &&
      !(bool)_pickingAnimation.GetValue(choice))
    {
      if (_rematchRequested && !RematchPromptClosed())
      {
        plugin.WriteTrace("smoke_failed", "rematch_prompt_visible_during_card_pick");
        _finished = true;
        Application.Quit(2);
        return;
      }
      Player picker = players.players.Find(player => player.PlayerID == choice.pickrID);
      List<GameObject> cards = (List<GameObject>)_cards.GetValue(choice);
      // Only the client owning the picker's view picks, always the first card offered.
      if (picker != null && picker.data.view.IsMine && cards.Count > 0)
      {
        int pickerID = choice.pickrID;
        choice.Pick(cards[0]);
        // A negative pickrID fails the guard above, so the pick is not repeated next frame.
        choice.pickrID = -1;
        plugin.WriteTrace("smoke_card_picked", "player=" + pickerID);
      }
    }
    // Packs rounds and points for change detection, e.g. rounds 3:1 and points 1:0 give 3110.
    int score = game.p1Rounds * 1000 + game.p2Rounds * 100 +
      game.p1Points * 10 + game.p2Points;
    if (score != _lastScore)
    {
      _lastScore = score;
      plugin.WriteTrace("smoke_score",
        "rounds=" + game.p1Rounds + ":" + game.p2Rounds +
        ";points=" + game.p1Points + ":" + game.p2Points);
    }
    // Damage goes out only during a battle and at most once every two seconds.
    if (!GameManager.instance.battleOngoing ||
      Time.realtimeSinceStartup - _lastDamage < 2f)
    {
      return;
    }
    int orangeTeam = OrangeTeam();
    if (TestHud)
    {
      // After the rematch orange must show one match win and the other team none; until then the
      // frame just waits.
      if (_rematchRequested)
      {
        if (!VerifyHud(orangeTeam == 0 ? 1 : 0, orangeTeam == 1 ? 1 : 0))
        {
          return;
        }
        MapWrapper activeMap = MapManager.instance.currentMap;
        // Exactly one map load after the match is allowed, and that map must be entered.
        if (_rematchMapRequests != 1 || activeMap?.Map.hasEntered != true)
        {
          plugin.WriteTrace("smoke_failed",
            $"rematch_map_requests={_rematchMapRequests};expected=1;map_must_be_entered");
          _finished = true;
          Application.Quit(2);
          return;
        }
        // Update stops here and the coroutine ends the run.
        _finished = true;
        StartCoroutine(VerifyRematchStaysPlayable(plugin, game, activeMap));
        return;
      }
      if (!_initialHudVerified)
      {
        // Before any damage the HUD must read 0 and 0 with the ping placeholder.
        if (!VerifyHud(0, 0))
        {
          return;
        }
        _initialHudVerified = true;
        plugin.WriteTrace("smoke_initial_hud_verified",
          "orange=0;blue=0;ping_placeholder_visible");
      }
    }
    // Only the host injects the Steam failure; recovery is polled by a coroutine on the plugin.
    if (PhotonNetwork.IsMasterClient && Array.IndexOf(
      Environment.GetCommandLineArgs(), "--rounds-p2p-steam-failure-smoke") >= 0)
    {
      _finished = true;
      plugin.WriteTrace("smoke_steam_failure_injected", "battle_was_ongoing");
      plugin.SimulateSteamFailureForSmoke();
      plugin.StartCoroutine(VerifyFailureRecovery(plugin));
      return;
    }
    if (_matchEnded)
    {
      return;
    }
    // In HUD mode the non-orange team loses so orange wins; otherwise team 1 loses.
    int losingTeam = TestHud ? 1 - orangeTeam : 1;
    foreach (Player victim in players.players)
    {
      // Each client only damages its own living, playing players on the losing team.
      if (victim.TeamID != losingTeam || !victim.data.view.IsMine ||
        !victim.data.isPlaying || victim.data.dead)
      {
        continue;
      }
      _lastDamage = Time.realtimeSinceStartup;
      Player source = players.players.Find(candidate => candidate.TeamID != losingTeam);
      if (source == null)
      {
        continue;
      }
      // Sent as a normal hit credited to a player of the other team.
      victim.data.healthHandler.CallTakeDamage(new Vector2(0f, 1000000000f),
        victim.transform.position, null, source, true,
        HealthHandler.DamageSource.Normal);
      plugin.WriteTrace("smoke_damage_sent", "losing_team=" + losingTeam);
    }
  }

  private static void OnGameOver(GM_ArmsRace __instance, int winningTeamID)
  {
    Plugin plugin = Plugin.Instance;
    if (plugin == null || !plugin.SmokeEnabled || !plugin.Active)
    {
      return;
    }
    // Needs a five-round limit and all five rounds for the winner, e.g. winner 1 with rounds 2:5.
    bool success = __instance.roundsToWinGame == 5 &&
      ((winningTeamID == 0 && __instance.p1Rounds == 5) ||
       (winningTeamID == 1 && __instance.p2Rounds == 5));
    plugin.WriteTrace(
      success ? "smoke_match_complete" : "smoke_failed",
      "winner=" + winningTeamID +
      ";rounds=" + __instance.p1Rounds + ":" + __instance.p2Rounds +
      ";limit=" + __instance.roundsToWinGame);
    SmokeDriver driver = plugin.GetComponent<SmokeDriver>();
    // A successful HUD run goes on to the rematch; any other result stops Update and quits five
    // seconds later.
    if (TestHud && success)
    {
      driver._matchEnded = true;
    }
    else
    {
      driver._finished = true;
      plugin.StartCoroutine(QuitAfterDelivery(success ? 0 : 2, 5f));
    }
  }

  private static void OnRematchPrompt(int winningTeamID)
  {
    Plugin plugin = Plugin.Instance;
    SmokeDriver driver = plugin.GetComponent<SmokeDriver>();
    // When the prompt appears orange must have won and the HUD must still read 0 and 0.
    if (winningTeamID != OrangeTeam() || !VerifyHud(0, 0))
    {
      plugin.WriteTrace("smoke_failed",
        "orange_win_was_not_pending_before_rematch");
      driver._finished = true;
      Application.Quit(2);
      return;
    }
    driver.StartCoroutine(driver.AcceptRematch(plugin));
  }

  private IEnumerator AcceptRematch(Plugin plugin)
  {
    // Gives the prompt 0.75 seconds to open before it is checked.
    yield return new WaitForSecondsRealtime(0.75f);
    PopUpHandler popup = UIHandler.instance.popUpHandler;
    if (!popup.isPicking || RematchPromptClosed())
    {
      plugin.WriteTrace("smoke_failed", "rematch_prompt_did_not_open");
      _finished = true;
      Application.Quit(2);
      yield break;
    }
    _rematchRequested = true;
    // Sets the private answer to yes, then calls the private DonePicking on the popup.
    AccessTools.Field(typeof(PopUpHandler), "currentYesNo")
      .SetValue(popup, PopUpHandler.YesNo.yes);
    AccessTools.Method(typeof(PopUpHandler), "DonePicking").Invoke(popup, null);
    if (!RematchPromptClosed())
    {
      plugin.WriteTrace("smoke_failed",
        "rematch_prompt_stayed_visible_after_confirmation");
      _finished = true;
      Application.Quit(2);
      yield break;
    }
    plugin.WriteTrace("smoke_rematch_prompt_closed",
      "stock_confirmation_stopped_and_cleared_yes_no");
  }

  private static bool RematchPromptClosed()
  {
    PopUpHandler popup = UIHandler.instance.popUpHandler;
    // Closed means not picking, neither answer part looping and no active child particles under
    // either.
    return !popup.isPicking && !popup.yesPart.loop && !popup.noPart.loop &&
      !HasVisiblePromptParticles(popup.yesPart) &&
      !HasVisiblePromptParticles(popup.noPart);
  }

  private static bool HasVisiblePromptParticles(
    GeneralParticleSystem emitter)
  {
    // Only children of the emitter's first child are examined.
    if (emitter.transform.childCount == 0)
    {
      return false;
    }
    foreach (Transform child in emitter.transform.GetChild(0))
    {
      if (child.gameObject.activeInHierarchy)
      {
        return true;
      }
    }
    return false;
  }

  private static bool DelayRematchMapOnGuest(MapManager __instance, string sceneName)
  {
    SmokeDriver driver = Plugin.Instance?.GetComponent<SmokeDriver>();
    // Before the match ends, and for the replayed call, the load runs normally and is not counted.
    if (driver == null || !driver._matchEnded || driver._replayingDelayedLoad)
    {
      return true;
    }
    driver._rematchMapRequests++;
    // The host loads at once; a guest skips the original and loads 2.5 seconds later.
    if (PhotonNetwork.IsMasterClient)
    {
      return true;
    }
    driver.StartCoroutine(driver.LoadDelayedRematchMap(__instance, sceneName));
    return false;
  }

  private IEnumerator LoadDelayedRematchMap(MapManager manager, string sceneName)
  {
    Plugin.Instance?.WriteTrace("smoke_delayed_rematch_map",
      "guest_waits_2.5_seconds_before_loading");
    yield return new WaitForSecondsRealtime(2.5f);
    // Lets the replayed call pass the prefix uncounted; finally clears the flag even if the load
    // throws.
    _replayingDelayedLoad = true;
    try
    {
      manager.RPCA_LoadLevel(sceneName);
    }
    finally
    {
      _replayingDelayedLoad = false;
    }
  }

  private static IEnumerator VerifyRematchStaysPlayable(
    Plugin plugin,
    GM_ArmsRace game,
    MapWrapper map)
  {
    // For three seconds every frame must show an ongoing battle on the same loaded map, two living
    // players, a closed prompt and a zero score.
    float deadline = Time.realtimeSinceStartup + 3f;
    while (Time.realtimeSinceStartup < deadline)
    {
      List<Player> players = PlayerManager.instance.players;
      if (!GameManager.instance.battleOngoing ||
        MapManager.instance.currentMap != map || !map.Scene.isLoaded ||
        players.Count != 2 || players.Exists(player => player.data.dead ||
          !player.data.isPlaying) || !RematchPromptClosed() ||
        game.p1Points != 0 || game.p2Points != 0 ||
        game.p1Rounds != 0 || game.p2Rounds != 0)
      {
        plugin.WriteTrace("smoke_failed", "rematch_battle_did_not_stay_playable");
        Application.Quit(2);
        yield break;
      }
      yield return null;
    }
    int orangeTeam = OrangeTeam();
    if (!VerifyHud(orangeTeam == 0 ? 1 : 0, orangeTeam == 1 ? 1 : 0))
    {
      plugin.WriteTrace("smoke_failed", "rematch_lobby_score_changed_during_battle");
      Application.Quit(2);
      yield break;
    }
    plugin.WriteTrace("smoke_rematch_hud_verified",
      $"orange=1;blue=0;rounds={game.p1Rounds}:{game.p2Rounds}");
    yield return QuitAfterDelivery(0, 12f);
  }

  private static int OrangeTeam()
  {
    Color team0 = PlayerSkinBank.GetPlayerSkinColors(0).winText;
    Color team1 = PlayerSkinBank.GetPlayerSkinColors(1).winText;
    // The team whose win text has the larger red minus blue is orange; ties give team 1. E.g. team
    // 0 at (1, 0.5, 0.2) gives 0.8 and team 1 at (0.2, 0.5, 1) gives -0.8, so 0.
    return team0.r - team0.b > team1.r - team1.b ? 0 : 1;
  }

  private static bool VerifyHud(int team0, int team1)
  {
    // A missing or hidden HUD under the small round counter counts as not yet valid.
    Transform hud = UIHandler.instance.roundCounterSmall.transform
      .Find("RoundsP2P.MatchHud");
    if (hud == null || !hud.gameObject.activeInHierarchy)
    {
      return false;
    }
    return VerifyLabel(hud, "Team0MatchWins", team0.ToString()) &&
      VerifyLabel(hud, "Team1MatchWins", team1.ToString()) &&
      VerifyLabel(hud, "PeerPing", "Ping —");
  }

  private static bool VerifyLabel(Transform hud, string name, string expected)
  {
    TextMeshProUGUI label = hud.Find(name)?.GetComponent<TextMeshProUGUI>();
    if (label == null || !label.isActiveAndEnabled || label.text != expected)
    {
      return false;
    }
    label.ForceMeshUpdate();
    // Every expected char must become one text element, e.g. 6 for "Ping —".
    return label.textInfo.characterCount == expected.Length;
  }

  private static IEnumerator QuitAfterDelivery(int exitCode, float delay = 5f)
  {
    yield return new WaitForSecondsRealtime(delay);
    Application.Quit(exitCode);
  }

  private static IEnumerator VerifyFailureRecovery(Plugin plugin)
  {
    // Polls each frame for 20 seconds until the game stopped, the main menu is active and Photon
    // is disconnected.
    float deadline = Time.realtimeSinceStartup + 20f;
    while (Time.realtimeSinceStartup < deadline)
    {
      if (GameManager.instance != null && !GameManager.instance.isPlaying &&
        MainMenuHandler.instance != null &&
        MainMenuHandler.instance.gameObject.activeInHierarchy &&
        !PhotonNetwork.IsConnected)
      {
        plugin.WriteTrace("smoke_failure_recovery_complete",
          "game_stopped;menu_restored;photon_disconnected");
        Application.Quit(0);
        yield break;
      }
      yield return null;
    }
    plugin.WriteTrace("smoke_failed", "steam_failure_did_not_restore_menu");
    Application.Quit(2);
  }
}
