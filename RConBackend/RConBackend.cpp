// RConBackend: the native library that ServerWindow calls to talk to the game's server.
// Each request opens a TCP connection to the client's endpoint, sends the RCon password on the
// first line (an empty line for the ping) and one JSON object, shuts down its sending side, then
// reads the whole reply into the caller's buffer.
#include <cstdio>
#include <cstring>
#include <string>

#ifdef _WIN32
#include <winsock2.h>
#include <ws2tcpip.h>
#define RCON_EXPORT extern "C" __declspec(dllexport)
#define RCON_CALL __cdecl
typedef SOCKET Socket;
#define SHUTDOWN_SEND SD_SEND
#else
#include <netdb.h>
#include <sys/socket.h>
#include <unistd.h>
#define RCON_EXPORT extern "C" __attribute__((visibility("default")))
#define RCON_CALL
typedef int Socket;
#define INVALID_SOCKET (-1)
#define SHUTDOWN_SEND SHUT_WR
#define closesocket close
#endif

namespace {

// ServerWindow.MAXBUFFERSIZE: the reply buffer's size, the NUL included.
const int MaxBufferSize = 15000;

struct Client {
    std::string host;
    std::string port;
};

Socket Connect(const Client* client)
{
#ifdef _WIN32
    static WSADATA wsaData;
    static int started = WSAStartup(MAKEWORD(2, 2), &wsaData);
    (void)started;
#endif
    addrinfo hints = {};
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    addrinfo* addresses = nullptr;
    if (getaddrinfo(client->host.c_str(), client->port.c_str(), &hints, &addresses) != 0)
        return INVALID_SOCKET;
    Socket sock = INVALID_SOCKET;
    for (addrinfo* a = addresses; a && sock == INVALID_SOCKET; a = a->ai_next) {
        sock = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
        if (sock != INVALID_SOCKET && connect(sock, a->ai_addr, (int)a->ai_addrlen) != 0) {
            closesocket(sock);
            sock = INVALID_SOCKET;
        }
    }
    freeaddrinfo(addresses);
    return sock;
}

// Sends one request and copies the reply, cut to fit, into response. Returns the reply's length,
// or 0 with "" when the server cannot be reached or closes without a reply.
int Exchange(void* client, char* response, const char* password, const std::string& json)
{
    std::string reply;
    Socket sock = Connect(static_cast<Client*>(client));
    if (sock != INVALID_SOCKET) {
        std::string request = std::string(password ? password : "") + "\n" + json;
        size_t sent = 0;
        while (sent < request.size()) {
            int n = send(sock, request.data() + sent, (int)(request.size() - sent), 0);
            if (n <= 0)
                break;
            sent += n;
        }
        shutdown(sock, SHUTDOWN_SEND);
        char chunk[4096];
        int n;
        while ((n = recv(sock, chunk, sizeof chunk, 0)) > 0)
            reply.append(chunk, n);
        closesocket(sock);
    }
    if (reply.size() > MaxBufferSize - 1)
        reply.resize(MaxBufferSize - 1);
    memcpy(response, reply.c_str(), reply.size() + 1);
    return (int)reply.size();
}

std::string Quote(const char* text)
{
    std::string out = "\"";
    for (const char* c = text ? text : ""; *c; ++c) {
        switch (*c) {
        case '"': out += "\\\""; break;
        case '\\': out += "\\\\"; break;
        case '\n': out += "\\n"; break;
        case '\r': out += "\\r"; break;
        case '\t': out += "\\t"; break;
        default:
            if ((unsigned char)*c < 0x20) {
                char escaped[8];
                snprintf(escaped, sizeof escaped, "\\u%04x", (unsigned char)*c);
                out += escaped;
            } else {
                out += *c;
            }
        }
    }
    return out + "\"";
}

// A JSON array of the given items, each inserted as it is (quote them first for strings).
std::string Array(const char** items, int count, bool quote)
{
    std::string out = "[";
    for (int i = 0; i < count; ++i)
        out += (i ? "," : "") + (quote ? Quote(items[i]) : std::string(items[i]));
    return out + "]";
}

int Request(void* client, char* response, const char* password, const char* name, const std::string& fields = "")
{
    return Exchange(client, response, password, "{\"Request\":\"" + std::string(name) + "\"" + fields + "}");
}

std::string Field(const char* name, const std::string& json)
{
    return ",\"" + std::string(name) + "\":" + json;
}

} // namespace

RCON_EXPORT void* RCON_CALL MakeClient(const char* endPoint)
{
    std::string endpoint = endPoint ? endPoint : "";
    size_t colon = endpoint.rfind(':');
    Client* client = new Client();
    client->host = endpoint.substr(0, colon);
    client->port = colon == std::string::npos ? "" : endpoint.substr(colon + 1);
    return client;
}

RCON_EXPORT int RCON_CALL PingServer(void* client, char* response)
{
    return Request(client, response, nullptr, "Ping");
}

RCON_EXPORT int RCON_CALL RawRequest(void* client, const char* jsonRequest, char* response, const char* password)
{
    return Exchange(client, response, password, jsonRequest ? jsonRequest : "");
}

RCON_EXPORT int RCON_CALL PlayerSyncRequest(void* client, char* response, const char* password)
{
    return Request(client, response, password, "PlayerSync");
}

RCON_EXPORT int RCON_CALL GameSyncRequest(void* client, char* response, const char* password)
{
    return Request(client, response, password, "GameSync");
}

RCON_EXPORT int RCON_CALL AnnounceRequest(void* client, char* response, const char* announcement, const char* password)
{
    return Request(client, response, password, "Announce", Field("Announcement", Quote(announcement)));
}

RCON_EXPORT int RCON_CALL BlacklistRequest(void* client, char* response, const char** playerIDs, int numIDs, const char* password)
{
    return Request(client, response, password, "Blacklist", Field("PlayerIDs", Array(playerIDs, numIDs, true)));
}

RCON_EXPORT int RCON_CALL UnBlacklistRequest(void* client, char* response, const char** playerIDs, int numIDs, const char* password)
{
    return Request(client, response, password, "UnBlacklist", Field("PlayerIDs", Array(playerIDs, numIDs, true)));
}

RCON_EXPORT int RCON_CALL DisconnectAllRequest(void* client, char* response, const char* password)
{
    return Request(client, response, password, "DisconnectAll");
}

RCON_EXPORT int RCON_CALL KickPlayerRequest(void* client, char* response, const char** playerIDs, int numIDs, const char* password)
{
    return Request(client, response, password, "KickPlayer", Field("PlayerIDs", Array(playerIDs, numIDs, true)));
}

RCON_EXPORT int RCON_CALL LoadNextGameRequest(void* client, char* response, const char* password)
{
    return Request(client, response, password, "LoadNextGame");
}

RCON_EXPORT int RCON_CALL RestartGameRequest(void* client, char* response, const char* password)
{
    return Request(client, response, password, "RestartGame");
}

RCON_EXPORT int RCON_CALL StateChangeRequest(void* client, char* response, const char* newState, const char* password)
{
    return Request(client, response, password, "StateChange", Field("NewState", Quote(newState)));
}

RCON_EXPORT int RCON_CALL ListLogFilesRequest(void* client, char* response, const char* password)
{
    return Request(client, response, password, "ListLogFiles");
}

RCON_EXPORT int RCON_CALL GetLogFileRequest(void* client, char* response, const char* logFileName, const char* password)
{
    return Request(client, response, password, "GetLogFile", Field("LogFileName", Quote(logFileName)));
}

RCON_EXPORT int RCON_CALL DeleteLogFileRequest(void* client, char* response, const char* logFileName, const char* password)
{
    return Request(client, response, password, "DeleteLogFile", Field("LogFileName", Quote(logFileName)));
}

RCON_EXPORT int RCON_CALL ConfigSyncRequest(void* client, char* response, const char** jsonConfigChanges, int numItems, const char* password)
{
    return Request(client, response, password, "ConfigSync", Field("ConfigChanges", Array(jsonConfigChanges, numItems, false)));
}

RCON_EXPORT int RCON_CALL GetConfigRequest(void* client, char* response, const char* password)
{
    return Request(client, response, password, "GetConfig");
}

RCON_EXPORT int RCON_CALL ModListRequest(void* client, char* response, const char* password)
{
    return Request(client, response, password, "ModList");
}

RCON_EXPORT int RCON_CALL SyncChat(void* client, char* response, const char* password)
{
    return Request(client, response, password, "SyncChat");
}

RCON_EXPORT int RCON_CALL ServerChat(void* client, const char* message, char* response, const char* password)
{
    return Request(client, response, password, "ServerChat", Field("Message", Quote(message)));
}

RCON_EXPORT int RCON_CALL LiveLogRequest(void* client, int messageIndex, char* response, const char* password)
{
    return Request(client, response, password, "LiveLog", Field("MessageIndex", std::to_string(messageIndex)));
}
