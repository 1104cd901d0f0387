/*
 * Holds the data an RCon server returns about players, a game and its teams, plus a named, typed
 * config entry, and turns each into text. The config entry writes itself as a one-line JSON
 * object, while the player and game results build indented multi-line text. The game result hands
 * each team's block to RConTeam.ToText. That method builds its lines by reflection over its own
 * public properties, so an added property shows up in the output without further change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using System.Net.Sockets;

using System.IO;

using System.Security.Cryptography;

using System.Reflection;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Path = System.IO.Path;
using System.Security.RightsManagement;

namespace RConTool {
    public class JsonConfigItem {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }
        public string ToJsonString()
        {
            const string q = "\"";
            const string colon = "\":";
            // The keys come out as "Name", "value" and "type", and every value is written as a
            // quoted JSON string, escaped, so a backslash or a double quote keeps its meaning.
            return "{" + q + "Name" + colon + JsonConvert.ToString(Name) + "," + q + "value" + colon + JsonConvert.ToString(Value) + ", " + q + "type" + colon + JsonConvert.ToString(Type) + "}";
        }
    }

    // Player sync from RCon

    public class RConPlayerSyncResult
    {
        public IList<String> teamOne;
        public IList<String> teamTwo;
        public IList<String> registeredPlayers;
        /// <summary>
        /// Writes three headings, each followed by one four-space-indented line per entry; all
        /// three lists must be set, because a foreach over a null list throws
        /// NullReferenceException.
        /// </summary>
        public String ToText()
        {
            String result = "";
            result += "TeamOne: \n";
            foreach (var player in teamOne)
            {
                result += ("    " + player + "\n");
            }
            result += "TeamTwo: \n";
            foreach (var player in teamTwo)
            {
                result += ("    " + player + "\n");
            }
            result += "Registered Players: \n";
            foreach (var player in registeredPlayers)
            {
                result += ("    " + player + "\n");
            }
            return result;
        }
    }

    // Game sync from RCon
    public class RConGameSyncResult
    {
        public List<RConTeam> Teams { get; set; }
        public string Map { get; set; }
        public string Mode_Short { get; set; }
        public string Mode_Long { get; set; }
        public string SteamLobbyId { get; set; }
        public string ToText()
        {
            string ReturnString = "";
            ReturnString += "Map: " + Map + "\n";
            ReturnString += "Mode Short Name: " + Mode_Short + "\n";
            ReturnString += "Mode Long Name: " + Mode_Long + "\n";
            ReturnString += "Steam Lobby ID: " + SteamLobbyId + "\n";
            // Teams must be non-null; each team's block ends with an extra newline, so consecutive
            // teams are separated by a blank line.
            foreach (var team in Teams)
            {
                ReturnString += team.ToText();
            }
            return ReturnString;
        }
    }

    // Team object for complete team data from RCon
    public class RConTeam
    {
        public string Name { get; set; }
        public Int32 Score { get; set; }
        public string Nation { get; set; }
        public Int32 WinStreak { get; set; }
        public Int32 LoseStreak { get; set; }
        public Int32 Kills { get; set; }
        public Int32 Deaths { get; set; }
        public Int32 Tokens { get; set; }
        public Int32 TokensEarnedThisRound { get; set; }
        public Int32 NumTeamMembers { get; set; }

        public string ToText()
        {
            string output = Name + ":\n";
            // Reflection returns every public instance property, Name included, so the name
            // appears both as the header and as its own line; .NET does not promise the order
            // GetProperties returns them in.
            foreach (var property in typeof(RConTeam).GetProperties())
            {
                // For example, a team with Kills set to 12 yields the line "    Kills: 12".
                output += "    " + property.Name + ": " + property.GetValue(this, null).ToString() + "\n";
            }
            return output + "\n";
        }
    }
}
