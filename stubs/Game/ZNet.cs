/*
 * Stand-in for the game's network manager (global namespace): ZNet as the server of a single
 * player world, a dedicated headless server or a client, its peers and their remote procedure
 * calls. Written from what the plug-in calls; the game's own protocol is not rebuilt.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
    void Send(ZPackage package);
    ZPackage Recv();
    bool IsConnected();
    void Close();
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
    public List<string> m_adminList = new();
    private readonly List<ZNetPeer> m_peers = new();

    private void Awake()
    {
        instance = this;
        new ZDOMan(m_sessionID);
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZRpc GetServerRPC() => m_peers.Find(peer => peer.m_server)?.m_rpc;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    private void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);

    private void Update()
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) peer.m_rpc.Update();
    }

    private void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
        if (instance == this) instance = null;
    }
}
