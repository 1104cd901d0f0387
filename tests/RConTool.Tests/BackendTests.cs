/*
 * Runs each RConBackend request end to end against a GameServer started inside the test process.
 * xUnit builds a new BackendTests object for every test, so each test gets a fresh server with the
 * starting game state and its own client handle. Kicks, map loads and deleted log files therefore
 * never carry over into another test. Replies are read through Call, which sizes the buffer as the
 * window does, and are then parsed with Json.NET either as a JObject or into the RCon result
 * classes.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static RConTool.Tests.RConBackend;

namespace RConTool.Tests
{
    /// <summary>
    /// Each test calls RConBackend as ServerWindow does, against its own stand-in game server.
    /// </summary>
    public class BackendTests : IDisposable
    {
        /// <summary>
        /// The server is built with this password. FailedRequestsGiveAnEmptyReply relies on any
        /// other value being refused.
        /// </summary>
        private const string Password = "secret";
        private readonly GameServer.GameServer _server = new GameServer.GameServer(Password);
        /// <summary>
        /// Handle returned by MakeClient and passed as the first argument of every request. It is
        /// bound to this instance's server port.
        /// </summary>
        private readonly IntPtr _client;

        public BackendTests()
        {
            // Start(0) lets the operating system pick a free loopback port and returns it, so no
            // fixed port has to be free.
            _client = MakeClient("127.0.0.1:" + _server.Start(0));
        }

        public void Dispose()
        {
            _server.Stop();
        }

        /// <summary>
        /// Reads the reply as ServerWindow does: a buffer of MAXBUFFERSIZE, cut to the returned size.
        /// </summary>
        private static string Call(Func<StringBuilder, int> request)
        {
            // The StringBuilder's capacity sets the size of the buffer marshalled to the native
            // call, and the returned int is taken as the reply length. Substring cuts the text to
            // that length, so a size larger than the text would throw.
            StringBuilder response = new StringBuilder(ServerWindow.MAXBUFFERSIZE);
            int size = request(response);
            return response.ToString().Substring(0, size);
        }

        private static JObject CallJson(Func<StringBuilder, int> request)
        {
            // JObject.Parse throws on an empty reply, so this helper suits only requests expected
            // to succeed. FailedRequestsGiveAnEmptyReply calls the functions directly instead.
            return JObject.Parse(Call(request));
        }

        [Fact]
        public void PingAnswersWithoutPassword()
        {
            // PingServer sends no password. The server answers Ping before checking the password,
            // giving the server name and the current map, which is Hill at the start.
            Assert.Equal("Hill", (string)CallJson(r => PingServer(_client, r))["Map"]);
        }

        [Fact]
        public void GameSyncReadsIntoGameSyncResult()
        {
            // The reply's property names must match RConGameSyncResult, because Json.NET leaves
            // unmatched properties at their defaults rather than failing.
            var result = JsonConvert.DeserializeObject<RConGameSyncResult>(Call(r => GameSyncRequest(_client, r, Password)));

            Assert.Equal("Hill", result.Map);
            Assert.Equal(new[] { "Attackers", "Defenders" }, result.Teams.Select(t => t.Name));
            // The server fills in NumTeamMembers from the team lists on every GameSync, and two
            // players start on team one.
            Assert.Equal(2, result.Teams[0].NumTeamMembers);
        }

        [Fact]
        public void PlayerSyncReadsIntoPlayerSyncResult()
        {
            var result = JsonConvert.DeserializeObject<RConPlayerSyncResult>(Call(r => PlayerSyncRequest(_client, r, Password)));

            Assert.Equal(new[] { "76561198000000001", "76561198000000002" }, result.teamOne);
            // Five players are registered at the start, and one of them is on neither team.
            Assert.Equal(5, result.registeredPlayers.Count);
        }

        [Fact]
        public void BlacklistThenUnblacklist()
        {
            string[] ids = { "76561198000000009" };

            // The reply's Blacklist is the whole list, so it equals ids only because the list
            // starts empty. The unblacklist then removes that sole entry. The ID need not belong
            // to a registered player.
            Assert.Equal(ids, CallJson(r => BlacklistRequest(_client, r, ids, ids.Length, Password))["Blacklist"].Values<string>());
            Assert.Empty(CallJson(r => UnBlacklistRequest(_client, r, ids, ids.Length, Password))["Blacklist"]);
        }

        [Fact]
        public void KickPlayerTakesThePlayerOffHisTeam()
        {
            string[] ids = { "76561198000000001" };

            Assert.Equal(ids, CallJson(r => KickPlayerRequest(_client, r, ids, ids.Length, Password))["Kicked"].Values<string>());
            // Kicking removes the player from both team lists and the registered list, so a later
            // PlayerSync shows team one with one player left.
            Assert.Equal(new[] { "76561198000000002" }, CallJson(r => PlayerSyncRequest(_client, r, Password))["teamOne"].Values<string>());
        }

        [Fact]
        public void KickAllEmptiesTheTeams()
        {
            CallJson(r => DisconnectAllRequest(_client, r, Password));

            var players = JsonConvert.DeserializeObject<RConPlayerSyncResult>(Call(r => PlayerSyncRequest(_client, r, Password)));
            // With every player gone, ToText still writes all three headings, each followed by no
            // names.
            Assert.Equal("TeamOne: \nTeamTwo: \nRegistered Players: \n", players.ToText());
        }

        [Fact]
        public void LoadNextGameMovesToTheNextMap()
        {
            // Maps are cycled in order, so one LoadNextGame moves from Hill to Harbour, and the
            // following GameSync confirms the server kept the change.
            Assert.Equal("Harbour", (string)CallJson(r => LoadNextGameRequest(_client, r, Password))["Map"]);
            Assert.Equal("Harbour", (string)CallJson(r => GameSyncRequest(_client, r, Password))["Map"]);
        }

        [Fact]
        public void RestartGameResetsTheScores()
        {
            CallJson(r => RestartGameRequest(_client, r, Password));

            // Only Score is checked here, though the restart also zeroes Kills, Deaths and
            // TokensEarnedThisRound.
            Assert.All(CallJson(r => GameSyncRequest(_client, r, Password))["Teams"], team => Assert.Equal(0, (int)team["Score"]));
        }

        [Fact]
        public void StateChangeSetsTheGameState()
        {
            Assert.Equal("Warmup", (string)CallJson(r => StateChangeRequest(_client, r, "Warmup", Password))["GameState"]);
        }

        [Fact]
        public void AnnounceReachesTheChat()
        {
            CallJson(r => AnnounceRequest(_client, r, "Round ends soon", Password));

            // The chat list starts empty and the server adds a tag in front of announcements, so
            // this single entry is the announcement.
            Assert.Equal(new[] { "[Announcement] Round ends soon" }, CallJson(r => SyncChat(_client, r, Password))["Chat Messages"].Values<string>());
        }

        [Fact]
        public void ListGetAndDeleteALogFile()
        {
            Assert.Contains("server.log", CallJson(r => ListLogFilesRequest(_client, r, Password))["Files"].Values<string>());
            Assert.StartsWith("Server started", (string)CallJson(r => GetLogFileRequest(_client, r, "server.log", Password))["Text"]);
            Assert.Equal("server.log", (string)CallJson(r => DeleteLogFileRequest(_client, r, "server.log", Password))["Deleted"]);
            Assert.DoesNotContain("server.log", CallJson(r => ListLogFilesRequest(_client, r, Password))["Files"].Values<string>());
            // After the delete, GetLogFile for the same name gives an object with an Error key
            // instead of Text.
            Assert.NotNull(CallJson(r => GetLogFileRequest(_client, r, "server.log", Password))["Error"]);
        }

        [Fact]
        public void ModListNamesTheMods()
        {
            Assert.Equal(new[] { "BetterMaps", "ExtraSkins" }, CallJson(r => ModListRequest(_client, r, Password))["Mods"].Select(m => (string)m["Name"]));
        }

        [Fact]
        public void RawRequestSendsTheJsonAsTyped()
        {
            // The JSON text is passed unchanged as the request body. GameSync is used because its
            // Map field is easy to check.
            Assert.Equal("Hill", (string)CallJson(r => RawRequest(_client, "{\"Request\": \"GameSync\"}", r, Password))["Map"]);
        }

        [Fact]
        public void GetConfigThenSendAChange()
        {
            JToken items = CallJson(r => GetConfigRequest(_client, r, Password))["config_items"]["items"];
            Assert.Equal("64", (string)items.Single(i => (string)i["name"] == "MaxPlayers")["value"]);

            // ToJsonString writes the key Name with a capital letter, which is the key the
            // server's ConfigSync matches on, and value in lower case, which is the field it
            // copies.
            string[] changes = { new JsonConfigItem { Name = "MaxPlayers", Value = "32", Type = "int" }.ToJsonString() };
            items = CallJson(r => ConfigSyncRequest(_client, r, changes, changes.Length, Password))["config_items"]["items"];

            // The change updates the existing item in place rather than adding a new one, so the
            // count stays at three.
            Assert.Equal(3, items.Count());
            Assert.Equal("32", (string)items.Single(i => (string)i["name"] == "MaxPlayers")["value"]);
        }

        [Fact]
        public void ServerChatThenChatPoll()
        {
            CallJson(r => ServerChat(_client, "gg", r, Password));

            Assert.Equal(new[] { "[Server] gg" }, CallJson(r => SyncChat(_client, r, Password))["Chat Messages"].Values<string>());
        }

        [Fact]
        public void LiveLogPollListsTheEvents()
        {
            CallJson(r => LoadNextGameRequest(_client, r, Password));

            // The server returns its whole event list whatever index is given, so the single event
            // is the map load. EndsWith skips the HH:mm:ss time stamp in front of it.
            JToken events = CallJson(r => LiveLogRequest(_client, 0, r, Password))["Log Events"];
            Assert.EndsWith("Loaded map Harbour", (string)events.Single());
        }

        [Fact]
        public void FailedRequestsGiveAnEmptyReply()
        {
            StringBuilder response = new StringBuilder(ServerWindow.MAXBUFFERSIZE);
            // A wrong password makes the server close the connection without a reply. The test
            // expects a size of 0 and an empty buffer.
            Assert.Equal(0, GameSyncRequest(_client, response, "wrong"));
            Assert.Equal("", response.ToString());

            // Starting and then stopping a listener yields a port that is most likely closed.
            // PingServer then meets a refused connection, and the test expects it to return 0
            // rather than throw.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            response = new StringBuilder(ServerWindow.MAXBUFFERSIZE);
            Assert.Equal(0, PingServer(MakeClient("127.0.0.1:" + closedPort), response));
            Assert.Equal("", response.ToString());
        }

        [Fact]
        public void TextArrivesIntactAndLongRepliesAreCut()
        {
            // Quotes, a backslash and a newline check that the message is escaped into the JSON
            // and comes back exactly as sent.
            string text = "say \"hi\" \\ then\nleave";
            Assert.Equal(text, (string)CallJson(r => ServerChat(_client, text, r, Password))["Sent"]);

            // The reply holds all 20000 characters plus the JSON around them, and the test expects
            // the returned size, and so the text, to be cut to 14999 characters.
            string reply = Call(r => AnnounceRequest(_client, r, new string('x', 20000), Password));
            Assert.Equal(14999, reply.Length);
        }
    }
}
