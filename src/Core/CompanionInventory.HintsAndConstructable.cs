/*
 * Turns a stored item's category into a short localized hint of what the companion can do with it,
 * tears the component down on destroy, and places constructable devices. Placement spawns a hidden
 * networked copy of the item high above the target and waits a frame. It then asks that copy's
 * Constructable to build at the real spot through a buffered Photon RPC, and builds a local
 * instance if no RPC could be sent. Reflection handles to game members are resolved once and may
 * be null.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Newtonsoft.Json;
using PeakCompanion.UI;
using PeakCompanion.Visual;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Reflection;
using UnityEngine.UI;
using Zorro.Core;

namespace PeakCompanion.Core;

// Bag behavior + world item spawning + network sync.
public sealed partial class CompanionInventory : MonoBehaviour
{
    public string ActiveHugShareLabel { get; private set; } = string.Empty;
    private float _parasolFallbackYDrag = 0.85f;
    private float _parasolFallbackXZDrag = 0.45f;
    private float _lastBadgeBarRatio = -1f;

    /// <summary>
    /// A null info gets the generic carry hint. Otherwise the category string picks the text by
    /// exact, case-sensitive match, and unknown categories fall through to the same storage-only
    /// text as player_only.
    /// </summary>
    private static string DescribeCapabilityHint(ItemInfoDto? info)
    {
        if (info == null)
        {
            return Loc.T("随身保管", "Carry");
        }

        switch (info.Category)
        {
            case "consumable":
                // Consumables prefer the item's own compact effect text for the current language,
                // and fall back to a generic feed/heal line when that text is null, empty or
                // whitespace.
                var fx = Loc.IsChinese ? info.CompactEffect : info.CompactEffectEn;
                if (string.IsNullOrWhiteSpace(fx))
                {
                    return Loc.T("可给玩家或队友食用/急救", "Can feed/heal player or teammate");
                }
                return fx;
            case "rope": return Loc.T("可在标记点或玩家附近部署绳索", "Can deploy climbable rope");
            case "piton": return Loc.T("可在标记岩壁打入可攀爬岩钉", "Can hammer a piton into rock");
            case "vine": return Loc.T("可从玩家侧向标记岩壁架设藤蔓/链桥", "Can shoot a vine/chain bridge");
            case "magic_bean": return Loc.T("可在标记点种下参天魔豆茎", "Can plant a climbable beanstalk");
            case "flare": return Loc.T("可在标记点点燃并投放信号弹", "Can light & drop a flare");
            case "constructable": return Loc.T("可在标记点放置该可建造装置", "Can place this constructable");
            case "rescue_hook": return Loc.T("可按原版方式向准星/标点岩壁或队友发射救援抓钩", "Fires Rescue Hook natively at wall or teammate");
            // Loc.F formats the text for the current language with Loc.Name filling {0}, as in
            // every other F case here.
            case "bugle": return Loc.F("{0}可在身边吹响号角触发祝福/士气", "{0} plays bugle buff nearby", Loc.Name);
            case "scoutmaster_bugle": return Loc.T("⚠ 侦察长号角：须玩家二次确认才会吹响", "⚠ Scoutmaster Bugle: confirm required");
            case "blowdart": return Loc.F("{0}可飞出瞄准队友或标记方向发射吹箭", "{0} fires blowdart at teammate/ping", Loc.Name);
            case "glider": return Loc.T("可展开自用，按 C 贴贴共享滑翔与防晒（坠落自动撑伞）", "Opens cleanly; press C to hug & share glide/shade (auto-opens on fall)");
            case "hug_share": return Loc.T("伴侣可持有/开关，按 C 贴贴同步共享原版能力与真实负重", "Companion holds/toggles; press C to hug & share native buff + weight");
            case "balloon": return Loc.T("可直接把气球系在玩家或队友身上减重", "Ties buoyancy balloons onto player/ally");
            case "hazard_throw": return Loc.F("{0}会飞去远处标记点安全投出/引爆", "{0} throws safely at distant ping", Loc.Name);
            case "throwable": return Loc.F("{0}可朝目标或标记点丢出/放陷阱", "{0} can throw or place trap at target/ping", Loc.Name);
            case "high_cost_confirm": return Loc.T("⚠ 传送类特殊道具：须玩家二次确认才会触发", "⚠ Warp item: confirm required");
            case "light": return Loc.F("照明并在按 C 抱{0}时增强驱寒保暖", "Illuminates & boosts C-hug warmth with {0}", Loc.Name);
            case "native_action": return Loc.F("{0}可走原版原生方式直接触发该道具效果", "{0} activates this item natively", Loc.Name);
            case "player_only": return Loc.F("仅由{0}代为保管，使用时直接丢回玩家面前亲自操作", "Storage only; drops in front of you when used", Loc.Name);
            default: return Loc.F("仅由{0}代为保管，使用时直接丢回玩家面前亲自操作", "Storage only; drops in front of you when used", Loc.Name);
        }
    }

    private void OnDestroy()
    {
        // Unsubscribing first keeps scene-load callbacks from reaching a destroyed component.
        // Persistence sync is wrapped so that a failure there still lets the rest of the teardown
        // run.
        SceneManager.sceneLoaded -= OnSceneLoaded;
        try { SyncSessionPersistence(); } catch {}
        CloseBagMenu();
        ClearHugAbilityShare(StateSampler.TryGetLocalCharacter());
        StopParasolGlide(null, true);
        CleanupActiveBingBongDisplay();
        _lightRig?.Dispose();
        _lightRig = null;
        // Each badge material is destroyed and its field nulled, so a repeated teardown skips it.
        if (_badgeMat != null) { Destroy(_badgeMat); _badgeMat = null; }
        if (_badgeBarBgMat != null) { Destroy(_badgeBarBgMat); _badgeBarBgMat = null; }
        if (_badgeBarFillMat != null) { Destroy(_badgeBarFillMat); _badgeBarFillMat = null; }
    }

    private string _bagOwnerRunId = string.Empty;
    private string _lastObservedRunId = string.Empty;
    private string _lastObservedSceneName = string.Empty;
    private string _pendingQuicksaveRunId = string.Empty;
    /// <summary>
    /// Both times start at -999, far below any game clock value.
    /// </summary>
    private float _lastAutoAidTime = -999f;
    private float _nextAutoPluckAt = -999f;
    /// <summary>
    /// Looked up by name with public and non-public instance flags. The result is null when no such
    /// member exists, so it must be checked before use.
    /// </summary>
    private static readonly MethodInfo? UpdateWeightMethod =
        typeof(CharacterAfflictions).GetMethod("UpdateWeight", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    private static readonly MethodInfo? IncrementPermanentItemsPlacedMethod =
        typeof(GameUtils).GetMethod("IncrementPermanentItemsPlaced", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    private static readonly FieldInfo? RescueHookIsPullingField =
        typeof(RescueHook).GetField("isPulling", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    /// <summary>
    /// Static, so this timestamp is shared by every inventory instance.
    /// </summary>
    private static float _lastGroundedRegenBoostAt = -999f;
    private static Color _nativeFuelFillColor = new Color(0.98f, 0.87f, 0.44f, 1f);
    private static Color _nativeFuelBgColor = new Color(0.08f, 0.09f, 0.12f, 0.86f);

    /// <summary>
    /// Yields one frame between spawning the carrier and sending the RPC, then waits 0.45 seconds
    /// before any cleanup.
    /// </summary>
    private IEnumerator DeployLocalConstructableNetworkedRoutine(Item? prefab, Vector3 pos, Quaternion rot)
    {
        GameObject? tempAnchor = null;
        bool rpcSent = false;
        try
        {
            // The carrier goes 220 units above the target and its out value is discarded. Any
            // exception is logged and leaves tempAnchor null, which forces the local fallback.
            tempAnchor = SpawnHiddenTempNetworkedItem(prefab!, pos + Vector3.up * 220f, Quaternion.identity, out _, false, false);
        }
        catch (Exception ex)
        {
            _log?.LogWarning($"[Bag:Constructable] 实例化无PV装置临时载体异常: {ex.Message}");
        }

        // Gives the newly spawned carrier a frame before its Constructable is looked up.
        yield return null;

        try
        {
            if (tempAnchor != null)
            {
                // Inactive children are included because the carrier was spawned hidden.
                var constructable = tempAnchor.GetComponentInChildren<Constructable>(includeInactive: true);
                if (constructable != null && constructable.photonView != null)
                {
                    // AllBuffered runs the build on every current client and replays it to players
                    // who join later.
                    constructable.photonView.RPC("CreatePrefabRPC", RpcTarget.AllBuffered, pos, rot);
                    rpcSent = true;
                }
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning($"[Bag:Constructable] CreatePrefabRPC 发送异常: {ex.Message}");
        }

        if (!rpcSent)
        {
            try
            {
                // The fallback builds only on this client, from the prefab's own Constructable,
                // and is skipped when no constructed prefab is set.
                var baseConstructable = prefab != null ? prefab.GetComponentInChildren<Constructable>(includeInactive: true) : null;
                if (baseConstructable != null && baseConstructable.constructedPrefab != null)
                {
                    UnityEngine.Object.Instantiate(baseConstructable.constructedPrefab, pos, rot);
                }
            }
            catch {}
        }

        // Waits briefly before an unused anchor is destroyed; an anchor that sent the buffered RPC
        // stays, since destroying its photonView would drop the build for players who join later.
        yield return new WaitForSeconds(0.45f);

        if (tempAnchor != null && !rpcSent)
        {
            // Only a carrier that sent nothing is removed. The network destroy is tried first, and
            // a plain Unity destroy is used if it throws.
            try { PhotonNetwork.Destroy(tempAnchor); } catch { UnityEngine.Object.Destroy(tempAnchor); }
        }
    }
}
