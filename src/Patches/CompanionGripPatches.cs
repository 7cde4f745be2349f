/*
 * Harmony hooks for companion climbing grips and for game events the plugin reacts to. Grips are
 * recognised by a CompanionGripTag component: they can refuse an accidental release, release
 * locally when they lack a PhotonView, become non-interactible once expired, and show a custom
 * name. The other patches forward pass-out, per-tick death grace, instant death, campfire
 * lighting, pings and quicksave save, load and delete to Plugin. KillPlaneDeathContextPatch raises
 * a flag around KillPlane collisions, and the DieInstantly prefix reads it.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using PeakCompanion.Core;
using PeakCompanion.UI;

namespace PeakCompanion.Patches
{
    // 伙伴握点（带 CompanionGripTag）的 CancelHandle 处理：
    // 需要时拦截误触发的松手；握点没有 PhotonView 时改为本地直接松手。
    [HarmonyPatch(typeof(CharacterClimbing), "CancelHandle")]
    internal static class CompanionGripCancelHandlePatch
    {
        /// <summary>
        /// Returning true lets vanilla CancelHandle run and false skips it. Characters not on a
        /// handle, and handles without the tag, always pass through.
        /// </summary>
        private static bool Prefix(CharacterClimbing __instance, bool grabWall)
        {
            if (__instance == null)
                return true;

            Character character = __instance.GetComponent<Character>();
            if (character == null || character.data == null || character.data.currentClimbHandle == null)
                return true;

            ClimbHandle handle = character.data.currentClimbHandle;

            // 只拦截带 CompanionGripTag 的握点（宠物伙伴专属）
            if (handle.GetComponent<CompanionGripTag>() == null)
                return true;

            // Plugin decides, given grabWall, whether this release counts as accidental. If it
            // does, the character stays on the grip.
            if (Plugin.ShouldBlockAccidentalGripCancel(character, grabWall))
                return false;

            // PhotonView 存在时：走原版联网路径
            if (handle.GetComponent<PhotonView>() != null)
                return true;

            // 无 PhotonView 的离线兜底：跳过原版 CancelHandle，直接在本地松手。
            try
            {
                // Calls the unhang RPC handler directly with the climber's PhotonView, so the
                // release happens as a plain local method call.
                handle.RPCA_UnHang(character.photonView);
            }
            catch (Exception ex)
            {
                Plugin.LogSource?.LogWarning($"[CompanionGrip] 离线兜底松手异常: {ex.Message}");
            }

            // The original is skipped in both outcomes, and a failure is only logged.
            return false;
        }
    }

    // 已过期的伙伴握点不可交互。
    [HarmonyPatch(typeof(ClimbHandle), nameof(ClimbHandle.IsInteractible))]
    internal static class CompanionGripInteractiblePatch
    {
        private static void Postfix(ClimbHandle __instance, ref bool __result)
        {
            // This patch only narrows the result: a handle that is already non-interactible stays
            // so, and an unexpired tag leaves the result unchanged.
            if (!__result || __instance == null)
                return;

            CompanionGripTag tag = __instance.GetComponent<CompanionGripTag>();
            if (tag != null && tag.IsExpired)
                __result = false;
        }
    }

    [HarmonyPatch(typeof(ClimbHandle), nameof(ClimbHandle.GetName))]
    internal static class CompanionGripNamePatch
    {
        private static bool Prefix(ClimbHandle __instance, ref string __result)
        {
            if (__instance == null)
                return true;

            CompanionGripTag tag = __instance.GetComponent<CompanionGripTag>();
            if (tag != null)
            {
                // A tag without a label falls back to the localized "{0}'s Hand" form filled with
                // Loc.Name. Returning false keeps the original GetName from overwriting the
                // result.
                __result = string.IsNullOrWhiteSpace(tag.DisplayLabel)
                    ? Loc.F("{0}的手", "{0}'s Hand", Loc.Name)
                    : tag.DisplayLabel;
                return false;
            }
            return true;
        }
    }

    // --- 本地角色昏迷通知 ---
    [HarmonyPatch(typeof(Character), "RPCA_PassOut")]
    internal static class CharacterPassOutPatch
    {
        private static void Postfix(Character __instance)
        {
            // Exceptions from the Plugin callback are swallowed so that the original RPC handler's
            // flow is not disturbed.
            if (__instance == null || !__instance.IsLocal) return;
            try
            {
                Plugin.NotifyLocalPlayerPassedOut(__instance);
            }
            catch { }
        }
    }

    // --- 本地角色每个物理 tick 的死亡宽限处理 ---
    [HarmonyPatch(typeof(Character), "UpdateVariablesFixed")]
    internal static class CharacterDeathGracePatch
    {
        private static void Postfix(Character __instance)
        {
            if (__instance == null || !__instance.IsLocal) return;
            try
            {
                // Runs after every fixed update of the local character, so the grace logic sees
                // this tick's variables.
                Plugin.ApplySacrificeDecisionGrace(__instance);
            }
            catch { }
        }
    }

    // --- 标记当前是否处于 KillPlane 触发的死亡流程中 ---
    [HarmonyPatch(typeof(Peak.KillPlane), "OnCollisionStay")]
    internal static class KillPlaneDeathContextPatch
    {
        /// <summary>
        /// Shared static flag that is true only while KillPlane.OnCollisionStay is executing.
        /// </summary>
        internal static bool IsInsideKillPlaneDeath;

        private static void Prefix()
        {
            IsInsideKillPlaneDeath = true;
        }

        /// <summary>
        /// A finalizer runs even when the original throws, so the flag never stays set after a
        /// failed collision.
        /// </summary>
        private static void Finalizer()
        {
            IsInsideKillPlaneDeath = false;
        }
    }

    // --- DieInstantly 石化拦截 ---
    // KillPlane 触发的死亡放行原版；其余情况由 Plugin 判断是否改为石化处理。
    [HarmonyPatch(typeof(Character), nameof(Character.DieInstantly))]
    internal static class CharacterDieInstantlyPetrifyPatch
    {
        private static bool Prefix(Character __instance)
        {
            if (__instance == null || !__instance.IsLocal) return true;
            // A DieInstantly call made from inside a KillPlane collision keeps the vanilla death.
            // Petrification is only considered for other causes.
            if (KillPlaneDeathContextPatch.IsInsideKillPlaneDeath) return true;
            try
            {
                // Returning false cancels the death. If the check throws, the vanilla death
                // proceeds.
                if (Plugin.ShouldInterceptPetrifyDeath(__instance))
                    return false;
            }
            catch { }
            return true;
        }
    }

    // --- 篝火点燃(Campfire.Light_Rpc) ---
    [HarmonyPatch(typeof(Campfire), "Light_Rpc")]
    internal static class CampfireLightPatch
    {
        private static void Postfix(Campfire __instance)
        {
            if (__instance == null) return;
            try
            {
                // Fires for every campfire lit through this RPC, with no filter on who lit it.
                Plugin.NotifyCampfireLit(__instance);
            }
            catch { }
        }
    }

    // --- 本地玩家 ping（PointPinger.ReceivePoint_Rpc）---
    [HarmonyPatch(typeof(PointPinger), "ReceivePoint_Rpc")]
    internal static class PointPingerPatch
    {
        private static void Postfix(PointPinger __instance, UnityEngine.Vector3 point, UnityEngine.Vector3 hitNormal)
        {
            if (__instance == null || __instance.character == null) return;
            try
            {
                // 只认本机角色发出的 ping。
                if (!__instance.character.IsLocal) return;
                // Forwards the pinged point and surface normal as they were received.
                Plugin.NotifyLocalPlayerPing(point, hitNormal);
            }
            catch { }
        }
    }

    // --- 快速存档的保存 / 载入 / 删除通知 ---
    [HarmonyPatch(typeof(Peak.Quicksave))]
    internal static class QuicksaveBagPatch
    {
        [HarmonyPatch("SaveNow")]
        [HarmonyPostfix]
        private static void OnQuicksaveSaveNowPostfix()
        {
            try
            {
                Plugin.NotifyQuicksaveSaved();
            }
            catch (System.Exception e)
            {
                // Each of the save, load and delete hooks logs a failure instead of propagating
                // it, so the quicksave operation itself completes.
                Plugin.LogSource?.LogWarning($"[QuicksaveBagPatch] SaveNow Postfix 异常: {e.Message}");
            }
        }

        [HarmonyPatch("FinalizeRunSetup")]
        [HarmonyPostfix]
        private static void OnQuicksaveFinalizeRunSetupPostfix()
        {
            try
            {
                // Passes the current run id as a string, or an empty string when there is no
                // RunManager or its id is Guid.Empty.
                Plugin.NotifyQuicksaveLoaded(
                    RunManager.Instance != null && RunManager.Instance.RunId != System.Guid.Empty
                        ? RunManager.Instance.RunId.ToString()
                        : string.Empty);
            }
            catch (System.Exception e)
            {
                Plugin.LogSource?.LogWarning($"[QuicksaveBagPatch] FinalizeRunSetup Postfix 异常: {e.Message}");
            }
        }

        [HarmonyPatch("DestroySaveData")]
        [HarmonyPostfix]
        private static void OnQuicksaveDestroySaveDataPostfix()
        {
            try
            {
                Plugin.NotifyQuicksaveDestroyed();
            }
            catch (System.Exception e)
            {
                Plugin.LogSource?.LogWarning($"[QuicksaveBagPatch] DestroySaveData Postfix 异常: {e.Message}");
            }
        }
    }
}
