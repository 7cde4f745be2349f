/*
 * Bundles one snapshot of the game for JSON output: run and screen flags, scene and progress data,
 * the player, and nested multiplayer, teammate and companion objects.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PeakCompanion.Core
{
    public sealed class GameStateSnapshot
    {
        [JsonProperty("inGame")] public bool InGame;
        [JsonProperty("inAirport")] public bool InAirport;

        // PEAK 自家胜利/终点结算窗口仍叠在 Unity 画面上时为 true。
        [JsonProperty("inEndScreen")] public bool InEndScreen;
        /// <summary>
        /// This defaults to an empty string rather than null, so the key is always present as a
        /// string and stays empty until set.
        /// </summary>
        [JsonProperty("endScreenReason")] public string EndScreenReason = string.Empty;

        [JsonProperty("scene")] public string Scene = string.Empty;
        [JsonProperty("ascent")] public int Ascent;
        [JsonProperty("runSeconds")] public float RunSeconds;
        [JsonProperty("segment")] public string Segment = "Unknown";
        [JsonProperty("biome")] public string Biome = "Unknown";
        /// <summary>
        /// Unlike the nested objects below, Player has no initializer, so it stays null and is
        /// serialized as null until assigned.
        /// </summary>
        [JsonProperty("player")] public PlayerStateDto Player;

        // teammates, multiplayer and companion are never null by default.
        [JsonProperty("multiplayer")] public MultiplayerStateDto Multiplayer = new MultiplayerStateDto();
        [JsonProperty("teammates")] public List<TeammateStateDto> Teammates = new List<TeammateStateDto>();
        [JsonProperty("companion")] public CompanionStateDto Companion = new CompanionStateDto();
    }
}
