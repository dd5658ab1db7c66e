// Stand-in for the game's characters: the local player with their inventory, stash and menus,
// enemies with their stats, hits and deaths, the character manager, and the control switches.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterManager : MonoBehaviour
{
    public static CharacterManager Instance;
    public string SaveFile;
    void Awake() { Instance = this; }

    /// <summary>The game saves what the local player's containers hold, one "name=id,id" line each.</summary>
    void OnApplicationQuit()
    {
        Character player = GetFirstLocalCharacter();
        if (SaveFile == null || player == null) return;
        File.WriteAllLines(SaveFile, player.gameObject.GetComponentsInChildren<ItemContainer>(true)
            .Select(c => c.name + "=" + string.Join(",", c.Items.Select(i => i.ItemID))));
    }

    public Character GetFirstLocalCharacter()
    {
        return Resources.FindObjectsOfTypeAll<Character>().FirstOrDefault(c => c.IsLocalPlayer);
    }
}

public enum Faction { Player, Bandits, Wildlife }
public enum DamageType { Physical, Ethereal, Decay, Electric, Frost, Fire }

public class Character : MonoBehaviour
{
    public string UID { get; set; }
    public string Name { get; set; }
    public bool IsLocalPlayer { get; set; }
    public bool IsAI { get; set; }
    public Faction Faction { get; set; }
    public string m_nameLocKey = "";
    public int Level { get; set; } = 1;
    public CharacterInventory Inventory { get; set; }
    public ItemContainer Stash { get; set; }
    public CharacterUI CharacterUI { get; set; }

    public CharacterStats Stats { get; set; } = new CharacterStats();
    public float Health { get; set; }
    public float MaxHealth { get { return Stats.m_maxHealthStat.CurrentValue; } }
    public float ActiveMaxHealth { get { return MaxHealth; } }
    public float HealthRatio { get { return Health / MaxHealth; } }
    /// <summary>Who hit the character (their UID) and for how much.</summary>
    public List<KeyValuePair<string, float>> m_lastDealers = new List<KeyValuePair<string, float>>();

    /// <summary>A hit from the dealer; at no health left, the game calls the death.</summary>
    public void ReceiveHit(Character dealer, float damage)
    {
        m_lastDealers.Add(new KeyValuePair<string, float>(dealer.UID, damage));
        Health = Math.Max(0f, Health - damage);
        if (Health > 0f) return;
        Die();
        SendDeathRPC();
    }

    // The game calls both on a death; kept out of inlining so a hook sees each call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die() { gameObject.SetActive(false); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendDeathRPC() { }
}

public class Stat
{
    public float BaseValue, CurrentValue;
}

public class CharacterStats
{
    public Stat m_maxHealthStat = new Stat();
    public float m_totalImpactResistance;
    /// <summary>By DamageType.</summary>
    public float[] m_damageResistance = new float[6], m_damageProtection = new float[6];

    public float GetDamageResistance(DamageType type) { return m_damageResistance[(int)type]; }
    public float GetDamageProtection(DamageType type) { return m_damageProtection[(int)type]; }
}

/// <summary>The pouch and the bag are containers on children of the character.</summary>
public class CharacterInventory
{
    public ItemContainer Pouch, Bag;
    public CharacterRecipeKnowledge RecipeKnowledge { get; } = new CharacterRecipeKnowledge();

    public int ItemCountInPouch(int id) { return Pouch.ItemCount(id); }
    public int ItemCountInBag(int id) { return Bag.ItemCount(id); }
    public int ItemCount(int id) { return ItemCountInPouch(id) + ItemCountInBag(id); }
    public bool TakeItemToPouch(Item item) { return Pouch.AddItem(item); }
}

/// <summary>The game's switches of the player's controls, each on or off per player.</summary>
public static class ControlsInput
{
    static readonly HashSet<string> Off = new HashSet<string>();

    static void Set(string what, int playerId, bool active)
    {
        if (active) Off.Remove(what + playerId); else Off.Add(what + playerId);
    }
    public static bool IsActive(string what, int playerId) { return !Off.Contains(what + playerId); }

    public static void SetMovementActive(int playerId, bool active) { Set("Movement", playerId, active); }
    public static void SetCameraActive(int playerId, bool active) { Set("Camera", playerId, active); }
    public static void SetActionActive(int playerId, bool active) { Set("Action", playerId, active); }
    public static void SetQuickSlotActive(int playerId, bool active) { Set("QuickSlot", playerId, active); }
    public static void SetDeployActive(int playerId, bool active) { Set("Deploy", playerId, active); }
    public static void SetMenuActive(int playerId, bool active) { Set("Menu", playerId, active); }
}
