/*
 * Drives a remote-control server from a WPF window through native functions exported by
 * RConBackend.dll. The constructor creates a native client handle for the server's IP and port,
 * pings it, and sets Connected only if the reply parses as a JSON object. Most button handlers
 * follow one pattern. Each allocates a StringBuilder of MAXBUFFERSIZE, calls a native request with
 * Client and the password, cuts the returned character count out of the buffer, and shows it,
 * usually flattened by PrettifyJson. Config edits are queued against the last synced values and
 * sent in one batch. A DispatcherTimer polls live logs or chat while the live tab is selected.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RConTool
{
    /// <summary>
    /// Interaction logic for ServerWindow.xaml
    /// </summary>
    public partial class ServerWindow : Window
    {
        /// <summary>
        /// Returns the native handle that every other import below takes as its first argument; the
        /// constructor calls it once and keeps the result in Client.
        /// </summary>
        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr MakeClient(string endPoint);

        /// <summary>
        /// Each request fills the StringBuilder it is given and returns an int that callers use as
        /// the length of the reply inside that buffer, so the builder's capacity is the room the
        /// native side has to write into.
        /// </summary>
        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int PlayerSyncRequest(IntPtr client, StringBuilder ResponseString, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int RawRequest(IntPtr client, string jsonRequest, StringBuilder ResponseString, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int GameSyncRequest(IntPtr client, StringBuilder ResponseString, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int AnnounceRequest(IntPtr client, StringBuilder ResponseString, string announcement, string password);

        /// <summary>
        /// The string array is marshalled as ANSI strings and numIDs gives how many entries the
        /// native side reads; callers pass the array's own length.
        /// </summary>
        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int BlacklistRequest(IntPtr client, StringBuilder ResponseString, string[] PlayerIDList, int numIDs, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int UnBlacklistRequest(IntPtr client, StringBuilder ResponseString, string[] PlayerIDList, int numIDs, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int DisconnectAllRequest(IntPtr client, StringBuilder ResponseString, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int KickPlayerRequest(IntPtr client, StringBuilder ResponseString, string[] PlayerIDList, int numIDs, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int LoadNextGameRequest(IntPtr client, StringBuilder ResponseString, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int RestartGameRequest(IntPtr client, StringBuilder ResponseString, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int StateChangeRequest(IntPtr client, StringBuilder ResponseString, string newState, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int ListLogFilesRequest(IntPtr client, StringBuilder ResponseString, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int GetLogFileRequest(IntPtr client, StringBuilder ResponseString, string logFileName, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int DeleteLogFileRequest(IntPtr client, StringBuilder ResponseString, string logFileName, string password);

        /// <summary>
        /// Takes one JSON string per queued change plus the number of strings;
        /// SendChangesButton_Click builds this array from _configChangesList.
        /// </summary>
        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int ConfigSyncRequest(IntPtr client, StringBuilder ResponseString, string[] jsonConfigChanges, int numItems, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int GetConfigRequest(IntPtr client, StringBuilder ResponseString, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int ModListRequest(IntPtr client, StringBuilder ResponseString, string password);

        /// <summary>
        /// The only request sent without the password; the constructor uses it to decide Connected.
        /// </summary>
        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int PingServer(IntPtr client, StringBuilder ResponseString);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int SyncChat(IntPtr client, StringBuilder ResponseString, string RConPassword);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int ServerChat(IntPtr client, string message, StringBuilder ResponseString, string RConPassword);

        /// <summary>
        /// messageIndex is supplied by PollLogs as the number of log entries already shown in
        /// LogBox.
        /// </summary>
        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int LiveLogRequest(IntPtr client, int messageIndex, StringBuilder ResponseString, string RConPassword);

        /// <summary>
        /// Native handle set once in the constructor and passed unchanged to every request; the
        /// window never replaces it.
        /// </summary>
        private IntPtr Client;
        /// <summary>
        /// Capacity in characters of every response buffer; a reply count larger than what ends up
        /// in the buffer makes the Substring calls throw.
        /// </summary>
        public const int MAXBUFFERSIZE = 15000;
        private string _rConPassword;
        private IPAddress _iPAddress;
        private ushort _port;
        private MainWindow _parentWindow;
        /// <summary>
        /// Changes queued by AddChangeButton_Click, at most 40 and at most one per name, sent and
        /// cleared by SendChangesButton_Click.
        /// </summary>
        private List<JsonConfigItem> _configChangesList = new List<JsonConfigItem>();
        /// <summary>
        /// Config from the most recent successful SetConfigItems; null until the first sync, and
        /// the lookups by selected name read from it.
        /// </summary>
        private List<JsonConfigItem> _configList;

        public IPAddress IPAddress
        {
            get => _iPAddress;
            set => _iPAddress = value;
        }
        public string RConPassword
        {
            get => _rConPassword;
            set => _rConPassword = value;
        }
        private MainWindow ParentWindow
        {
            get => _parentWindow;
            set => _parentWindow = value;
        }
        public ushort Port
        {
            get => _port;
            set => _port = value;
        }

        public bool Connected { get; set; }
        private StringBuilder ConfigList { get; set; }

        /// <summary>
        /// Created in the constructor but not started there; TabControl_SelectionChanged starts and
        /// stops it, and LiveSubTab_SelectionChanged sets its interval.
        /// </summary>
        public System.Windows.Threading.DispatcherTimer DisTimer { get; set; }

        /// <summary>
        /// Cleared at the start of PollMessages and PollLogs and set again when they finish; both
        /// poll entry points skip work while it is false.
        /// </summary>
        public bool ReadyToPoll { get; set; }

        /// <summary>
        /// Sets the properties before GetEndpoint is called, because the endpoint string is built
        /// from IPAddress and Port.
        /// </summary>
        public ServerWindow(IPAddress iPAddress, ushort port, string rConPassword, MainWindow parentWindow)
        {
            InitializeComponent();
            ParentWindow = parentWindow;
            IPAddress = iPAddress;
            Port = port;
            RConPassword = rConPassword;

            ServerAddressLabel.Content = IPAddress;

            Client = MakeClient(GetEndpoint());
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            int SizeOfResponse = 0;
            string jsonResponse = "";
            // Catches failures of the native call as well as of Substring, which throws if the
            // returned count is negative or longer than the text in the buffer; the checks below
            // then decide Connected.
            try
            {
                SizeOfResponse = PingServer(Client, ResponseMessage);
                jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error Occurred!");
                Connected = false;
            }

            // A zero or negative count goes to the else branch; a positive count counts as
            // connected only if it parses as a JSON object, and the parsed result is discarded.
            if (SizeOfResponse > 0)
            {
                try
                {
                    JObject.Parse(jsonResponse);
                    Connected = true;
                }
                catch
                {
                    MessageBox.Show("Invalid server or server down", "Error Occurred");
                    Connected = false;
                }
            }
            else
            {
                MessageBox.Show("Invalid server or server down", "Error Occurred");
                Connected = false;
            }

            // The timer is built whether or not the ping succeeded; its first interval of 5
            // seconds matches the one LiveSubTab_SelectionChanged sets for the log sub-tab.
            DisTimer = new System.Windows.Threading.DispatcherTimer();
            DisTimer.Tick += new EventHandler(DispatcherTimer_Tick);
            DisTimer.Interval = new TimeSpan(0, 0, 5);
            ReadyToPoll = true;
        }

        /// <summary>
        /// Removes the window from the parent's list and unhooks the tick handler so no poll runs
        /// against a closed window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _parentWindow.WindowList.Remove(this);
            DisTimer.Stop();
            DisTimer.Tick -= DispatcherTimer_Tick;
            base.OnClosed(e);
        }

        /// <summary>
        /// Gives "address:port" from IPAddress.ToString and the port number, the form passed to
        /// MakeClient.
        /// </summary>
        private string GetEndpoint()
        {
            return IPAddress.ToString() + ":" + Port.ToString();
        }

        /// <summary>
        /// Substring trims the buffer to the count the native call returned; if that count is out
        /// of range the ArgumentOutOfRangeException leaves this handler, as in the other handlers
        /// using the same pattern.
        /// </summary>
        private void GameSyncButton_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            int SizeOfResponse = GameSyncRequest(Client, ResponseMessage, RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);

            ServerResponseBox.Text = PrettifyJson(jsonResponse);
        }

        /// <summary>
        /// Indents the JSON object and then strips braces, brackets, commas and double quotes,
        /// leaving indented "key: value" lines. Example: {"a":1,"b":[2,3]} becomes "a: 1", "  b: ",
        /// "    2", "    3" after Trim. The characters are also removed from inside string values,
        /// so "x, y" shows as x y. Input that is not a JSON object, such as an array or plain text,
        /// is returned unchanged.
        /// </summary>
        private string PrettifyJson(string jsonString)
        {
            try
            {
                return JObject.Parse(jsonString).ToString(Newtonsoft.Json.Formatting.Indented).Replace("{", "").Replace("}", "").Replace(",", "").Replace("\"", "").Replace("[", "").Replace("]", "").Trim();
            }
            catch
            {
                return jsonString;
            }
        }

        /// <summary>
        /// Shows the player list reply flattened by PrettifyJson.
        /// </summary>
        private void PlayerSyncButton_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            int SizeOfResponse = PlayerSyncRequest(Client, ResponseMessage, RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            ServerResponseBox.Text = PrettifyJson(jsonResponse);
        }

        /// <summary>
        /// Sends exactly one ID, the PlayerIDBox text as typed, as a one-element array with count
        /// 1.
        /// </summary>
        private void BlacklistPlayerButton_Click(object sender, RoutedEventArgs e)
        {
            string[] list = { PlayerIDBox.Text };
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            int SizeOfResponse = BlacklistRequest(Client, ResponseMessage, list, list.Length, RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            ServerResponseBox.Text = PrettifyJson(jsonResponse);
        }

        /// <summary>
        /// Same single-ID shape as the blacklist handler, sent to the unblacklist request.
        /// </summary>
        private void UnBlacklistPlayerButton_Click(object sender, RoutedEventArgs e)
        {
            string[] list = { PlayerIDBox.Text };
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            int SizeOfResponse = UnBlacklistRequest(Client, ResponseMessage, list, list.Length, RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            ServerResponseBox.Text = PrettifyJson(jsonResponse);
        }

        /// <summary>
        /// The announcement text goes to the native call as typed, with no local checks.
        /// </summary>
        private void AnnounceButton_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            string announcement = AnnounceBox.Text;
            int SizeOfResponse = AnnounceRequest(Client, ResponseMessage, announcement, RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            ServerResponseBox.Text = PrettifyJson(jsonResponse);
        }

        /// <summary>
        /// Needs no player ID; the reply replaces ServerResponseBox.
        /// </summary>
        private void KickAllButton_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            int SizeOfResponse = DisconnectAllRequest(Client, ResponseMessage, RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            ServerResponseBox.Text = PrettifyJson(jsonResponse);
        }

        /// <summary>
        /// Uses the same one-ID array as the blacklist handlers, taken from the shared PlayerIDBox.
        /// </summary>
        private void KickPlayerButton_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            string[] list = { PlayerIDBox.Text };
            int SizeOfResponse = KickPlayerRequest(Client, ResponseMessage, list, list.Length, RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            ServerResponseBox.Text = PrettifyJson(jsonResponse);
        }

        /// <summary>
        /// Sends only the password; the reply is shown flattened.
        /// </summary>
        private void LoadNextGameButton_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            int SizeOfResponse = LoadNextGameRequest(Client, ResponseMessage, RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            ServerResponseBox.Text = PrettifyJson(jsonResponse);
        }

        /// <summary>
        /// Sends only the password; the reply is shown flattened.
        /// </summary>
        private void RestartGameButton_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            int SizeOfResponse = RestartGameRequest(Client, ResponseMessage, RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            ServerResponseBox.Text = PrettifyJson(jsonResponse);
        }

        /// <summary>
        /// The new state is the ChangeGameStateBox text as typed; the handler does not check it.
        /// </summary>
        private void ChangeGameStateButton_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            int SizeOfResponse = StateChangeRequest(Client, ResponseMessage, ChangeGameStateBox.Text, RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            ServerResponseBox.Text = PrettifyJson(jsonResponse);
        }

        /// <summary>
        /// Shows no reply text; SetConfigItems turns the reply into _configList and combo box
        /// entries, or shows an error box if its shape is wrong.
        /// </summary>
        private void SyncConfigButton_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            int SizeOfResponse = GetConfigRequest(Client, ResponseMessage, RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            SetConfigItems(jsonResponse);
        }

        /// <summary>
        /// Checks locally that the request parses as a JSON object before sending. Arrays, plain
        /// values or invalid text stop here with a message, and nothing is sent.
        /// </summary>
        private void SendRawRequestButton_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);

            try
            {
                JObject.Parse(RequestBox.Text);
            }
            catch
            {
                MessageBox.Show("Invalid Json, please correct errors", "Error Occurred!");
                return;
            }

            int SizeOfResponse = RawRequest(Client, RequestBox.Text, ResponseMessage, RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            // The raw reply is shown as received, not passed through PrettifyJson.
            ResponseBox.Text = jsonResponse;
        }

        /// <summary>
        /// Expects a reply object with a "Files" array and lists each entry as text.
        /// </summary>
        private void ListLogFilesButton_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            int SizeOfResponse = ListLogFilesRequest(Client, ResponseMessage, RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            // Cleared before parsing, so a bad reply leaves the list empty. A missing "Files" key
            // makes Count throw on null, and the catch below reports it.
            LogFileListBox.Items.Clear();
            try
            {
                var JSONOBJECT = JObject.Parse(jsonResponse);
                for (int i = 0; i < JSONOBJECT["Files"].Count(); ++i)
                {
                    LogFileListBox.Items.Add(JSONOBJECT["Files"][i].ToString());
                }
            }
            catch
            {
                MessageBox.Show("Error parsing server response", "Error Occurred!");
            }
        }

        /// <summary>
        /// The file name comes from LogFileNameBox, which a click in LogFileListBox fills.
        /// </summary>
        private void GetLogFileButton_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            int SizeOfResponse = GetLogFileRequest(Client, ResponseMessage, LogFileNameBox.Text, RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            LogResultBox.Text = PrettifyJson(jsonResponse);
        }

        private void DeleteLogFileButton_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            // The returned count is ignored here, and the whole buffer text as marshalled back is
            // shown instead of a cut-out, unformatted.
            DeleteLogFileRequest(Client, ResponseMessage, LogFileNameBox.Text, RConPassword);
            LogResultBox.Text = ResponseMessage.ToString();
        }

        /// <summary>
        /// Copies the clicked entry into LogFileNameBox; a click with no selection or on an empty
        /// entry leaves the box as it is.
        /// </summary>
        private void LogFileListBox_Click(object sender, MouseButtonEventArgs e)
        {
            if (LogFileListBox.SelectedItem != null && LogFileListBox.SelectedItem.ToString() != "")
            {
                LogFileNameBox.Text = LogFileListBox.SelectedItem.ToString();
            }
        }

        /// <summary>
        /// The mod list reply is shown flattened by PrettifyJson.
        /// </summary>
        private void GetModListButton_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            int SizeOfResponse = ModListRequest(Client, ResponseMessage, RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            ModsResultBox.Text = PrettifyJson(jsonResponse);
        }

        private void ConfigComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Runs on selection changes and also directly from SendChangesButton_Click with null
            // arguments. With no item selected there is nothing to look up. The shown value comes
            // from _configList, i.e. the last synced values.
            if (ConfigComboBox.SelectedValue != null)
            {
                NewConfigValueBox.Clear();
                // Find returns null when the selected name is missing from the latest sync, and
                // reading Value then throws. ConfigComboBox keeps names from earlier syncs while
                // _configList is rebuilt each time.
                CurrentConfigValueBox.Text = _configList.Find(x => x.Name == ConfigComboBox.SelectedValue.ToString()).Value;
            }
        }

        /// <summary>
        /// Sends every queued change in one request and treats the reply as a fresh config. The
        /// queue and its display are cleared whether or not the reply parses; with nothing queued,
        /// an empty array with count 0 is sent.
        /// </summary>
        private void SendChangesButton_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);

            List<string> JsonList = new List<string>();

            for (int i = 0; i < _configChangesList.Count; ++i)
            {
                JsonList.Add(_configChangesList[i].ToJsonString());
            }

            string[] jsonChanges = JsonList.ToArray();

            int SizeOfResponse = ConfigSyncRequest(Client, ResponseMessage, jsonChanges, jsonChanges.Count(), RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            ConfigChangesBox.Items.Clear();
            _configChangesList.Clear();
            // Rebuilds _configList from the reply before the next call re-reads the current value
            // of the selected item. This order makes CurrentConfigValueBox show post-change
            // values.
            SetConfigItems(jsonResponse);
            ConfigComboBox_SelectionChanged(null, null);
            NewConfigValueBox.Clear();
        }

        private void ConfigTabOpened(object sender, ContextMenuEventArgs e)
        {
        }

        /// <summary>
        /// Parses a config reply into _configList and adds each name not yet listed to
        /// ConfigComboBox, so the selection stays. Returns null, leaving _configList as it was, when
        /// the reply is not a JSON object holding config_items.items.
        /// </summary>
        private List<JsonConfigItem> SetConfigItems(string configList)
        {
            JObject jsonlist;
            int NumItems;
            try
            {
                jsonlist = JObject.Parse(configList);
                NumItems = jsonlist["config_items"]["items"].ToList().Count;
            }
            catch
            {
                MessageBox.Show("Invalid Json received from server", "Error Occurred!");
                return null;
            }

            // Each item must hold name, value and type, or the indexing below throws out of this
            // method. _configList is replaced only after a successful parse.
            _configList = new List<JsonConfigItem>();
            for (int i = 0; i < NumItems; ++i)
            {
                JsonConfigItem item = new JsonConfigItem() { Name = jsonlist["config_items"]["items"][i]["name"].ToString(), Value = jsonlist["config_items"]["items"][i]["value"].ToString(), Type = jsonlist["config_items"]["items"][i]["type"].ToString() };
                _configList.Add(item);
                // Keeps each name once in the combo box across repeated syncs; names are added but
                // never removed here.
                if (!ConfigComboBox.Items.Contains(item.Name))
                {
                    ConfigComboBox.Items.Add(item.Name);
                }
            }

            return _configList;
        }

        private void AddChangeButton_Click(object sender, RoutedEventArgs e)
        {
            // Caps a request at 40 queued changes; past that, nothing is queued until
            // SendChangesButton_Click clears the list.
            if (_configChangesList.Count < 40)
            {
                // With no item selected there is nothing to change.
                if (ConfigComboBox.SelectedValue == null)
                {
                    return;
                }
                // The new value is the raw text of NewConfigValueBox, and the type is copied from
                // the synced item of the same name, so the selected name must be present in
                // _configList.
                JsonConfigItem changedItem = new JsonConfigItem() { Name = ConfigComboBox.SelectedValue.ToString(), Value = NewConfigValueBox.Text, Type = _configList.Find(x => x.Name == ConfigComboBox.SelectedValue.ToString()).Type };

                // Queues at most one change per name. A repeat with the same value does nothing. A
                // different value replaces the queued change but adds another display line whose
                // old value is still the synced one. Example: from 10 to 20, then to 30, the box
                // shows "X : 10 ---> 20" and "X : 10 ---> 30" while only 30 is queued.
                JsonConfigItem existingChange = _configChangesList.Find(x => x.Name == changedItem.Name);
                if (existingChange == null)
                {
                    ConfigChangesBox.Items.Add(changedItem.Name + " : " + CurrentConfigValueBox.Text + " ---> " + changedItem.Value);
                    _configChangesList.Add(changedItem);
                }
                else if (existingChange != null && existingChange.Value != changedItem.Value)
                {
                    ConfigChangesBox.Items.Add(changedItem.Name + " : " + CurrentConfigValueBox.Text + " ---> " + changedItem.Value);
                    _configChangesList.Remove(existingChange);
                    _configChangesList.Add(changedItem);
                }
            }
            else
            {
                MessageBox.Show("Maximum Changes per Request Reached", "Error Occurred");
            }
        }

        /// <summary>
        /// Polls the selected live sub-tab on demand: index 0 reads logs with errors shown in a
        /// message box, index 1 reads chat, and any other index does nothing.
        /// </summary>
        private void PollMessagesButton_Click(object sender, RoutedEventArgs e)
        {
            if (ReadyToPoll)
            {
                switch (LiveSubTab.SelectedIndex)
                {
                    case 0:

                        try
                        {
                            PollLogs();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message, "Error Occurred!");
                        }
                        break;

                    case 1:
                        PollMessages();
                        break;
                }
            }
        }

        /// <summary>
        /// Runs the same dispatch on each timer interval while ReadyToPoll is set; PollLogs is
        /// called here without a surrounding try.
        /// </summary>
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (ReadyToPoll)
            {
                switch (LiveSubTab.SelectedIndex)
                {
                    case 0:

                        PollLogs();
                        break;

                    case 1:
                        PollMessages();

                        break;
                }
            }
        }

        /// <summary>
        /// Requests the chat list and rebuilds ChatBox from its "Chat Messages" array. A reply that
        /// does not parse as a JSON object restores ReadyToPoll and leaves the box unchanged.
        /// </summary>
        private void PollMessages()
        {
            ReadyToPoll = false;
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            int SizeOfResponse = SyncChat(Client, ResponseMessage, RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            JObject JSON;
            try
            {
                JSON = JObject.Parse(jsonResponse);
            }
            catch
            {
                ReadyToPoll = true;
                return;
            }

            // Rebuilds only when the message count differs from the number shown. Example: with 12
            // shown, a reply of 12 messages changes nothing even if their text differs, and a
            // reply of 13 clears the box and adds all 13. Items are added as JSON tokens.
            if (JSON != null && JSON.HasValues && JSON["Chat Messages"] != null && JSON["Chat Messages"].ToList().Count != ChatBox.Items.Count)
            {
                ChatBox.Items.Clear();
                for (int i = 0; i < JSON["Chat Messages"].ToList().Count; ++i)
                {
                    ChatBox.Items.Add(JSON["Chat Messages"][i]);
                }
            }
            ReadyToPoll = true;
        }

        /// <summary>
        /// Passes the count of entries already in LogBox as messageIndex, then rebuilds the box
        /// from the reply's "Log Events" array when its length differs from that count.
        /// </summary>
        private void PollLogs()
        {
            ReadyToPoll = false;
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            int SizeOfResponse = LiveLogRequest(Client, LogBox.Items.Count, ResponseMessage, RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            JObject JSON;

            try
            {
                JSON = JObject.Parse(jsonResponse);
            }
            catch
            {
                ReadyToPoll = true;
                return;
            }

            // The whole box is replaced, not appended to. Example: with 30 shown and a reply of 32
            // events, LogBox is cleared and refilled with those 32.
            if (JSON != null && JSON.HasValues && JSON["Log Events"] != null && JSON["Log Events"].ToList().Count != LogBox.Items.Count)
            {
                LogBox.Items.Clear();
                for (int i = 0; i < JSON["Log Events"].ToList().Count; ++i)
                {
                    LogBox.Items.Add(JSON["Log Events"][i]);
                }
            }
            ReadyToPoll = true;
        }

        /// <summary>
        /// The reply replaces the message typed into ServerChatBox, so the box shows the server's
        /// answer after sending.
        /// </summary>
        private void ServerChatButton_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder ResponseMessage = new StringBuilder(MAXBUFFERSIZE);
            int SizeOfResponse = ServerChat(Client, ServerChatBox.Text, ResponseMessage, RConPassword);
            string jsonResponse = ResponseMessage.ToString().Substring(0, SizeOfResponse);
            ServerChatBox.Text = PrettifyJson(jsonResponse);
        }

        /// <summary>
        /// Polling runs only while the tab at index 5 is selected; any other tab stops the timer.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TabController.SelectedIndex == 5)
            {
                DisTimer.Start();
            }
            else
            {
                DisTimer.Stop();
            }
        }

        /// <summary>
        /// Sub-tab 0 (logs) polls every 5 seconds; any other sub-tab, including chat at index 1,
        /// polls every 2 seconds.
        /// </summary>
        private void LiveSubTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LiveSubTab.SelectedIndex == 0)
            {
                DisTimer.Interval = new TimeSpan(0, 0, 5);
            }
            else
            {
                DisTimer.Interval = new TimeSpan(0, 0, 2);
            }
        }
    }
}
