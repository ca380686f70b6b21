/*
 * Loads the shield-balance plug-in once over a hand-written config file, then drives the stub
 * game's humanoids through blocks and parries to check that its settings scale stagger and stamina
 * and are clamped into range. Awake is run by reflection with Console.Error captured, so anything
 * the plug-in logs while loading can be asserted. The tests rely on Harmony's process-wide patches
 * and on entries read back through Config.Bind, so they share the one static Plugin and its
 * config. Any test that changes a setting must restore it before it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using NorteNia;
using UnityEngine;
using Xunit;

// One class, so its tests share the loaded plug-in and run one after another.
public class PluginTests
{
    /// <summary>
    /// The stub BaseUnityPlugin builds this same relative path from the plug-in's GUID, so the file
    /// written here is the one that Plugin reads.
    /// </summary>
    const string ConfigPath = "BepInEx/config/rentedor.shieldbalance.cfg";
    const string Stagger = "3 - Stagger taken while blocking", Stamina = "4 - Block stamina cost";
    static readonly Plugin Loaded;
    static readonly string LoadLog;

    // Loaded once, as the loader does (Harmony's patches are process-wide), over a file a user edited.
    static PluginTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // The file holds one value that is in range (0.5) and two that are too high: the tests
        // expect the buckler stamina 5 to come back as 3 and the parry bonus 50 to come back as
        // 10.
        File.WriteAllText(ConfigPath, $"[{Stagger}]\nTower shield = 0.5\n[{Stamina}]\nBuckler = 5\n" +
            "[2 - Shield types]\nBuckler min parry bonus = 50\n");
        Loaded = new Plugin();
        // Awake is not public, so it is found by reflection. Its stderr output is kept so the
        // first test can require a silent load.
        LoadLog = Logged(() => typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Loaded, null));
    }

    /// <summary>
    /// The stub log source writes to Console.Error, so swapping in a StringWriter captures it. The
    /// finally restores the real stream even if the action throws.
    /// </summary>
    static string Logged(Action action)
    {
        var stderr = Console.Error;
        var log = new StringWriter();
        Console.SetError(log);
        try { action(); } finally { Console.SetError(stderr); }
        return log.ToString();
    }

    /// <summary>
    /// Bind returns the entry the plug-in already bound for that section and key, so default(T)
    /// only matters for a key the plug-in never bound.
    /// </summary>
    static ConfigEntry<T> Entry<T>(string section, string key) => Loaded.Config.Bind(section, key, default(T));

    /// <summary>
    /// Collects the plug-in's settings from its non-public static fields, so any new setting field
    /// changes the counts asserted below.
    /// </summary>
    static ConfigEntryBase[] Settings() => typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
        .Select(f => f.GetValue(null)).OfType<ConfigEntryBase>().ToArray();

    /// <summary>
    /// The shield flag decides whether the item fills the shield slot or the weapon slot.
    /// Non-shield items test the unpatched path.
    /// </summary>
    static T Holding<T>(float parryBonus, float seconds, bool shield = true, float power = 100f) where T : Humanoid, new()
    {
        var item = new ItemDrop.ItemData();
        item.m_shared.m_itemType = shield ? ItemDrop.ItemData.ItemType.Shield : ItemDrop.ItemData.ItemType.OneHandedWeapon;
        item.m_shared.m_timedBlockBonus = parryBonus;
        item.m_shared.m_blockPower = power;
        var humanoid = new T();
        if (shield) humanoid.m_shield = item; else humanoid.m_weapon = item;
        humanoid.RaiseBlock(seconds);
        return humanoid;
    }

    static HitData Hit(float damage) => new HitData { m_damage = damage };

    [Fact]
    public void LoadBindsSettingsAndPatchesWithoutError()
    {
        Assert.Equal("", LoadLog);
        Assert.Equal(8, Settings().Length);
        Assert.Equal(4, Settings().Select(s => s.Section).Distinct().Count());
        Assert.All(Settings(), s => Assert.NotEmpty(s.Description.Description));
        // Save writes one "key = value" line per bound entry, so eight settings give eight such
        // lines.
        Assert.Equal(8, File.ReadAllLines(ConfigPath).Count(l => l.Contains(" = ") && !l.StartsWith("#")));

        Patches block = Harmony.GetPatchInfo(AccessTools.Method(typeof(Humanoid), "BlockAttack"));
        // Each of the four patch kinds on BlockAttack must hold exactly one patch, and that patch
        // must belong to the plug-in's GUID.
        Assert.All(new[] { block.Prefixes, block.Postfixes, block.Transpilers, block.Finalizers },
            p => Assert.Equal(Plugin.Guid, Assert.Single(p).owner));
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(SEMan), "ModifyBlockStaminaUsage")).Postfixes);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "AddStaggerDamage", new[] { typeof(float), typeof(Vector3), typeof(HitData) })).Prefixes);
    }

    [Fact]
    public void ConfigFileValuesAreUsedAndBroughtIntoRange()
    {
        Assert.Equal(0.5f, Entry<float>(Stagger, "Tower shield").Value);
        Assert.Equal(3f, Entry<float>(Stamina, "Buckler").Value);
        Assert.Equal(10f, Entry<float>("2 - Shield types", "Buckler min parry bonus").Value);
        Assert.Contains("Tower shield = 0.5", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void ParryBonusSortsShieldTypeAtItsBounds()
    {
        float threshold = Entry<float>("2 - Shield types", "Buckler min parry bonus").Value;
        // Probes the bounds of the parry bonus. A bonus of 1 must count as a tower shield.
        // Anything above 1 and below the threshold must count as a round shield. The threshold
        // itself must count as a buckler.
        var expected = new Dictionary<float, string> { [1f] = "Tower shield", [1.01f] = "Round shield", [threshold - 0.01f] = "Round shield", [threshold] = "Buckler" };
        foreach (var (bonus, kind) in expected)
        {
            var player = Holding<Player>(bonus, 1f);
            player.Damage(Hit(10f));
            Assert.Equal(10f * Entry<float>(Stagger, kind).Value, player.m_stagger, 3);
        }
    }

    [Fact]
    public void BlockStaggerAndBlockedHitStaggerAreScaled()
    {
        var player = Holding<Player>(1.5f, 1f, power: 10f);
        player.Damage(Hit(20f));
        Assert.Equal(90f, player.m_health);
        // With a 1.5 bonus (round shield) and block power 10, a 20-damage hit must leave stagger
        // at 30 times the round shield factor.
        Assert.Equal((20f + 10f) * Entry<float>(Stagger, "Round shield").Value, player.m_stagger, 3);
    }

    [Fact]
    public void GuardBreakStillBlocksOnlyWithTheSetting()
    {
        var setting = Entry<bool>("1 - Guard break", "Guard break still blocks");
        // Both runs use 60 damage against block power 20 and break the guard. With the setting on,
        // the block still takes 20, so health ends at 60. With it off, the full 60 lands, leaving
        // 40.
        try
        {
            foreach (bool on in new[] { true, false })
            {
                setting.Value = on;
                var player = Holding<Player>(1.5f, 1f, power: 20f);
                player.Damage(Hit(60f));
                Assert.True(player.m_guardBroken);
                Assert.Equal(on ? 60f : 40f, player.m_health);
            }
        }
        finally { setting.Value = true; }
    }

    [Fact]
    public void BlockStaminaIsScaledExceptForParries()
    {
        float threshold = Entry<float>("2 - Shield types", "Buckler min parry bonus").Value;
        var normal = Holding<Player>(1.5f, 1f);
        normal.Damage(Hit(10f));
        normal.Damage(Hit(10f));
        Assert.Equal(100f - 2 * 10f * Entry<float>(Stamina, "Round shield").Value, normal.m_stamina, 3);

        // A 0.1-second raise makes this hit a parry. A buckler parry must cost the unscaled 10
        // stamina.
        var bucklerParry = Holding<Player>(threshold, 0.1f);
        bucklerParry.Damage(Hit(10f));
        Assert.Equal(90f, bucklerParry.m_stamina);

        var towerParry = Holding<Player>(1f, 0.1f);
        towerParry.Damage(Hit(10f));
        // A tower-shield parry is still scaled, unlike a buckler's.
        Assert.Equal(100f - 10f * Entry<float>(Stamina, "Tower shield").Value, towerParry.m_stamina, 3);

        var free = Holding<Player>(1f, 1f);
        // With zero drain, no stamina may be spent at all.
        free.m_blockStaminaDrain = 0f;
        free.Damage(Hit(10f));
        Assert.Equal(100f, free.m_stamina);
    }

    [Fact]
    public void OthersBlockAsTheGameHasIt()
    {
        // A plain Humanoid and a Player holding a weapon instead of a shield both fall outside the
        // plug-in's rules, so the unpatched numbers must hold.
        foreach (Humanoid humanoid in new Humanoid[] { Holding<Humanoid>(1.5f, 1f, power: 20f), Holding<Player>(1.5f, 1f, false, 20f) })
        {
            humanoid.Damage(Hit(30f));
            Assert.Equal(40f, humanoid.m_stagger);
            Assert.Equal(90f, humanoid.m_stamina);
            humanoid.Damage(Hit(60f));
            Assert.True(humanoid.m_guardBroken);
            Assert.Equal(30f, humanoid.m_health);
        }
    }

    /// <summary>
    /// BlockTranspiler is private, so it is invoked by reflection, and its log is captured
    /// alongside the returned instructions.
    /// </summary>
    static (List<CodeInstruction>, string) Transpile(List<CodeInstruction> code)
    {
        List<CodeInstruction> result = null;
        string log = Logged(() => result = ((IEnumerable<CodeInstruction>)typeof(Plugin)
            .GetMethod("BlockTranspiler", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { code })).ToList());
        return (result, log);
    }

    [Fact]
    public void TranspilerLeavesCodeWithoutItsShapeAndLogs()
    {
        var noCall = new List<CodeInstruction> { new CodeInstruction(OpCodes.Ldc_I4_0), new CodeInstruction(OpCodes.Ret) };
        var (result, log) = Transpile(noCall);
        // Code without the AddStaggerDamage call must come back unchanged and must log the
        // not-found message.
        Assert.Equal(noCall, result);
        Assert.Contains("AddStaggerDamage não encontrado", log);

        var noTest = new List<CodeInstruction>
        {
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Character), "AddStaggerDamage", new[] { typeof(float), typeof(Vector3), typeof(HitData) })),
            new CodeInstruction(OpCodes.Stloc_0), new CodeInstruction(OpCodes.Ldloc_0), new CodeInstruction(OpCodes.Ret),
        };
        (result, log) = Transpile(noTest);
        // The call must be replaced by StaggerHook while the instructions after it stay in place.
        // The missing stagger test must still be logged.
        Assert.Equal("StaggerHook", ((MethodInfo)result[0].operand).Name);
        Assert.Equal(OpCodes.Ldloc_0, result[2].opcode);
        Assert.Contains("teste de stagger não encontrado", log);
    }

    [Fact]
    public void DeclaresServerSyncAndVersionCheck()
    {
        Assert.Equal(AdminOnlyStrictness.Always, typeof(Plugin).GetCustomAttribute<SynchronizationModeAttribute>().Strictness);
        Assert.Equal(VersionStrictness.Minor, typeof(Plugin).GetCustomAttribute<NetworkCompatibilityAttribute>().Strictness);
        // Every setting must carry exactly one tag, a ConfigurationManagerAttributes marked
        // admin-only.
        Assert.All(Settings(), s => Assert.True(Assert.IsType<ConfigurationManagerAttributes>(Assert.Single(s.Description.Tags)).IsAdminOnly));
    }
}
