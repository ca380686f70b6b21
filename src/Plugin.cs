/*
 * Rebalances blocking with shields for players through Harmony patches that Awake installs. Each
 * Humanoid.BlockAttack call pushes a Ctx describing the blocker onto a linked stack in Current.
 * Its prefix sets that stack and its finalizer restores it. Code that runs inside the call reads
 * it. A transpiler routes the call's stagger through StaggerHook, which scales stagger by shield
 * type and records a guard break, and it makes SkipBlockReduction decide the guard-break test. A
 * postfix on SEMan scales the block stamina cost once per context, and a prefix on
 * AddStaggerDamage scales stagger later applied with the last hit a shield blocked.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace NorteNia
{
    /// <summary>
    /// Every client must run the mod with a matching minor version, and only admins may change
    /// synced config.
    /// </summary>
    [BepInPlugin(Guid, "Shield Balance", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "rentedor.shieldbalance";
        public const string Version = "1.0.0";

        /// <summary>
        /// Shield category chosen by Classify from the parry bonus; it selects which of each
        /// three-way multiplier applies.
        /// </summary>
        private enum Kind { Buckler, Round, Tower }

        private static ManualLogSource Log;

        // configs
        private static ConfigEntry<bool> GuardBreakStillBlocks;
        private static ConfigEntry<float> BucklerMinParryBonus;
        private static ConfigEntry<float> StaggerBuckler, StaggerRound, StaggerTower;
        private static ConfigEntry<float> StaminaBuckler, StaminaRound, StaminaTower;

        // Character.AddStaggerDamage (protected)
        private static Func<Character, float, Vector3, HitData, bool> AddStaggerDamage;
        private static FieldInfo BlockTimer; // Humanoid.m_blockTimer (private)
        private static Func<Humanoid, ItemDrop.ItemData> GetCurrentBlocker; // private

        // descreve o bloqueio em andamento (posto em cima da chamada)
        private class Ctx
        {
            /// <summary>
            /// Context of an enclosing BlockAttack call, put back by BlockFinalizer so nested calls
            /// unwind in order.
            /// </summary>
            public Ctx Prev;
            public bool Applies;        // Player com escudo
            public Kind Kind;
            public float BlockTimer;    // janelinha de parry
            public bool Staggered;      // stagger encheu
            public bool StaminaScaled;  // multiplicador aplicado uma vez
        }
        /// <summary>
        /// Innermost active block context; null outside any BlockAttack call.
        /// </summary>
        private static Ctx Current;

        // hit efetivamente bloqueado (pra escalar o stagger tomado)
        private static HitData lastBlockedHit;
        /// <summary>
        /// Written together with lastBlockedHit, and only by BlockPostfix.
        /// </summary>
        private static Kind lastBlockedKind;

        private void Awake()
        {
            // Kept static because every patch method is static.
            Log = Logger;

            GuardBreakStillBlocks = Bind("1 - Guard break", "Guard break still blocks", true,
                "When a blocked hit fills your stagger bar, the shield still reduces it and only the excess " +
                "reaches your health (vanilla: the whole hit goes through).");

            // The lower bound 1.01 keeps the buckler threshold above the tower cutoff of 1.0 in
            // Classify.
            BucklerMinParryBonus = Bind("2 - Shield types", "Buckler min parry bonus", 2f,
                "Shields with a parry bonus at or above this are bucklers; with no parry bonus (1.0 or less) " +
                "they are tower shields; the rest are round shields.",
                new AcceptableValueRange<float>(1.01f, 10f));

            StaggerBuckler = Bind("3 - Stagger taken while blocking", "Buckler", 1f, "Multiplier on the stagger you take when blocking with a buckler.", Range(0f, 3f));
            StaggerRound   = Bind("3 - Stagger taken while blocking", "Round shield", 0.85f, "Multiplier on the stagger you take when blocking with a round shield.", Range(0f, 3f));
            StaggerTower   = Bind("3 - Stagger taken while blocking", "Tower shield", 0.7f, "Multiplier on the stagger you take when blocking with a tower shield.", Range(0f, 3f));

            StaminaBuckler = Bind("4 - Block stamina cost", "Buckler", 1f, "Multiplier on the stamina cost of a normal block (not parry) with a buckler.", Range(0f, 3f));
            StaminaRound   = Bind("4 - Block stamina cost", "Round shield", 0.85f, "Multiplier on the stamina cost of a normal block (not parry) with a round shield.", Range(0f, 3f));
            StaminaTower   = Bind("4 - Block stamina cost", "Tower shield", 0.7f, "Multiplier on the stamina cost of a normal block with a tower shield.", Range(0f, 3f));

            // Resolved by exact signature; this MethodInfo is both wrapped as a delegate and
            // patched below.
            MethodInfo addStagger = AccessTools.Method(typeof(Character), "AddStaggerDamage", new Type[] { typeof(float), typeof(Vector3), typeof(HitData) });
            AddStaggerDamage = AccessTools.MethodDelegate<Func<Character, float, Vector3, HitData, bool>>(addStagger);
            // Read by reflection in BlockPrefix to capture the block timer when the block starts.
            BlockTimer = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
            GetCurrentBlocker = AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"));

            var harmony = new Harmony(Guid);

            // contexto + transpiler no BlockAttack
            MethodInfo blockAttack = AccessTools.Method(typeof(Humanoid), "BlockAttack");
            // Prefix and finalizer bracket the call with a Ctx, the transpiler rewrites the
            // stagger logic inside it, and the postfix records successful shield blocks.
            harmony.Patch(blockAttack,
                prefix: Hm(nameof(BlockPrefix)),
                postfix: Hm(nameof(BlockPostfix)),
                transpiler: Hm(nameof(BlockTranspiler)),
                finalizer: Hm(nameof(BlockFinalizer)));

            // escala o custo de stamina do bloqueio
            harmony.Patch(AccessTools.Method(typeof(SEMan), "ModifyBlockStaminaUsage"),
                postfix: Hm(nameof(StaminaPostfix)));

            // escala o stagger que o hit bloqueado aplica ao jogador
            harmony.Patch(addStagger,
                prefix: Hm(nameof(DamageStaggerPrefix)));
        }

        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            // Every entry bound here is marked admin-only for the configuration manager.
            var attributes = new ConfigurationManagerAttributes { IsAdminOnly = true };
            return Config.Bind(section, key, value, new ConfigDescription(description, range, attributes));
        }

        private static AcceptableValueRange<float> Range(float min, float max)
        {
            return new AcceptableValueRange<float>(min, max);
        }

        private static HarmonyMethod Hm(string name)
        {
            // Looks up the private static patch method by name.
            return new HarmonyMethod(typeof(Plugin).GetMethod(name,
                BindingFlags.Static | BindingFlags.NonPublic));
        }

        // buckler = timed_block_bonus alto; round = no meio; tower = 1.0 ou menos
        private static Kind Classify(ItemDrop.ItemData item)
        {
            // Example with the default threshold 2: bonus 1.0 gives Tower, 1.5 gives Round, 2.5
            // gives Buckler.
            float bonus = item.m_shared.m_timedBlockBonus;
            if (bonus <= 1f) return Kind.Tower;
            if (bonus >= BucklerMinParryBonus.Value) return Kind.Buckler;
            return Kind.Round;
        }

        private static float Pick(Kind kind, ConfigEntry<float> buckler, ConfigEntry<float> round, ConfigEntry<float> tower)
        {
            // Tower is the default arm.
            switch (kind)
            {
                case Kind.Round: return round.Value;
                case Kind.Buckler: return buckler.Value;
                default: return tower.Value;
            }
        }

        // ---------------- contexto de bloqueio + transpiler ----------------

        private static void BlockPrefix(Humanoid __instance, HitData hit, out Ctx __state)
        {
            var ctx = new Ctx();
            ctx.Prev = Current;

            ItemDrop.ItemData blocker = GetCurrentBlocker(__instance);
            // Only players blocking with a Shield-type item are changed; others still get a Ctx
            // with Applies false, so push and pop stay paired.
            ctx.Applies = __instance is Player && blocker != null
                && blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            if (ctx.Applies)
            {
                ctx.Kind = Classify(blocker);
                // Captured before the original body runs, so StaminaPostfix sees the timer as it
                // was when the block began.
                ctx.BlockTimer = (float)BlockTimer.GetValue(__instance);
            }

            Current = ctx;
            // __state hands this same Ctx to the postfix and finalizer.
            __state = ctx;
        }

        private static Exception BlockFinalizer(Exception __exception, Ctx __state)
        {
            // A finalizer runs whether or not BlockAttack threw, so Current is restored in both
            // cases; returning the exception unchanged lets it propagate.
            if (__state != null) Current = __state.Prev;
            return __exception;
        }

        // "breakBlock = AddStaggerDamage(...); if (breakBlock) flag = false;"
        private static IEnumerable<CodeInstruction> BlockTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            MethodInfo original = AccessTools.Method(typeof(Character), "AddStaggerDamage", new Type[] { typeof(float), typeof(Vector3), typeof(HitData) });

            // Only the first AddStaggerDamage call is rewritten; its result must go straight into
            // a local, the guard-break flag.
            int idx = code.FindIndex(ci => ci.Calls(original));
            if (idx < 0 || idx + 1 >= code.Count || !code[idx + 1].IsStloc())
            {
                // Returning the list untouched leaves the method running as it was.
                Log.LogError("Humanoid.BlockAttack mudou (AddStaggerDamage não encontrado); patch não aplicado.");
                return code;
            }

            // chama direto o Character.AddStaggerDamage (não o hook virtual do Player)
            code[idx].opcode = OpCodes.Call;
            // StaggerHook is static and takes the instance as its first parameter, so the receiver
            // and three arguments already on the stack match its signature.
            code[idx].operand = AccessTools.Method(typeof(Plugin), nameof(StaggerHook));

            // This stloc operand identifies the local holding the stagger result.
            object breakLocal = code[idx + 1].operand;
            for (int i = idx + 2; i + 1 < code.Count; i++)
            {
                // The first later load of that local that feeds a brtrue is taken as the
                // guard-break test.
                if (code[i].IsLdloc() && SameLocal(code[i], breakLocal)
                    && (code[i + 1].opcode == OpCodes.Brtrue || code[i + 1].opcode == OpCodes.Brtrue_S))
                {
                    // The call pushes SkipBlockReduction's bool in place of the local, so the
                    // branch follows its answer; editing the instruction in place keeps any labels
                    // that jump to it.
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = AccessTools.Method(typeof(Plugin), nameof(SkipBlockReduction));
                    return code;
                }
            }
            Log.LogError("Humanoid.BlockAttack mudou (teste de stagger não encontrado); quebra de guarda fica como no vanilla.");
            return code;
        }

        private static bool SameLocal(CodeInstruction ldloc, object stlocOperand)
        {
            // LocalBuilder operands match by local index; other operand forms are compared with
            // Equals.
            return ldloc.operand is LocalBuilder a && stlocOperand is LocalBuilder b
                ? a.LocalIndex == b.LocalIndex
                : object.Equals(ldloc.operand, stlocOperand);
        }

        private static bool StaggerHook(Character self, float damage, Vector3 dir, HitData hit)
        {
            var ctx = Current;
            if (ctx != null && ctx.Applies)
                damage *= Pick(ctx.Kind, StaggerBuckler, StaggerRound, StaggerTower);

            bool broke = AddStaggerDamage(self, damage, dir, hit);
            // Read later by SkipBlockReduction in the same block.
            if (ctx != null) ctx.Staggered = broke;
            return broke;
        }

        private static bool SkipBlockReduction()
        {
            var ctx = Current;
            // Without a context or a full stagger bar, it returns false, the value the branch
            // would see when the guard holds.
            if (ctx == null || !ctx.Staggered) return false;
            // When the guard broke, non-player or non-shield blocks keep the vanilla result
            // (true); player shield blocks return false when GuardBreakStillBlocks is on, so the
            // block reduction still happens.
            return !(ctx.Applies && GuardBreakStillBlocks.Value);
        }

        // ---------------- stagger do hit bloqueado ----------------

        // guarda o hit bloqueado com escudo
        private static void BlockPostfix(HitData hit, bool __result, Ctx __state)
        {
            // Records only blocks that BlockAttack reports as successful and that used a player's
            // shield.
            if (__state != null && __state.Applies && __result)
            {
                lastBlockedHit = hit;
                lastBlockedKind = __state.Kind;
            }
        }

        // só o stagger que o hit bloqueado aplica ao jogador
        private static void DamageStaggerPrefix(ref float __0, HitData __2)
        {
            // Matching is by reference. Only that exact HitData object is scaled, and it stays
            // recorded until the next successful shield block replaces it.
            if (__2 != null && ReferenceEquals(__2, lastBlockedHit))
                __0 *= Pick(lastBlockedKind, StaggerBuckler, StaggerRound, StaggerTower);
        }

        // ---------------- custo de stamina do bloqueio ----------------

        private static void StaminaPostfix(ref float __1)
        {
            var ctx = Current;
            // StaminaScaled keeps a second call within the same block from multiplying the cost
            // again.
            if (ctx == null || !ctx.Applies || ctx.StaminaScaled) return;
            ctx.StaminaScaled = true;

            // parry (janela curta) fica como está — não mexe no bônus de sucesso de parry do jogo
            if (ctx.Kind != Kind.Tower && ctx.BlockTimer >= 0f && ctx.BlockTimer < 0.25f) return;
            if (__1 <= 0f) return; // "não gasta" continua "não gasta"

            // Example: a round shield at 0.85 turns a cost of 20 into 17.
            __1 *= Pick(ctx.Kind, StaminaBuckler, StaminaRound, StaminaTower);
        }
    }
}
