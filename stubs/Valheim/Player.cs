// Stand-in for the game's characters, the local player and status effects. It does what the
// plug-in and the example host need and prints the HUD's messages to the console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud
{
    public enum MessageType
    {
        Center
    }
}

public class Character : MonoBehaviour
{
    public Action<float, Character> m_onDamaged;
    public float m_health = 100f;
    private SEMan m_seman;

    public SEMan GetSEMan()
    {
        return m_seman ?? (m_seman = new SEMan(this));
    }

    public bool IsDead()
    {
        return m_health <= 0f;
    }

    /// <summary>
    /// Subtracts straight from health and passes null where the game passes the attacker.
    /// </summary>
    public void Damage(float damage)
    {
        m_health -= damage;
        m_onDamaged?.Invoke(damage, null);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon)
    {
        if (this == Player.m_localPlayer)
        {
            Console.WriteLine("[" + type + "] " + Localization.instance.Localize(msg));
        }
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public string m_emote;
    public bool m_attached;
    public bool m_inInterior;
    private bool m_autoRun;
    private bool m_teleporting;
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsAttached()
    {
        return m_attached;
    }

    public bool InInterior()
    {
        return m_inInterior;
    }

    public void StartEmote(string emote)
    {
        m_emote = emote;
    }

    public bool InEmote()
    {
        return m_emote != null;
    }

    private void StopEmote()
    {
        m_emote = null;
    }

    public bool IsTeleportable(bool showMessage)
    {
        return m_inventory.GetAllItems().All(item => item.m_shared.m_teleportable);
    }

    public bool IsTeleporting()
    {
        return m_teleporting;
    }

    /// <summary>
    /// Moves the player at once and flags a teleport until the next UpdateFrame; the game's
    /// teleport waits for the destination area to load.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting)
        {
            return false;
        }

        m_teleporting = true;
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    // One frame: a teleport started in the last frame is over, then the status effects update.
    public void UpdateFrame(float dt)
    {
        m_teleporting = false;
        GetSEMan().Update(dt);
    }

    /// <summary>
    /// Only takes one from the stack; the game's ConsumeItem also applies the item's food and
    /// status effect.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        inventory.RemoveOneItem(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
    }

    /// <summary>
    /// movedir is added straight to the position; in the game it is a direction the character walks
    /// in over time.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        transform.position = transform.position + movedir;
        m_autoRun = autoRun;
    }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect)
    {
        if (m_statusEffects.Any(effect => effect.name == statusEffect.name))
        {
            return null;
        }

        var copy = (StatusEffect)statusEffect.Copy();
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_statusEffects.FirstOrDefault(effect => effect.NameHash() == nameHash);
    }

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
        }

        foreach (StatusEffect effect in m_statusEffects.Where(effect => effect.IsDone()).ToArray())
        {
            effect.Stop();
            m_statusEffects.Remove(effect);
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public EffectList m_startEffects = new EffectList();
    public Character m_character;

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_startEffects.Create(character.transform.position, character.transform.rotation);
    }

    public virtual void Stop()
    {
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time >= m_ttl;
    }

    public void ResetTime()
    {
        m_time = 0f;
    }

    public int NameHash()
    {
        int hash = 17;
        foreach (char c in name)
        {
            hash = unchecked(hash * 31 + c);
        }

        return hash;
    }
}
