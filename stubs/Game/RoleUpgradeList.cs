// Stand-in for the game's RoleUpgradeList (host program, not rebuilt): the upgrades a role can buy, each
// raising one stat.
using System;
using UnityEngine;

public class RoleUpgradeList : ScriptableObject
{
    public enum Stat
    {
        MoveSpeed,
        ToolBudget = 4
    }

    [Serializable]
    public class Upgrade
    {
        public string key;
        public Stat stat;
    }

    public Upgrade[] upgrades = Array.Empty<Upgrade>();
}
