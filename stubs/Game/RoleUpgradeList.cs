// Stand-in for the game's RoleUpgradeList (host program, not rebuilt): the upgrades a role can buy, each
// raising one stat.
using System;
using UnityEngine;

public class RoleUpgradeList : ScriptableObject
{
    public enum Stat
    {
        MoveSpeed,
        Stamina,
        CarryWeight,
        TankCapacity,
        ToolBudget
    }

    [Serializable]
    public class Upgrade
    {
        public string key;
        public Stat stat;
        public float amount;
        public int priceCents;
    }

    public Upgrade[] upgrades = Array.Empty<Upgrade>();
}
