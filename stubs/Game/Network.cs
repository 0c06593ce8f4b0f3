// Stand-in for the game's network: ZNet (a server, a listen host or a client), its peers, routed
// calls and packages. Two processes of the host example talk over TCP: a client sends the server
// its id, platform id and character name, the server keeps every client's player list current and
// relays routed calls. Messages are read on socket threads and handled in ZNet.Update, on the main
// thread, as in the game.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    internal void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();

    internal byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}

public interface ISocket
{
    /// <summary>The platform id of the account on the other end.</summary>
    string GetHostName();
}

public class ZNetPeer
{
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = string.Empty;
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    private readonly long m_id;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc(long id)
    {
        m_id = id;
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, pkg) => f(sender, (T)(object)pkg);

    /// <summary>
    /// Calls the method on the target peer, or on every peer for Everybody; a call aimed at this
    /// peer or at everybody runs here at once. Only a ZPackage can be passed.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (parameters.Length != 1 || !(parameters[0] is ZPackage package))
            throw new NotSupportedException("Routed calls carry exactly one ZPackage here.");
        byte[] payload = package.GetArray();
        if (targetPeerID == m_id || targetPeerID == Everybody)
            Handle(m_id, methodName, payload);
        if (targetPeerID != m_id)
            ZNet.instance?.SendRoutedRpc(m_id, targetPeerID, methodName, payload, null);
    }

    internal void Handle(long sender, string methodName, byte[] payload)
    {
        if (m_functions.TryGetValue(methodName, out Action<long, ZPackage> function))
            function(sender, new ZPackage(payload));
    }
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    private const int Hello = 1;
    private const int Welcome = 2;
    private const int PlayerListMessage = 3;
    private const int RoutedRpcMessage = 4;

    public static ZNet instance;

    // How this instance runs. The host sets these before it adds the component.
    public static bool m_isServer;
    public static bool m_isDedicated;
    public static World m_world;
    public static string m_serverHost = string.Empty;
    /// <summary>0 makes a server listen on any free port and then holds the one it got.</summary>
    public static int m_serverPort;
    public static string m_adminListPath = string.Empty;

    private long m_uid;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private List<PlayerInfo> m_players = new List<PlayerInfo>();
    private readonly ConcurrentQueue<Action> m_inbox = new ConcurrentQueue<Action>();
    private TcpListener m_listener;
    private ZNetPeer m_serverPeer;
    private float m_nextPlayerList;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_uid = new System.Random().Next(1, int.MaxValue) * 1000L + DateTime.UtcNow.Millisecond;
        ZRoutedRpc.instance = new ZRoutedRpc(m_uid);
        ZDOMan.instance = new ZDOMan(m_uid);
        if (m_isServer)
            Listen();
        else
            Connect();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        m_listener?.Stop();
        foreach (ZNetPeer peer in m_peers)
            ((ZSocket)peer.m_socket).Close();
        m_peers.Clear();
        if (instance == this)
        {
            instance = null;
            ZRoutedRpc.instance = null;
            ZDOMan.instance = null;
        }
    }

    private void Update()
    {
        while (m_inbox.TryDequeue(out Action action))
            action();
        if (m_isServer && Time.unscaledTime >= m_nextPlayerList)
        {
            m_nextPlayerList = Time.unscaledTime + 1f;
            SendPlayerList();
        }
    }

    public static long GetUID() => instance != null ? instance.m_uid : 0L;

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isDedicated;

    public ZNetPeer GetServerPeer() => m_isServer ? null : m_serverPeer;

    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(peer => peer.m_uid == uid);

    public List<ZNetPeer> GetPeers() => m_peers.ToList();

    public World GetWorld() => m_isServer ? m_world : null;

    public long GetWorldUID() => m_isServer && m_world != null ? m_world.m_uid : 0L;

    /// <summary>Whether the platform id is listed in the admin list file, one id a line.</summary>
    public bool IsAdmin(string hostName) =>
        !string.IsNullOrEmpty(m_adminListPath) && File.Exists(m_adminListPath)
        && File.ReadAllLines(m_adminListPath).Any(line => line.Trim().Length > 0 && line.Trim() == hostName);

    /// <summary>On a server the local player and every client; on a client the list the server last sent.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        if (!m_isServer)
            return m_players.ToList();
        List<PlayerInfo> players = new List<PlayerInfo>();
        ZNetView view = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<ZNetView>() : null;
        if (view != null && view.IsValid())
            players.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetPlayerName(), m_characterID = view.GetZDO().m_uid });
        foreach (ZNetPeer peer in m_peers)
            players.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = new ZDOID(peer.m_uid, 1) });
        return players;
    }

    internal void SendRoutedRpc(long sender, long target, string methodName, byte[] payload, ZNetPeer except)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(RoutedRpcMessage);
        pkg.Write(sender);
        pkg.Write(target);
        pkg.Write(methodName);
        pkg.Write(payload);
        if (!m_isServer)
        {
            (m_serverPeer?.m_socket as ZSocket)?.Send(pkg);
            return;
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (target == ZRoutedRpc.Everybody ? peer != except : peer.m_uid == target)
                ((ZSocket)peer.m_socket).Send(pkg);
        }
    }

    private void Listen()
    {
        m_listener = new TcpListener(IPAddress.Any, m_serverPort);
        m_listener.Start();
        m_serverPort = ((IPEndPoint)m_listener.LocalEndpoint).Port;
        TcpListener listener = m_listener;
        new Thread(() => Accept(listener)) { IsBackground = true, Name = "ZNet accept" }.Start();
    }

    private void Accept(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = listener.AcceptTcpClient();
            }
            catch (Exception)
            {
                return;
            }

            try
            {
                ZSocket socket = new ZSocket(client);
                ZPackage hello = socket.Receive();
                if (hello.ReadInt() != Hello)
                    throw new IOException("Expected a hello.");
                long uid = hello.ReadLong();
                socket.HostName = hello.ReadString();
                string name = hello.ReadString();
                m_inbox.Enqueue(() => AddPeer(new ZNetPeer { m_uid = uid, m_socket = socket, m_playerName = name }));
            }
            catch (Exception)
            {
                client.Close();
            }
        }
    }

    private void AddPeer(ZNetPeer peer)
    {
        ZSocket socket = (ZSocket)peer.m_socket;
        ZPackage welcome = new ZPackage();
        welcome.Write(Welcome);
        welcome.Write(m_uid);
        socket.Send(welcome);
        m_peers.Add(peer);
        socket.StartReading(pkg => m_inbox.Enqueue(() => OnMessage(peer, pkg)), () => m_inbox.Enqueue(() => RemovePeer(peer)));
        SendPlayerList();
    }

    private void RemovePeer(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer))
            return;
        ((ZSocket)peer.m_socket).Close();
        if (peer == m_serverPeer)
        {
            m_serverPeer = null;
            m_players.Clear();
            System.Console.Error.WriteLine("Lost the connection to the server.");
        }
        SendPlayerList();
    }

    private void Connect()
    {
        DateTime giveUp = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(m_serverHost, m_serverPort);
                ZSocket socket = new ZSocket(client) { HostName = m_serverHost + ":" + m_serverPort };
                ZPackage hello = new ZPackage();
                hello.Write(Hello);
                hello.Write(m_uid);
                hello.Write(UserInfo.LocalUserID ?? string.Empty);
                PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                hello.Write(profile != null ? profile.GetName() : string.Empty);
                socket.Send(hello);
                ZPackage welcome = socket.Receive();
                if (welcome.ReadInt() != Welcome)
                    throw new IOException("Expected a welcome.");
                m_serverPeer = new ZNetPeer { m_uid = welcome.ReadLong(), m_socket = socket };
                m_peers.Add(m_serverPeer);
                ZNetPeer server = m_serverPeer;
                socket.StartReading(pkg => m_inbox.Enqueue(() => OnMessage(server, pkg)), () => m_inbox.Enqueue(() => RemovePeer(server)));
                return;
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
                client.Close();
                if (DateTime.UtcNow > giveUp)
                {
                    System.Console.Error.WriteLine($"Could not connect to {m_serverHost}:{m_serverPort}: {e.Message}");
                    return;
                }
                Thread.Sleep(200);
            }
        }
    }

    private void SendPlayerList()
    {
        if (!m_isServer)
            return;
        List<PlayerInfo> players = GetPlayerList();
        ZPackage pkg = new ZPackage();
        pkg.Write(PlayerListMessage);
        pkg.Write(players.Count);
        foreach (PlayerInfo player in players)
        {
            pkg.Write(player.m_name);
            pkg.Write(player.m_characterID.UserID);
            pkg.Write((int)player.m_characterID.ID);
        }
        foreach (ZNetPeer peer in m_peers)
            ((ZSocket)peer.m_socket).Send(pkg);
    }

    private void OnMessage(ZNetPeer from, ZPackage pkg)
    {
        if (!m_peers.Contains(from))
            return;
        switch (pkg.ReadInt())
        {
            case PlayerListMessage when !m_isServer:
                List<PlayerInfo> players = new List<PlayerInfo>();
                for (int count = pkg.ReadInt(); count > 0; count--)
                    players.Add(new PlayerInfo { m_name = pkg.ReadString(), m_characterID = new ZDOID(pkg.ReadLong(), (uint)pkg.ReadInt()) });
                m_players = players;
                break;
            case RoutedRpcMessage:
                // The server trusts only the connection a call came in on; a client takes the
                // sender the server relays.
                long claimed = pkg.ReadLong();
                long sender = m_isServer ? from.m_uid : claimed;
                long target = pkg.ReadLong();
                string method = pkg.ReadString();
                byte[] payload = pkg.ReadByteArray();
                if (!m_isServer || target == m_uid || target == ZRoutedRpc.Everybody)
                    ZRoutedRpc.instance?.Handle(sender, method, payload);
                if (m_isServer && target != m_uid)
                    SendRoutedRpc(sender, target, method, payload, from);
                break;
        }
    }
}

/// <summary>A TCP connection that carries length-prefixed packages.</summary>
internal sealed class ZSocket : ISocket
{
    private const int MaxMessage = 16 * 1024 * 1024;
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly object m_writeLock = new object();

    public ZSocket(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
    }

    public string HostName { get; set; } = string.Empty;

    public string GetHostName() => HostName;

    public void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        try
        {
            lock (m_writeLock)
            {
                m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                m_stream.Write(data, 0, data.Length);
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
            // The reading side notices the closed connection and removes the peer.
        }
    }

    public ZPackage Receive()
    {
        int length = BitConverter.ToInt32(ReadExactly(4), 0);
        if (length < 0 || length > MaxMessage)
            throw new IOException("Bad message length " + length + ".");
        return new ZPackage(ReadExactly(length));
    }

    public void StartReading(Action<ZPackage> onMessage, Action onClosed)
    {
        new Thread(() =>
        {
            try
            {
                while (true)
                    onMessage(Receive());
            }
            catch (Exception)
            {
                onClosed();
            }
        }) { IsBackground = true, Name = "ZNet read" }.Start();
    }

    public void Close() => m_client.Close();

    private byte[] ReadExactly(int count)
    {
        byte[] buffer = new byte[count];
        int read = 0;
        while (read < count)
        {
            int got = m_stream.Read(buffer, read, count - read);
            if (got <= 0)
                throw new EndOfStreamException();
            read += got;
        }
        return buffer;
    }
}
