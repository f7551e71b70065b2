// Stand-in for the game's networking (ZNet, ZRoutedRpc, ZPackage, ZDOID): this player's
// connection to the shared server stand-in. Routed RPCs go through the server; the ones queued for
// this peer are delivered at the start of each frame, each handler getting (sender, a new ZPackage
// of the bytes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Server;
using UnityEngine;

public struct ZDOID
{
    public long UserID;
    public ZDOID(long userID) { UserID = userID; }
}

// "Steam_76561198000000001" is the platform "Steam" and the user "76561198000000001".
public struct PlatformId
{
    public string m_platform;
    public string m_userID;

    public PlatformId(string platformAndUser)
    {
        int cut = platformAndUser.IndexOf('_');
        m_platform = cut > 0 ? platformAndUser.Substring(0, cut) : "";
        m_userID = cut > 0 ? platformAndUser.Substring(cut + 1) : platformAndUser;
    }

    public override string ToString() => m_platform.Length > 0 ? m_platform + "_" + m_userID : m_userID;
}

public struct UserInfo
{
    public PlatformId m_id;
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public UserInfo m_userInfo;
    }

    public static ZNet instance;
    internal long m_peer;

    public static long GetUID() => instance != null ? instance.m_peer : 0L;

    // Who the server lists right now.
    public List<PlayerInfo> GetPlayerList()
    {
        List<PlayerInfo> list = new List<PlayerInfo>();
        foreach (ServerPlayer p in GameServer.PlayerList())
            list.Add(new PlayerInfo
            {
                m_name = p.Name,
                m_characterID = new ZDOID(p.Peer),
                m_userInfo = new UserInfo { m_id = new PlatformId(p.PlatformId) }
            });
        return list;
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();
    private readonly long m_peer;

    internal ZRoutedRpc(long peer) { m_peer = peer; }

    public void Register<T>(string name, Action<long, T> f) where T : ZPackage
    {
        m_functions[name] = (sender, pkg) => f(sender, (T)pkg);
    }

    // Target 0 reaches everybody but this peer.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, ZPackage parameters)
    {
        // A call to target 0 reaches only the other peers here, whereas the game's ZRoutedRpc also
        // runs the local handler for a call to everybody, so Chat.InputText shows its own line
        // itself.
        GameServer.Route(m_peer, targetPeerID, methodName, parameters.GetArray());
    }

    internal void Deliver()
    {
        foreach (RoutedCall c in GameServer.Take(m_peer))
        {
            Action<long, ZPackage> f;
            if (!m_functions.TryGetValue(c.Method, out f)) continue;
            try { f(c.Sender, new ZPackage(c.Data)); }
            catch (Exception e) { Scene.Error("RPC " + c.Method + ": " + e); }
        }
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void SetPos(int pos) { m_stream.Position = pos; }

    public void Write(int v) { m_writer.Write(v); }
    public void Write(long v) { m_writer.Write(v); }
    public void Write(float v) { m_writer.Write(v); }
    public void Write(bool v) { m_writer.Write(v); }
    public void Write(string v) { m_writer.Write(v ?? ""); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }

    public void Write(ZPackage pkg)
    {
        byte[] a = pkg.GetArray();
        m_writer.Write(a.Length);
        m_writer.Write(a);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZPackage ReadPackage() => new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32()));
}
