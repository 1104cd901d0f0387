// A stand-in for the game's dedicated server; the real server is not part of this repository.
// It answers RConTool's requests over RConBackend's wire format (the RCon password on the first
// line, then one JSON object; one JSON object back) from a small game state kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public class Team
    {
        public string Name { get; set; }
        public int Score { get; set; }
        public string Nation { get; set; }
        public int WinStreak { get; set; }
        public int LoseStreak { get; set; }
        public int Kills { get; set; }
        public int Deaths { get; set; }
        public int Tokens { get; set; }
        public int TokensEarnedThisRound { get; set; }
        public int NumTeamMembers { get; set; }
    }

    public class GameServer
    {
        private readonly string _password;
        private TcpListener _listener;

        private readonly string[] _maps = { "Hill", "Harbour", "Forest" };
        private int _mapIndex;
        private string _gameState = "Playing";
        private readonly List<string> _teamOne = new List<string> { "76561198000000001", "76561198000000002" };
        private readonly List<string> _teamTwo = new List<string> { "76561198000000003", "76561198000000004" };
        private readonly List<string> _registeredPlayers = new List<string> { "76561198000000001", "76561198000000002", "76561198000000003", "76561198000000004", "76561198000000005" };
        private readonly List<Team> _teams = new List<Team>
        {
            new Team { Name = "Attackers", Nation = "FR", Score = 120, Kills = 14, Deaths = 9, Tokens = 5, TokensEarnedThisRound = 2, WinStreak = 1 },
            new Team { Name = "Defenders", Nation = "GB", Score = 95, Kills = 9, Deaths = 14, Tokens = 3, TokensEarnedThisRound = 1, LoseStreak = 1 }
        };
        private readonly List<string> _blacklist = new List<string>();
        private readonly SortedDictionary<string, string> _logFiles = new SortedDictionary<string, string>
        {
            { "server.log", "Server started\nMap Hill loaded\n" },
            { "admin.log", "RCon enabled\n" },
            { "chat.log", "76561198000000001: hello\n" }
        };
        private readonly JArray _mods = JArray.Parse("[{\"Name\":\"BetterMaps\",\"Version\":\"1.2\"},{\"Name\":\"ExtraSkins\",\"Version\":\"0.9\"}]");
        private readonly JArray _configItems = JArray.Parse("[{\"name\":\"ServerName\",\"value\":\"Stand-in Server\",\"type\":\"string\"},{\"name\":\"MaxPlayers\",\"value\":\"64\",\"type\":\"int\"},{\"name\":\"FriendlyFire\",\"value\":\"false\",\"type\":\"bool\"}]");
        private readonly List<string> _chatMessages = new List<string>();
        private readonly List<string> _logEvents = new List<string>();

        public GameServer(string password)
        {
            _password = password;
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 27015;
            string password = args.Length > 1 ? args[1] : "password";
            port = new GameServer(password).Start(port);
            Console.WriteLine("Stand-in game server listening on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 (port 0 takes a free one) and serves requests one at a time on a
        /// background thread. Returns the port.
        /// </summary>
        public int Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                using (client)
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        MemoryStream received = new MemoryStream();
                        stream.CopyTo(received);
                        string reply = Answer(Encoding.UTF8.GetString(received.ToArray()));
                        if (reply != null)
                        {
                            byte[] bytes = Encoding.UTF8.GetBytes(reply);
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The reply to one request, or null to close without a reply (a wrong password).
        /// </summary>
        private string Answer(string message)
        {
            int newline = message.IndexOf('\n');
            string password = newline < 0 ? message : message.Substring(0, newline);
            JObject request;
            try
            {
                request = JObject.Parse(newline < 0 ? "" : message.Substring(newline + 1));
            }
            catch (Exception)
            {
                request = null;
            }
            string name = (string)request?["Request"];
            if (name == "Ping")
            {
                return new JObject { ["Name"] = ConfigValue("ServerName"), ["Map"] = _maps[_mapIndex] }.ToString();
            }
            if (password != _password)
            {
                return null;
            }
            if (request == null)
            {
                return Error("Invalid JSON").ToString();
            }
            JObject reply = Handle(name, request);
            return (reply ?? Error("Unknown request: " + name)).ToString();
        }

        private JObject Handle(string name, JObject request)
        {
            List<string> ids = request["PlayerIDs"]?.Values<string>().ToList() ?? new List<string>();
            string logFileName = (string)request["LogFileName"];
            switch (name)
            {
                case "GameSync":
                    _teams[0].NumTeamMembers = _teamOne.Count;
                    _teams[1].NumTeamMembers = _teamTwo.Count;
                    return new JObject { ["Map"] = _maps[_mapIndex], ["Mode_Short"] = "CQ", ["Mode_Long"] = "Conquest", ["SteamLobbyId"] = "109775241000000001", ["GameState"] = _gameState, ["Teams"] = JArray.FromObject(_teams) };
                case "PlayerSync":
                    return new JObject { ["teamOne"] = new JArray(_teamOne), ["teamTwo"] = new JArray(_teamTwo), ["registeredPlayers"] = new JArray(_registeredPlayers) };
                case "Blacklist":
                    _blacklist.AddRange(ids.Where(id => !_blacklist.Contains(id)));
                    Log("Blacklisted " + string.Join(", ", ids));
                    return new JObject { ["Blacklisted"] = new JArray(ids), ["Blacklist"] = new JArray(_blacklist) };
                case "UnBlacklist":
                    _blacklist.RemoveAll(ids.Contains);
                    Log("Unblacklisted " + string.Join(", ", ids));
                    return new JObject { ["UnBlacklisted"] = new JArray(ids), ["Blacklist"] = new JArray(_blacklist) };
                case "KickPlayer":
                    List<string> kicked = _registeredPlayers.Where(ids.Contains).ToList();
                    Disconnect(kicked);
                    Log("Kicked " + string.Join(", ", kicked));
                    return new JObject { ["Kicked"] = new JArray(kicked) };
                case "DisconnectAll":
                    List<string> everyone = _registeredPlayers.ToList();
                    Disconnect(everyone);
                    Log("Disconnected all players");
                    return new JObject { ["Disconnected"] = new JArray(everyone) };
                case "LoadNextGame":
                    _mapIndex = (_mapIndex + 1) % _maps.Length;
                    Log("Loaded map " + _maps[_mapIndex]);
                    return new JObject { ["Map"] = _maps[_mapIndex] };
                case "RestartGame":
                    foreach (Team team in _teams)
                    {
                        team.Score = team.Kills = team.Deaths = team.TokensEarnedThisRound = 0;
                    }
                    Log("Restarted the game on " + _maps[_mapIndex]);
                    return new JObject { ["Restarted"] = _maps[_mapIndex] };
                case "StateChange":
                    _gameState = (string)request["NewState"];
                    Log("Game state changed to " + _gameState);
                    return new JObject { ["GameState"] = _gameState };
                case "Announce":
                    _chatMessages.Add("[Announcement] " + (string)request["Announcement"]);
                    Log("Announced " + (string)request["Announcement"]);
                    return new JObject { ["Announced"] = request["Announcement"] };
                case "ServerChat":
                    _chatMessages.Add("[Server] " + (string)request["Message"]);
                    Log("Server chat " + (string)request["Message"]);
                    return new JObject { ["Sent"] = request["Message"] };
                case "ListLogFiles":
                    return new JObject { ["Files"] = new JArray(_logFiles.Keys) };
                case "GetLogFile":
                    return logFileName != null && _logFiles.ContainsKey(logFileName)
                        ? new JObject { ["LogFileName"] = logFileName, ["Text"] = _logFiles[logFileName] }
                        : Error("No log file named " + logFileName);
                case "DeleteLogFile":
                    if (logFileName == null || !_logFiles.Remove(logFileName))
                    {
                        return Error("No log file named " + logFileName);
                    }
                    Log("Deleted log file " + logFileName);
                    return new JObject { ["Deleted"] = logFileName };
                case "ModList":
                    return new JObject { ["Mods"] = _mods };
                case "ConfigSync":
                    foreach (JToken change in request["ConfigChanges"] ?? new JArray())
                    {
                        JToken item = _configItems.FirstOrDefault(i => (string)i["name"] == (string)change["Name"]);
                        if (item != null)
                        {
                            item["value"] = change["value"];
                            Log("Config " + item["name"] + " set to " + item["value"]);
                        }
                    }
                    return Config();
                case "GetConfig":
                    return Config();
                case "SyncChat":
                    return new JObject { ["Chat Messages"] = new JArray(_chatMessages) };
                case "LiveLog":
                    return new JObject { ["Log Events"] = new JArray(_logEvents) };
                default:
                    return null;
            }
        }

        private void Disconnect(List<string> ids)
        {
            _teamOne.RemoveAll(ids.Contains);
            _teamTwo.RemoveAll(ids.Contains);
            _registeredPlayers.RemoveAll(ids.Contains);
        }

        private void Log(string logEvent)
        {
            _logEvents.Add(DateTime.Now.ToString("HH:mm:ss") + " " + logEvent);
        }

        private string ConfigValue(string name)
        {
            return (string)_configItems.First(i => (string)i["name"] == name)["value"];
        }

        private JObject Config()
        {
            return new JObject { ["config_items"] = new JObject { ["items"] = _configItems } };
        }

        private static JObject Error(string message)
        {
            return new JObject { ["Error"] = message };
        }
    }
}
