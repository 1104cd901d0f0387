/*
 * Declares the entry points of the native RConBackend.dll so the tests can call them directly.
 * Each request function takes the handle from MakeClient and writes the reply into the caller's
 * StringBuilder. It returns an int that the tests treat as the reply length, with 0 when the
 * request fails. Strings are marshalled as ANSI with the cdecl convention, so characters outside
 * the system code page do not arrive as typed. A mismatch in parameter order or types with the
 * native exports is not detected by these declarations and corrupts the call at run time.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RConTool.Tests
{
    /// <summary>
    /// ServerWindow's DllImport declarations, which the tests cannot reach through the window class.
    /// </summary>
    internal static class RConBackend
    {
        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr MakeClient(string endPoint);

        /// <summary>
        /// ResponseString is marshalled as a writable buffer sized by its capacity, so callers must
        /// set the capacity before the call.
        /// </summary>
        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PlayerSyncRequest(IntPtr client, StringBuilder ResponseString, string password);

        /// <summary>
        /// Unlike most functions here, the JSON text comes before the response buffer.
        /// </summary>
        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RawRequest(IntPtr client, string jsonRequest, StringBuilder ResponseString, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GameSyncRequest(IntPtr client, StringBuilder ResponseString, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AnnounceRequest(IntPtr client, StringBuilder ResponseString, string announcement, string password);

        /// <summary>
        /// PlayerIDList is marshalled as an array of ANSI string pointers, and the tests pass its
        /// length as numIDs.
        /// </summary>
        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int BlacklistRequest(IntPtr client, StringBuilder ResponseString, string[] PlayerIDList, int numIDs, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int UnBlacklistRequest(IntPtr client, StringBuilder ResponseString, string[] PlayerIDList, int numIDs, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DisconnectAllRequest(IntPtr client, StringBuilder ResponseString, string password);

        /// <summary>
        /// Takes the same ID list and count pair as BlacklistRequest and UnBlacklistRequest.
        /// </summary>
        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int KickPlayerRequest(IntPtr client, StringBuilder ResponseString, string[] PlayerIDList, int numIDs, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int LoadNextGameRequest(IntPtr client, StringBuilder ResponseString, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RestartGameRequest(IntPtr client, StringBuilder ResponseString, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int StateChangeRequest(IntPtr client, StringBuilder ResponseString, string newState, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ListLogFilesRequest(IntPtr client, StringBuilder ResponseString, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetLogFileRequest(IntPtr client, StringBuilder ResponseString, string logFileName, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeleteLogFileRequest(IntPtr client, StringBuilder ResponseString, string logFileName, string password);

        /// <summary>
        /// Each element of jsonConfigChanges is one config item already written as JSON, in the
        /// form JsonConfigItem.ToJsonString gives, and numItems is their count.
        /// </summary>
        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ConfigSyncRequest(IntPtr client, StringBuilder ResponseString, string[] jsonConfigChanges, int numItems, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetConfigRequest(IntPtr client, StringBuilder ResponseString, string password);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ModListRequest(IntPtr client, StringBuilder ResponseString, string password);

        /// <summary>
        /// This is the only request without a password argument.
        /// </summary>
        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PingServer(IntPtr client, StringBuilder ResponseString);

        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SyncChat(IntPtr client, StringBuilder ResponseString, string RConPassword);

        /// <summary>
        /// Like RawRequest, the message text comes before the response buffer.
        /// </summary>
        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ServerChat(IntPtr client, string message, StringBuilder ResponseString, string RConPassword);

        /// <summary>
        /// messageIndex comes before the response buffer, and the tests pass 0.
        /// </summary>
        [DllImport("RConBackend.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int LiveLogRequest(IntPtr client, int messageIndex, StringBuilder ResponseString, string RConPassword);
    }
}
