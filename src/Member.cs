/*
 * Plain records of party members and their buffs; Party.OnVitals overwrites vitals, weapon,
 * position and buffs from each packet, and SyncMembers reads VitalsAt and MissingSince to judge
 * presence.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Warband;

internal class Buff
{
    public int Hash;
    public float Remaining;
}

internal class Member
{
    public long Peer;
    public string Name = "";
    public string UserId = "";
    public float Hp, MaxHp = 1, Stam, MaxStam = 1, Eitr, MaxEitr;
    public Vector3 Pos;
    public string Weapon = "";
    public readonly List<Buff> Buffs = [];
    /// <summary>
    /// Starting at -100 means a member who never sent vitals doesn't count as recently heard from
    /// in SyncMembers' six-second presence check.
    /// </summary>
    public float VitalsAt = -100;
    public float MissingSince = -1;
    public float DeadSince = -1;
    public bool HasPos;
    public string ChatText = "";
    public float ChatAt = -100;
}
