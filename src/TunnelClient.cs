/*
 * Tunnel lifecycle states, plus field-only message types serialized with JavaScriptSerializer,
 * whose JSON keys are the field names exactly as written.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Web.Script.Serialization;

namespace MisaDex
{
public enum TunnelState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error
}

public class ConnectRequest
{
    public string client_id;
    public string token;
    public int local_port;
    public string protocol;
}

public class ConnectResponse
{
    public string status;
    public string client_id;
    public string token;
    public int remote_port;
    public int assigned_port;
    public string server_host;
    public int control_port;
    public string protocol;
    public string message;
}

public class HeartbeatRequest
{
    public string client_id;
    public string token;
}

public class ReleaseRequest
{
    public string client_id;
    public string token;
}

/// <summary>
/// Shape of the settings file that ConfigManager reads and writes; a key absent from the file
/// leaves its field at the type default.
/// </summary>
public class UserConfig
{
    public string client_id;
    public string token;
    public int remote_port;
    public int last_local_port;
    public string last_protocol;
    public bool minimize_to_tray;
    public bool auto_connect;
    public bool hide_public_address;
}
}
