/*
 * Stand-in for the game's network manager (global namespace): ZNet as the server of a single
 * player world, a dedicated headless server or a client, its peers and their remote procedure
 * calls over a TCP socket with length-prefixed frames. A joining client names its session and
 * its character (id and position as it joins); the server records that character's ZDO as owned
 * by the peer. Written from what the plug-in calls; the game's own protocol is not rebuilt.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
    void Send(ZPackage package);
    ZPackage Recv();
    bool IsConnected();
    void Close();
}

public sealed class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<ZPackage> m_received = new();
    private volatile bool m_connected = true;

    public ZSocket(TcpClient client)
    {
        m_client = client;
        m_stream = client.GetStream();
        new Thread(Receive) { IsBackground = true }.Start();
    }

    public static ZSocket Connect(string host, int port) => new(new TcpClient(host, port));

    private void Receive()
    {
        try
        {
            var reader = new BinaryReader(m_stream);
            while (true) m_received.Enqueue(new ZPackage(reader.ReadBytes(reader.ReadInt32())));
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException) { m_connected = false; }
    }

    public void Send(ZPackage package)
    {
        byte[] data = package.GetArray();
        lock (m_stream)
        {
            m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            m_stream.Write(data, 0, data.Length);
        }
    }

    public ZPackage Recv() => m_received.TryDequeue(out ZPackage package) ? package : null;
    public bool IsConnected() => m_connected || !m_received.IsEmpty;
    public string GetHostName() => ((IPEndPoint)m_client.Client.RemoteEndPoint).Address.ToString();
    public void Close() => m_client.Close();
}

public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new();

    public ZRpc(ISocket socket) => m_socket = socket;

    public ISocket GetSocket() => m_socket;

    public void Register<T>(string name, Action<ZRpc, T> function) where T : ZPackage =>
        m_functions[name.GetStableHashCode()] = (rpc, package) => function(rpc, (T)package);

    public void Invoke(string method, params object[] parameters)
    {
        var package = new ZPackage();
        package.Write(method.GetStableHashCode());
        foreach (object parameter in parameters) package.Write((ZPackage)parameter);
        m_socket.Send(package);
    }

    /// <summary>Runs every call that has arrived; calls to unregistered methods are dropped.</summary>
    public void Update()
    {
        while (m_socket.IsConnected() && m_socket.Recv() is { } package)
            if (m_functions.TryGetValue(package.ReadInt(), out Action<ZRpc, ZPackage> function)) function(this, package.ReadPackage());
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public bool m_server;
    public long m_uid;
    public ZDOID m_characterID;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public bool m_isDedicated;
    public long m_sessionID = 1;
    /// <summary>The address a server listens on or a client joins, and its port; no port, no network.</summary>
    public string m_address = "127.0.0.1";
    public int m_port;
    public List<string> m_adminList = new();
    private readonly List<ZNetPeer> m_peers = new();
    private TcpListener m_listener;
    private bool m_introduced;

    private void Awake()
    {
        instance = this;
        new ZDOMan(m_sessionID);
        if (m_port == 0) return;
        if (m_isServer)
        {
            m_listener = new TcpListener(IPAddress.Parse(m_address), m_port);
            m_listener.Start();
        }
        else Connect(new ZNetPeer(ZSocket.Connect(m_address, m_port), true));
    }

    private void Connect(ZNetPeer peer)
    {
        if (m_isServer) peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        OnNewConnection(peer);
    }

    /// <summary>A client's session id and character; the server keeps the character's ZDO as the peer's.</summary>
    private void RPC_PeerInfo(ZRpc rpc, ZPackage package)
    {
        ZNetPeer peer = m_peers.Find(other => other.m_rpc == rpc);
        peer.m_uid = package.ReadLong();
        peer.m_characterID = package.ReadZDOID();
        ZDOMan.instance.AddZDO(peer.m_characterID, "Player".GetStableHashCode(), peer.m_uid, package.ReadVector3());
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZRpc GetServerRPC() => m_peers.Find(peer => peer.m_server)?.m_rpc;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    private void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);

    private void Update()
    {
        while (m_listener != null && m_listener.Pending()) Connect(new ZNetPeer(new ZSocket(m_listener.AcceptTcpClient()), false));
        if (!m_isServer && !m_introduced && Player.m_localPlayer && GetServerRPC() is { } server)
        {
            ZDO character = Player.m_localPlayer.GetComponent<ZNetView>().GetZDO();
            var info = new ZPackage();
            info.Write(m_sessionID);
            info.Write(character.m_uid);
            info.Write(character.GetPosition());
            server.Invoke("PeerInfo", info);
            m_introduced = true;
        }
        foreach (ZNetPeer peer in m_peers.ToArray()) peer.m_rpc.Update();
        m_peers.RemoveAll(peer => !peer.m_socket.IsConnected());
    }

    private void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
        m_listener?.Stop();
        if (instance == this) instance = null;
    }
}
