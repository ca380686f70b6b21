// Stand-in for the game's classes: a plain blocking flow with the shape that the plug-in patches.
// The three patched methods are kept out of their callers (NoInlining) so that the patches run.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public float m_damage;
    public Vector3 m_dir;
}

public class ItemDrop
{
    public class ItemData
    {
        public enum ItemType { OneHandedWeapon, Shield }

        public class SharedData
        {
            public ItemType m_itemType;
            public float m_timedBlockBonus = 1f; // parry bonus
            public float m_blockPower;
        }

        public SharedData m_shared = new SharedData();
    }
}

public class SEMan
{
    /// <summary>Where status effects would change a block's stamina cost; this stand-in has none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public float m_stamina = 100f;
    public float m_stagger;          // the stagger bar
    public float m_maxStagger = 50f;
    public SEMan m_seman = new SEMan();

    /// <summary>Adds to the stagger bar; when it fills, the character is staggered and it empties.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        m_stagger += damage;
        if (m_stagger < m_maxStagger) return false;
        m_stagger = 0f;
        return true;
    }

    /// <summary>The overload for stagger that comes with no hit.</summary>
    protected bool AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        return AddStaggerDamage(damage, forceDirection, null);
    }

    protected virtual bool BlockAttack(HitData hit, Character attacker)
    {
        return false;
    }

    public void Damage(HitData hit)
    {
        BlockAttack(hit, null);
        m_health -= hit.m_damage;
        AddStaggerDamage(hit.m_damage, hit.m_dir, hit);
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_shield;
    public ItemDrop.ItemData m_weapon;
    public float m_blockStaminaDrain = 10f;
    public bool m_guardBroken; // whether the last blocked hit filled the stagger bar
    private float m_blockTimer = -1f;

    /// <summary>Holds the block up as if it had been raised this many seconds ago.</summary>
    public void RaiseBlock(float seconds)
    {
        m_blockTimer = seconds;
    }

    private ItemDrop.ItemData GetCurrentBlocker()
    {
        return m_shield ?? m_weapon;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (m_blockTimer < 0f || blocker == null) return false;

        float blockPower = blocker.m_shared.m_blockPower;
        if (m_blockTimer < 0.25f) blockPower *= blocker.m_shared.m_timedBlockBonus; // parry

        float staminaUse = m_blockStaminaDrain;
        m_seman.ModifyBlockStaminaUsage(m_blockStaminaDrain, ref staminaUse);
        m_stamina -= staminaUse;

        bool breakBlock = AddStaggerDamage(hit.m_damage, hit.m_dir, hit);
        m_guardBroken = breakBlock;
        if (!breakBlock) hit.m_damage = Math.Max(0f, hit.m_damage - blockPower);
        return true;
    }
}

public class Player : Humanoid
{
}
