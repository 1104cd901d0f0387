/*
 * Checks the text forms the RCon data classes produce, with no server involved: the JSON written
 * by JsonConfigItem and the ToText layouts of the player and game sync results.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RConTool;
using Xunit;

namespace RConTool.Tests
{
    public class DataClassTests
    {
        [Fact]
        public void JsonConfigItemWritesNameValueAndTypeAsQuotedStrings()
        {
            var item = new JsonConfigItem { Name = "MaxPlayers", Value = "64", Type = "int" };

            // The expected string is exact, including the mixed-case keys and the space after the
            // second comma, so any change in formatting breaks this check.
            Assert.Equal("{\"Name\":\"MaxPlayers\",\"value\":\"64\", \"type\":\"int\"}", item.ToJsonString());

            var path = new JsonConfigItem { Name = "LogFolder", Value = "C:\\Server \"One\"\\Logs", Type = "string" };
            // A value holding backslashes and quotes must come back intact from a parse, which
            // checks the escaping rather than the exact text.
            Assert.Equal(path.Value, (string)JObject.Parse(path.ToJsonString())["value"]);
        }

        [Fact]
        public void PlayerSyncTextIndentsNamesUnderEachHeading()
        {
            var result = new RConPlayerSyncResult
            {
                teamOne = new List<string> { "Alice", "Bob" },
                teamTwo = new List<string>(),
                registeredPlayers = new List<string> { "Carol" }
            };

            // Each name is indented four spaces under its heading, and an empty list leaves the
            // heading on its own.
            Assert.Equal("TeamOne: \n    Alice\n    Bob\nTeamTwo: \nRegistered Players: \n    Carol\n", result.ToText());
        }

        [Fact]
        public void GameSyncTextHasHeaderThenABlockPerTeam()
        {
            var red = new RConTeam { Name = "Red", Score = 3, Nation = "FR", WinStreak = 1, LoseStreak = 0, Kills = 10, Deaths = 7, Tokens = 2, TokensEarnedThisRound = 1, NumTeamMembers = 4 };
            var blue = new RConTeam { Name = "Blue", Nation = "GB" };
            var result = new RConGameSyncResult { Map = "Hill", Mode_Short = "CQ", Mode_Long = "Conquest", SteamLobbyId = "42", Teams = new List<RConTeam> { red, blue } };

            Assert.Equal("Map: Hill\nMode Short Name: CQ\nMode Long Name: Conquest\nSteam Lobby ID: 42\n" + red.ToText() + blue.ToText(), result.ToText());
            string redBlock = red.ToText();
            Assert.StartsWith("Red:\n", redBlock);
            Assert.EndsWith("\n\n", redBlock);
            // A team block has 12 newlines: one after the name line, one after each of the ten
            // field lines, and one more for the blank line that ends the block.
            Assert.Equal(12, redBlock.Split('\n').Length - 1);
            foreach (var line in new[] { "Name: Red", "Score: 3", "Nation: FR", "WinStreak: 1", "LoseStreak: 0", "Kills: 10", "Deaths: 7", "Tokens: 2", "TokensEarnedThisRound: 1", "NumTeamMembers: 4" })
            {
                Assert.Contains("\n    " + line + "\n", redBlock);
            }
        }
    }
}
