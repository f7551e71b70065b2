// Stand-in for the game's dedicated server: connects players, hands out peer ids and platform
// ids, keeps the player list with character positions and routes RPCs between peers. Loaded once
// in the default load context and shared by every player of the process.
using System;
using System.Collections.Generic;

namespace Server;

// One connected player as the server lists them.
public sealed class ServerPlayer
{
    public string Name = "";
    public long Peer;
    public string PlatformId = "";
    public float X, Y, Z;

    public ServerPlayer Copy() { return (ServerPlayer)MemberwiseClone(); }
}

// A routed RPC waiting for its target.
public sealed class RoutedCall
{
    public long Sender;
    public string Method = "";
    public byte[] Data = new byte[0];
}

public static class GameServer
{
    private static readonly object Gate = new object();
    private static readonly List<ServerPlayer> Players = new List<ServerPlayer>();
    private static readonly Dictionary<long, List<RoutedCall>> Queues = new Dictionary<long, List<RoutedCall>>();
    private static long _nextPeer;

    static GameServer() { Reset(); }

    // Forgets every player and queued call, as for a new world.
    public static void Reset()
    {
        lock (Gate)
        {
            Players.Clear();
            Queues.Clear();
            _nextPeer = 1000;
        }
    }

    // A new connection: a fresh peer id, the account's platform id.
    public static ServerPlayer Connect(string name)
    {
        lock (Gate)
        {
            ServerPlayer p = new ServerPlayer { Name = name, Peer = ++_nextPeer, PlatformId = PlatformId(name) };
            Players.Add(p);
            Queues[p.Peer] = new List<RoutedCall>();
            return p.Copy();
        }
    }

    // A platform id is tied to the account, here the player's name (in any case), so it is the
    // same in every run and join order: a 32-bit FNV-1a hash of the name as the account number.
    public static string PlatformId(string name)
    {
        uint hash = 2166136261;
        foreach (char c in name.ToUpperInvariant()) hash = (hash ^ c) * 16777619;
        return "Steam_" + (76561197960265728L + hash);
    }

    public static void Disconnect(long peer)
    {
        lock (Gate)
        {
            Players.RemoveAll(p => p.Peer == peer);
            Queues.Remove(peer);
        }
    }

    public static List<ServerPlayer> PlayerList()
    {
        lock (Gate)
        {
            List<ServerPlayer> list = new List<ServerPlayer>();
            foreach (ServerPlayer p in Players) list.Add(p.Copy());
            return list;
        }
    }

    public static void SetPosition(long peer, float x, float y, float z)
    {
        lock (Gate)
        {
            foreach (ServerPlayer p in Players)
                if (p.Peer == peer) { p.X = x; p.Y = y; p.Z = z; }
        }
    }

    // Queues a call for its target; target 0 means every connected peer but the sender.
    public static void Route(long sender, long target, string method, byte[] data)
    {
        lock (Gate)
        {
            foreach (ServerPlayer p in Players)
            {
                if (target == 0 ? p.Peer == sender : p.Peer != target) continue;
                Queues[p.Peer].Add(new RoutedCall { Sender = sender, Method = method, Data = (byte[])data.Clone() });
            }
        }
    }

    // Takes every call queued for the peer, oldest first.
    public static List<RoutedCall> Take(long peer)
    {
        lock (Gate)
        {
            List<RoutedCall> q;
            if (!Queues.TryGetValue(peer, out q)) return new List<RoutedCall>();
            Queues[peer] = new List<RoutedCall>();
            return q;
        }
    }
}
