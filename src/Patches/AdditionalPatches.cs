/*
 * Harmony patches that add companion effects to the local character. The camera postfix re-syncs
 * the first-person companion attachment after the camera's LateUpdate. The weight postfix adds the
 * shared carry load on top of vanilla weight. The sun-heat prefix skips heating while an open
 * parasol is shared. The fixed-update postfix adds extra grounded stamina during a hug. All
 * companion state is read from CompanionInventory, and RefreshNow lets other code re-run the
 * patched UpdateWeight on demand.
 */
using System;
using HarmonyLib;
using UnityEngine;
using PeakCompanion.Core;

namespace PeakCompanion.Patches
{
    // 原版镜头 LateUpdate 完成后，同步第一人称下的伙伴挂点。
    [HarmonyPatch(typeof(MainCameraMovement), "LateUpdate")]
    internal static class CameraAttachSyncPatch
    {
        /// <summary>
        /// Postfix, so the sync reads the camera pose that the original LateUpdate has already set.
        /// </summary>
        [HarmonyPostfix]
        private static void OnAfterMainCameraLateUpdate()
        {
            PeakCompanion.Core.CompanionController.SyncFirstPersonAttachmentAfterCamera();
        }
    }

    // 在原版重量结算之后，把伙伴共享背负的重量叠加到本地角色的 Weight 状态上。
    [HarmonyPatch(typeof(CharacterAfflictions), "UpdateWeight")]
    internal static class CompanionSharedWeightPatch
    {
        /// <summary>
        /// Built once at class load. It stays null if UpdateWeight cannot be found, and RefreshNow
        /// then does nothing.
        /// </summary>
        private static readonly Action<CharacterAfflictions> InvokeUpdateWeight = BuildInvoker();

        private static Action<CharacterAfflictions> BuildInvoker()
        {
            System.Reflection.MethodInfo updateWeight = AccessTools.Method(
                typeof(CharacterAfflictions), "UpdateWeight");
            if (updateWeight == null)
                return null;

            return AccessTools.MethodDelegate<Action<CharacterAfflictions>>(updateWeight);
        }

        // 立即重新结算重量状态。
        internal static void RefreshNow(CharacterAfflictions afflictions)
        {
            // Calling through the delegate runs the patched method, so the Postfix below also adds
            // the shared load.
            if (afflictions == null || InvokeUpdateWeight == null)
                return;
            InvokeUpdateWeight(afflictions);
        }

        // 仅作用于本地、非骷髅角色。
        private static void Postfix(CharacterAfflictions __instance)
        {
            if (__instance == null || __instance.character == null || !__instance.character.IsLocal)
                return;
            if (__instance.character.data != null && __instance.character.data.isSkeleton)
                return;
            // The load is in carry units. At or below 0.001 there is nothing to add, and the
            // vanilla weight stands.
            float load = CompanionInventory.ActiveSharedCarryWeightUnits;
            if (load <= 0.001f)
                return;
            float currentWeight = __instance.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight);
            // Each unit adds 0.025 to Weight, so a shared load of 8 units raises a 0.30 status to
            // 0.50.
            __instance.SetStatus(
                CharacterAfflictions.STATUSTYPE.Weight,
                currentWeight + load * 0.025f,
                true);
        }
    }

    // 本地角色与伙伴共享打开的遮阳伞时，跳过原版日晒加热。
    [HarmonyPatch(typeof(CharacterAfflictions), "AddSunHeat")]
    internal static class CompanionSharedParasolSunShadePatch
    {
        // 返回 false 即跳过原方法。
        private static bool Prefix(CharacterAfflictions __instance)
        {
            if (__instance == null || __instance.character == null || !__instance.character.IsLocal)
                return true;
            if (CompanionInventory.IsLocalSharingOpenParasol)
                return false;
            return true;
        }
    }

    // 拥抱中贴地（非攀爬）时，每个物理 tick 额外补充体力：
    // 补充量 = 原版贴地回复速率 × 当前加成系数；体力已满则不补。
    [HarmonyPatch(typeof(Character), "UpdateVariablesFixed")]
    internal static class CompanionHugGroundedRegenPatch
    {
        private const float NativeStaminaRegenPerSec = 0.2f;

        private static readonly Func<Character, bool> InvokeCanRegenStamina = BuildCanRegenInvoker();

        private static Func<Character, bool> BuildCanRegenInvoker()
        {
            System.Reflection.MethodInfo canRegen = AccessTools.Method(
                typeof(Character), "CanRegenStamina");
            if (canRegen == null)
                return null;

            // CanRegenStamina 非公开，通过委托调用以避免每 tick 反射。
            return AccessTools.MethodDelegate<Func<Character, bool>>(canRegen);
        }

        private static void Postfix(Character __instance)
        {
            if (__instance == null || !__instance.IsLocal || __instance.inAirport)
                return;
            if (!CompanionInventory.IsLocalHuggingActive)
                return;
            float bonus = CompanionInventory.ActiveHugGroundedRegenBonusRatio;
            if (bonus <= 0.0001f)
                return;

            CharacterData data = __instance.data;
            if (data == null || data.dead || data.passedOut || data.fullyPassedOut)
                return;

            // 原版贴地回体力条件：贴地且不在任何攀爬状态。
            if (!data.isGrounded || data.isClimbing || data.isRopeClimbing || data.isVineClimbing)
                return;
            // The game's own CanRegenStamina check must also pass. If that method was not found,
            // the bonus is never applied.
            if (InvokeCanRegenStamina == null || !InvokeCanRegenStamina(__instance))
                return;

            float maxStamina = __instance.GetMaxStamina();
            // Skips when stamina is within 0.0005 of max, so a full bar is not topped up.
            if (data.currentStamina >= maxStamina - 0.0005f)
                return;

            // The gain per tick is fixedDeltaTime × 0.2 × bonus. At 0.02 s and a bonus of 0.5 that
            // is 0.002 stamina, added on top of vanilla regen.
            __instance.AddStamina(Time.fixedDeltaTime * NativeStaminaRegenPerSec * bonus);
            // Recorded only after stamina was actually added this tick.
            CompanionInventory.MarkGroundedRegenBoostTick();
        }
    }
}
