/*
 * Works out where a companion places a deployable item and then places it.
 * TryResolveToolDeployPoint picks the anchor. It prefers the player's ping, which
 * TryValidatePingCandidate checks for age, for distance from the player's body or head, for
 * contact with terrain (ValidateAndSnapTerrainAnchor) and for slope
 * (CheckSurfaceNormalAcceptable). When there is no ping, or the ping may be bypassed, it falls
 * back to TryFindNearbyDeploySurface. TryDeployNetworkedConstructable then either revives a downed
 * teammate, for Scout Effigy items, or spawns the constructed prefab. Depending on the PhotonView
 * and room state, that spawn goes through a master relay, a room object, a player-owned Photon
 * instance, a networked coroutine or a plain local Instantiate. Every rejection becomes a
 * localized message, most of them built by FormatSurfaceRejectionError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using BepInEx.Logging;
using PeakCompanion.UI;
using Photon.Pun;

namespace PeakCompanion.Core
{
    public sealed partial class CompanionInventory : MonoBehaviour
    {
        /// <summary>
        /// Returns true with a success message or false with a reason. The outer try turns any
        /// exception into a "Constructable error" message and false. pos and normal are the anchor
        /// point and surface normal the item is placed against.
        /// </summary>
        private bool TryDeployNetworkedConstructable(Item prefab, Character? local, string? targetSpecifier, Vector3 pos, Vector3 normal, out string message)
        {
            try
            {
                // The effigy check searches inactive children too and runs first, so an effigy
                // item never reaches the constructable spawn below.
                if (prefab.GetComponentInChildren<ScoutEffigy>(true) != null)
                {
                    var deadCharacters = new List<Character>();
                    // The roster comes from PlayerHandler, or from Character.AllCharacters when
                    // that returns null. The filter matches HasAnyRevivableTeammate, so keep the
                    // two in step or a precheck and this branch could disagree.
                    var resolvedCharacters = PlayerHandler.GetAllPlayerCharacters();
                    if (resolvedCharacters == null)
                    {
                        resolvedCharacters = Character.AllCharacters;
                    }

                    if (resolvedCharacters != null)
                    {
                        for (var i = 0; i < resolvedCharacters.Count; i++)
                        {
                            var character = resolvedCharacters[i];
                            // Bots, the scoutmaster and characters without data are skipped, so
                            // they can never be picked for revival.
                            if (character == null || character.isBot || character.isScoutmaster || character.data == null)
                            {
                                continue;
                            }

                            if (character.data.dead || character.data.fullyPassedOut)
                            {
                                deadCharacters.Add(character);
                            }
                        }
                    }

                    // Returns before any RPC, sound or stat change when nobody is down.
                    if (deadCharacters.Count == 0)
                    {
                        message = Loc.T("当前没有阵亡或彻底昏迷的队友需要复活，未消耗童子军雕像。", "No dead or fully passed-out teammate to revive; Scout Effigy was not consumed.");
                        return false;
                    }

                    Character? targetCharacter = null;
                    // A named target is honoured only if it resolves to one of the collected
                    // downed characters; an unknown or still-alive name falls through to a random
                    // pick.
                    if (!string.IsNullOrWhiteSpace(targetSpecifier))
                    {
                        var resolved = ItemInspector.ResolveTargetCharacter(targetSpecifier, out _);
                        if (resolved != null && deadCharacters.Contains(resolved))
                        {
                            targetCharacter = resolved;
                        }
                    }

                    if (targetCharacter == null)
                    {
                        // Random.Range with ints excludes the upper bound, so with 3 downed
                        // teammates the index is 0, 1 or 2.
                        targetCharacter = deadCharacters[UnityEngine.Random.Range(0, deadCharacters.Count)];
                    }

                    // The revive point sits one metre above the anchor: an anchor of (10, 5, 3)
                    // revives at (10, 6, 3).
                    var revivePos = pos + Vector3.up * 1.0f;
                    if (targetCharacter.photonView != null)
                    {
                        // The revive RPC goes to every client so all of them move and revive the
                        // character; it is skipped when the character has no PhotonView.
                        targetCharacter.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, revivePos, false, -1);
                    }

                    PlayItemUsedSfx(prefab, revivePos);

                    // Stat bookkeeping has its own empty catch, so a failure there cannot turn a
                    // finished revive into the outer error result.
                    try
                    {
                        var achievementManager = Zorro.Core.Singleton<AchievementManager>.Instance;
                        achievementManager?.AddToRunBasedInt((RUNBASEDVALUETYPE)2, 1);
                        if (GameUtils.instance != null)
                        {
                            // IncrementPermanentItemsPlacedMethod is invoked only when both it and
                            // GameUtils.instance are present.
                            IncrementPermanentItemsPlacedMethod?.Invoke(GameUtils.instance, null);
                        }
                    }
                    catch
                    {
                    }

                    _log?.LogInfo($"[Bag:ScoutEffigy] 已按原版复活队友 {targetCharacter.characterName} @ {revivePos}");
                    message = Loc.F("{0}放下了童子军雕像，将队友「{1}」当场复活了！",
                        "{0} placed the Scout Effigy and revived '{1}'!", Loc.Name, targetCharacter.characterName);
                    return true;
                }

                // Non-effigy items must carry a Constructable with a constructedPrefab; otherwise
                // nothing is spawned.
                var constructable = prefab.GetComponentInChildren<Constructable>(true);
                if (constructable == null || constructable.constructedPrefab == null)
                {
                    message = Loc.T("该装置缺少可放置的预制体。", "Constructable prefab not found.");
                    return false;
                }

                var actualSpawn = pos;
                // The object leans with the surface only when angleToNormal is set and the normal
                // is non-zero; otherwise it stands upright on world up.
                var up = constructable.angleToNormal && normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
                var sourceCamera = ScoutCamera.ResolveMainCamera();
                // The facing comes from the player's look direction, or else the main camera's
                // forward, or else world forward, flattened onto the plane at right angles to up
                // so the object faces the player level with the surface.
                var lookDir = Vector3.ProjectOnPlane(
                    local != null && local.data != null && local.data.lookDirection.sqrMagnitude > 0.001f
                        ? local.data.lookDirection.normalized
                        : sourceCamera != null
                            ? sourceCamera.transform.forward
                            : Vector3.forward,
                    up);
                // Flattening gives a zero vector when the look runs along up, for example when
                // looking straight down onto flat ground, so world forward is tried next.
                if (lookDir.sqrMagnitude < 0.001f)
                {
                    lookDir = Vector3.ProjectOnPlane(Vector3.forward, up);
                }

                // World forward also flattens to zero when up is parallel to it, such as a wall
                // facing along z, so world right is the last resort; this keeps LookRotation from
                // getting a degenerate forward.
                if (lookDir.sqrMagnitude < 0.001f)
                {
                    lookDir = Vector3.ProjectOnPlane(Vector3.right, up);
                }

                var rot = Quaternion.LookRotation(lookDir.normalized, up);

                GameObject? spawnedObject = null;
                if (constructable.constructedPrefab.GetComponent<PhotonView>() != null)
                {
                    // CheckpointFlag 需要把 spawnId 作为构造参数，让已在局内的其他玩家以同一个 ID 生成视觉旗子。
                    // 如果再把它交给 master client 的 _instantiate 队列，主机上已有的旗子会抢先占用该 spawnId，
                    // 导致非主机看到的那份旗子被误判成重复物体而销毁，出现“只有主机能看到旗子”的问题。
                    var hasCheckpoint = constructable.constructedPrefab.GetComponent<CheckpointFlag>() != null;
                    // The master relay is used only for non-checkpoint prefabs, when
                    // ShouldUseMasterItemRelay allows it and the request is accepted. Success is
                    // then reported at once, and no object is spawned in this method.
                    if (!hasCheckpoint && ShouldUseMasterItemRelay() && PeakCompanion.Network.PhotonSync.Instance.RequestMasterSpawnItem(PeakCompanion.Network.MasterItemRelay.SpawnModeConstructableWithPV, prefab.itemID, constructable.constructedPrefab.name, null, actualSpawn, rot, Vector3.zero, Vector3.zero))
                    {
                        _log?.LogInfo($"[Bag:Constructable] 已请求房主部署房间装置 {constructable.constructedPrefab.name} @ {actualSpawn}");
                        message = Loc.F("{0}已在目标位置放好了「{1}」！",
                            "{0} placed '{1}' at the target spot!", Loc.Name, _cachedInfo?.Name ?? constructable.constructedPrefab.name);
                        return true;
                    }

                    // The master client spawns a room object, which is not tied to a player's
                    // ownership; other clients, and checkpoint flags always, use a player-owned
                    // PhotonNetwork.Instantiate.
                    spawnedObject = (!hasCheckpoint && PhotonNetwork.IsMasterClient)
                        ? PhotonNetwork.InstantiateRoomObject(constructable.constructedPrefab.name, actualSpawn, rot)
                        : PhotonNetwork.Instantiate(constructable.constructedPrefab.name, actualSpawn, rot);
                }
                else
                {
                    // Prefabs without a PhotonView cannot go through PhotonNetwork, so in an
                    // online room placement goes through DeployLocalConstructableNetworkedRoutine.
                    // The method reports success as soon as the coroutine starts.
                    var relaySync = PeakCompanion.Network.PhotonSync.Instance;
                    if (relaySync != null && relaySync.IsInOnlineRoom)
                    {
                        StartCoroutine(DeployLocalConstructableNetworkedRoutine(prefab, actualSpawn, rot));
                        try
                        {
                            if (GameUtils.instance != null)
                            {
                                IncrementPermanentItemsPlacedMethod?.Invoke(GameUtils.instance, null);
                            }
                        }
                        catch
                        {
                        }

                        _log?.LogInfo($"[Bag:Constructable] 已通过 CreatePrefabRPC 联机部署无PV装置 {constructable.constructedPrefab.name} @ {actualSpawn}");
                        message = Loc.F("{0}已在目标位置放好了「{1}」！",
                            "{0} placed '{1}' at the target spot!", Loc.Name, _cachedInfo?.Name ?? constructable.constructedPrefab.name);
                        return true;
                    }

                    // Offline, the prefab is instantiated locally with plain Unity instantiation.
                    spawnedObject = UnityEngine.Object.Instantiate(constructable.constructedPrefab, actualSpawn, rot);
                }

                if (spawnedObject == null)
                {
                    message = Loc.T("放置装置失败。", "Failed to place constructable.");
                    return false;
                }

                // A spawned checkpoint flag is bound to the local player, and only when there is
                // one. An exception from Initialize is swallowed and the binding is still logged.
                if (spawnedObject.TryGetComponent<CheckpointFlag>(out var flag) && local != null)
                {
                    try
                    {
                        flag.Initialize(local);
                    }
                    catch
                    {
                    }
                    _log?.LogInfo($"[Bag:CheckpointFlag] 已为玩家 {local.characterName} 绑定检查点复活旗 @ {actualSpawn}");
                }

                // This stat increment covers the Photon and local-Instantiate paths; the coroutine
                // path above does its own before returning.
                try
                {
                    if (GameUtils.instance != null)
                    {
                        IncrementPermanentItemsPlacedMethod?.Invoke(GameUtils.instance, null);
                    }
                }
                catch
                {
                }
                _log?.LogInfo($"[Bag:Constructable] 已部署装置 {constructable.constructedPrefab.name} @ {actualSpawn}");
                message = Loc.F("{0}已在目标位置放好了「{1}」！",
                    "{0} placed '{1}' at the target spot!", Loc.Name, _cachedInfo?.Name ?? constructable.constructedPrefab.name);
                return true;
            }
            catch (Exception ex)
            {
                message = Loc.F("放置装置异常：{0}", "Constructable error: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 是否存在需要童子军雕像复活的阵亡或彻底昏迷的队伍成员。
        /// </summary>
        private static bool HasAnyRevivableTeammate()
        {
            // Uses the same roster fallback and filter as the effigy branch. It returns true at
            // the first dead or fully passed-out human, and false for a null or empty roster.
            List<Character>? allCharacters = PlayerHandler.GetAllPlayerCharacters();
            if (allCharacters == null)
            {
                allCharacters = Character.AllCharacters;
            }

            if (allCharacters == null)
            {
                return false;
            }

            for (int i = 0; i < allCharacters.Count; i++)
            {
                Character? character = allCharacters[i];
                if (character == null || character.isBot || character.isScoutmaster || character.data == null)
                {
                    continue;
                }

                if (character.data.dead || character.data.fullyPassedOut)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 物品/表面与玩家的手部交互距离（米）。取玩家中心与头部到目标距离中的较小值。
        /// 这是判定“超距”的唯一依据——严禁再用宠物所在位置参与交互距离计算。
        /// </summary>
        private static float ComputePlayerHandDistance(Character local, Vector3 worldPos)
        {
            // A null player gives 0, which passes any range check. Otherwise the nearer of body
            // centre and head wins: centre 3.0 m and head 2.4 m away gives 2.4 m.
            if (local == null) return 0f;
            float dCenter = Vector3.Distance(local.Center, worldPos);
            float dHead = Vector3.Distance(local.Head, worldPos);
            return Mathf.Min(dCenter, dHead);
        }

        /// <summary>
        /// 严格锚定地形/岩壁锚点：必须有真实实体表面，禁止“半空空放”。
        /// 通过 HelperFunctions.LayerType.TerrainMap 层的射线与球体碰撞校验。
        /// 命中时取交点 + 法线，把锚点吸附到真实物体上。
        /// </summary>
        private static bool ValidateAndSnapTerrainAnchor(Vector3 candidatePos, Vector3 candidateNormal, out Vector3 snappedPos, out Vector3 snappedNormal)
        {
            // Outputs start at the candidate and its cleaned-up normal, so every exit leaves
            // usable values even when the result is false.
            snappedPos = candidatePos;
            Vector3 up = candidateNormal.sqrMagnitude > 0.001f ? candidateNormal.normalized : Vector3.up;
            snappedNormal = up;

            // Every probe below hits only TerrainMap colliders and ignores triggers, so
            // non-terrain objects and trigger volumes never count as support.
            int terrainMask = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);

            // 1) 沿候选法线反方向射线（起点沿法线偏移 0.28m，避免起点已在实体内）。
            if (Physics.Raycast(
                candidatePos + up * 0.28f,
                -up,
                out RaycastHit upHit,
                0.78f,
                terrainMask,
                QueryTriggerInteraction.Ignore))
            {
                // Step one starts 0.28 m out along the normal and runs 0.78 m, so it reaches 0.5 m
                // behind the candidate and catches points just in front of or slightly inside a
                // wall or floor.
                snappedPos = upHit.point;
                snappedNormal = upHit.normal.sqrMagnitude > 0.001f ? upHit.normal.normalized : up;
                return true;
            }

            // 2) 从上方垂直向下
            if (Physics.Raycast(
                candidatePos + new Vector3(0f, 0.30f, 0f),
                Vector3.down,
                out RaycastHit downHit,
                0.85f,
                terrainMask,
                QueryTriggerInteraction.Ignore))
            {
                // Step two ignores the normal: it starts 0.30 m above and runs 0.85 m down to 0.55
                // m below the candidate, for normals that point the wrong way.
                snappedPos = downHit.point;
                snappedNormal = downHit.normal.sqrMagnitude > 0.001f ? downHit.normal.normalized : Vector3.up;
                return true;
            }

            // 3) 六向全向小范围短射线：命中最近的地形表面
            Vector3[] dirs =
            {
                Vector3.down,
                Vector3.forward,
                Vector3.back,
                Vector3.left,
                Vector3.right,
                Vector3.up,
            };
            // Step three fires six 0.48 m rays from the candidate and keeps the hit with the
            // smallest distance; bestDist staying at MaxValue means none hit.
            float bestDist = float.MaxValue;
            RaycastHit bestHit = default;
            for (int i = 0; i < dirs.Length; i++)
            {
                if (Physics.Raycast(
                    candidatePos,
                    dirs[i],
                    out RaycastHit rh,
                    0.48f,
                    terrainMask,
                    QueryTriggerInteraction.Ignore) && rh.distance < bestDist)
                {
                    bestDist = rh.distance;
                    bestHit = rh;
                }
            }

            if (bestDist < float.MaxValue)
            {
                snappedPos = bestHit.point;
                snappedNormal = bestHit.normal.sqrMagnitude > 0.001f ? bestHit.normal.normalized : up;
                return true;
            }

            // 4) 射线可能因起点已在实体内而全盲；
            //    用球重叠判断附近是否存在可用地形碰撞，存在则允许在当前点落地。
            if (Physics.CheckSphere(candidatePos, 0.32f, terrainMask, QueryTriggerInteraction.Ignore))
            {
                // Step four catches a start point buried in a collider, where rays from inside
                // report nothing; the candidate and its normal are kept as they are.
                snappedPos = candidatePos;
                snappedNormal = up;
                return true;
            }

            return false;
        }

        /// <summary>
        /// 表面法线合法性预判：
        /// - 倒置天花板/悬垂顶板（normal.y 小于 MinNormalY）：直接拦截。
        /// - 过陡坡度（坡度超过 MaxSlopeAngleFromUp）：按最大允许坡度门禁。
        /// </summary>
        private static bool CheckSurfaceNormalAcceptable(Vector3 normal, in DeploySurfaceOptions opt, bool isFallbackCandidate, out float rejectedSlopeDeg, out bool rejectedCeiling)
        {
            // The checks run in order: ceiling, then the fallback rule, then slope. Only ceiling
            // and slope failures fill in the reason outputs.
            rejectedSlopeDeg = 0f;
            rejectedCeiling = false;

            Vector3 n = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;

            // 倒置顶板 / 天花板：显著朝下的法线（normal.y 低于配置阈值）。
            if (n.y < opt.MinNormalY)
            {
                rejectedCeiling = true;
                // A ceiling rejection also reports its angle from up: with MinNormalY -0.2, a
                // normal (0, -0.5, 0.87) fails and reports about 120°.
                rejectedSlopeDeg = Vector3.Angle(Vector3.up, n);
                return false;
            }

            // fallback 候选的法线 y 分量不得超过 MaxNormalYForFallback。
            if (isFallbackCandidate && n.y > opt.MaxNormalYForFallback)
            {
                // This rejection leaves both reasons unset, so FormatSurfaceRejectionError falls
                // back to its generic no-anchor message.
                return false;
            }

            // 陡坡门禁：由各工具传入的 MaxSlopeAngleFromUp 决定。
            if (opt.MaxSlopeAngleFromUp > 0.1f)
            {
                // A limit of 0.1° or less turns the slope gate off. There is 0.5° of slack: with a
                // 45° limit, 45.4° passes and 45.6° is rejected.
                float slope = Vector3.Angle(Vector3.up, n);
                if (slope > opt.MaxSlopeAngleFromUp + 0.5f)
                {
                    rejectedSlopeDeg = slope;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Priority is ceiling, then steep slope (only when the gate is on and an angle was
        /// recorded), then the generic no-anchor text. That text shows CrosshairSearchRange when it
        /// is above 0.5, and MaxRange otherwise.
        /// </summary>
        private string FormatSurfaceRejectionError(in DeploySurfaceOptions opt, float rejectedSlopeDeg, bool rejectedCeiling)
        {
            string toolLabel = Loc.IsChinese ? opt.ToolLabelZh : opt.ToolLabelEn;
            if (rejectedCeiling)
            {
                return Loc.F("目标表面是倒挂顶板/天花板，无法在此固定「{0}」，请对准岩壁或地面再试。",
                    "Cannot anchor {0} onto an upside-down ceiling/overhang — aim at a rock wall or ground instead.", toolLabel);
            }

            if (opt.MaxSlopeAngleFromUp > 0.1f && rejectedSlopeDeg > 0.1f)
            {
                return Loc.F("目标表面坡度过陡（{0:0}° > 允许上限 {1:0}°），无法放置「{2}」，请对准较平缓的地面或岩台。",
                    "Surface is too steep ({0:0}° > max {1:0}°) to place {2} — aim at flatter ground or a ledge.", rejectedSlopeDeg, opt.MaxSlopeAngleFromUp, toolLabel);
            }

            return Loc.F("目标方向 {0:0.#}m 内没有可供固定「{1}」的实体岩壁或地面（绝不半空空放），请先对准落点或中键标记岩壁/崖边后再试。",
                "No solid rock or ground anchor found within {0:0.#}m for {1} — aim at or middle-click ping a solid surface first.", opt.CrosshairSearchRange > 0.5f ? opt.CrosshairSearchRange : opt.MaxRange, toolLabel);
        }

        /// <summary>
        /// 校验单个标点候选（标点时效 + 距离 + 是否贴合地形 + 表面法线是否可接受）。
        /// 标点过期时，非“必须显式标点”工具改走准星或身边射线。
        /// </summary>
        private bool TryValidatePingCandidate(Character local, Vector3 rawPingPos, Vector3? rawPingNormal, float pingAge, in DeploySurfaceOptions opt, string sourceTag, out Vector3 anchorPos, out Vector3 anchorNormal, out string errorMessage, out bool canFallbackToCrosshair)
        {
            // There are three outcomes: true with an anchor; false with errorMessage set; or false
            // with canFallbackToCrosshair and an empty message, which tells the caller to search
            // nearby surfaces instead.
            anchorPos = Vector3.zero;
            anchorNormal = Vector3.up;
            errorMessage = string.Empty;
            canFallbackToCrosshair = false;

            // 优先用 MaxPingRange，否则退回 MaxRange。
            float effectivePingCap = opt.MaxPingRange > 0.5f ? opt.MaxPingRange : opt.MaxRange;
            // 关键判定：必须以“当前玩家手部/身体到标点的实际距离”为准，严禁再与宠物所在位置比较。
            float pingDistance = ComputePlayerHandDistance(local, rawPingPos);
            string toolLabel = Loc.IsChinese ? opt.ToolLabelZh : opt.ToolLabelEn;

            // 标记过期：非“必须显式标点”工具自动采用当前准星/身边射线。
            if (opt.MaxPingAgeSec > 0.5f && pingAge > opt.MaxPingAgeSec)
            {
                if (!opt.RequireExplicitPing)
                {
                    canFallbackToCrosshair = true;
                    return false;
                }

                errorMessage = Loc.F("上次标点已过时（{0:0} 秒前），请重新用鼠标中键标记目标位置后再放置「{1}」。",
                    "Your last ping expired ({0:0}s ago) — middle-click to ping a fresh spot before placing {1}.", pingAge, toolLabel);
                return false;
            }

            // Out-of-range pings branch on co-op hand limiting first. In that mode, explicit-ping
            // tools and pings no older than FreshOutOfRangePingSec are refused with the reach
            // message, and older ones fall back.
            if (pingDistance > effectivePingCap)
            {
                // 多人手放距离受限：必须显式标点的工具或新近标点直接提示；
                // 其余超距旧标点改用准星/身边实体表面。
                if (opt.IsCoopHandLimited)
                {
                    if (opt.RequireExplicitPing || pingAge <= FreshOutOfRangePingSec)
                    {
                        _log?.LogInfo($"[Bag:Deploy] {opt.ToolLabelZh} 拒绝超距标点 dist={pingDistance:F2}m > limit={effectivePingCap:0.#}m (age={pingAge:F1}s)");
                        errorMessage = Loc.F("多人平衡模式：标记的位置距你约 {0:0.#}m，超过{1}手放上限 {2:0.#}m（请走近或在准星/脚边直接放置，也可在 Alt+C 平衡设置微调至最高 {3:0.#}m）{4}！",
                            "Co-op Balanced: Your ping is ~{0:0.#}m away, exceeding {1} reach ({2:0.#}m). Move closer, aim nearby, or adjust Co-op Hand Reach in Alt+C (max {3:0.#}m){4}.",
                            pingDistance, toolLabel, effectivePingCap, CompanionBalancePolicy.MaxCoopHandPlacedReachMeters, Loc.IsChinese ? opt.ExtraHintZh : opt.ExtraHintEn);
                        return false;
                    }

                    _log?.LogInfo($"[Bag:Deploy] 忽略 {pingAge:F0}s 前的超距旧标点（dist={pingDistance:F1}m > {effectivePingCap:0.#}m），改用当前准星/身边表面。");
                    canFallbackToCrosshair = true;
                    return false;
                }

                // Without co-op limiting, only a stale ping on a tool that allows fallback is
                // bypassed; every other out-of-range ping is refused with the max-range message.
                if (!opt.RequireExplicitPing && pingAge > FreshOutOfRangePingSec)
                {
                    // 超距且已不新鲜的旧标点：直接绕开，改按当前准星方向锚到最近实体地表。
                    canFallbackToCrosshair = true;
                    return false;
                }

                _log?.LogInfo($"[Bag:Deploy] {opt.ToolLabelZh} 拒绝超距标点 dist={pingDistance:F2}m > max={effectivePingCap:0.#}m");
                errorMessage = Loc.F("标记位置距你约 {0:0.#}m，超出「{1}」最大有效距离（{2:0.#}m），请靠近些或重新标记近处落点。",
                    "Pinged spot is ~{0:0.#}m away, exceeding max range ({2:0.#}m) for {1}. Move closer or ping nearer.", pingDistance, toolLabel, effectivePingCap);
                return false;
            }

            // A missing or near-zero ping normal is treated as world up before snapping.
            Vector3 safePingNormal = (rawPingNormal is { } n && n.sqrMagnitude > 0.001f) ? n.normalized : Vector3.up;

            if (!ValidateAndSnapTerrainAnchor(rawPingPos, safePingNormal, out Vector3 snappedPingPos, out Vector3 snappedNormal))
            {
                _log?.LogInfo($"[Bag:Deploy] {opt.ToolLabelZh} 拒绝悬空/非地形标点 @ {rawPingPos}");
                // 精准标点附近无实体支撑：绝不半空空放。
                if (!opt.RequireExplicitPing)
                {
                    canFallbackToCrosshair = true;
                    return false;
                }

                errorMessage = Loc.F("标记位置未贴合在实体岩壁或地面上（可能是半空或非地形物体），请重新中键标记实体岩面后再放置「{0}」。",
                    "The pinged point is not on solid terrain/rock — ping a solid cliff or ground surface before placing {0}.", toolLabel);
                return false;
            }

            // Passing false means the fallback-only normal rule never applies to pings; snapped
            // pings face only the ceiling and slope checks.
            if (!CheckSurfaceNormalAcceptable(snappedNormal, in opt, false, out float rejSlope, out bool rejCeil))
            {
                _log?.LogInfo($"[Bag:Deploy] {opt.ToolLabelZh} 拒绝不合规坡度/顶板标点 normal={snappedNormal}, slope={rejSlope:F1}°");
                errorMessage = FormatSurfaceRejectionError(in opt, rejSlope, rejCeil);
                return false;
            }

            // The snapped point and normal are returned, not the raw ping, so the object sits on
            // the collider that was hit.
            anchorPos = snappedPingPos;
            anchorNormal = snappedNormal;
            _log?.LogInfo($"[Bag:Deploy] {opt.ToolLabelZh} 命中实体标点 source={sourceTag} dist={pingDistance:F2}m limit={effectivePingCap:0.#}m");
            return true;
        }

        private bool TryResolveToolDeployPoint(Character? local, Vector3? pingPoint, Vector3? pingNormal, DeploySurfaceOptions opt, out Vector3 anchorPos, out Vector3 anchorNormal, out string errorMessage)
        {
            // Outputs are reset first so every false return carries defined values.
            anchorPos = Vector3.zero;
            anchorNormal = Vector3.up;
            errorMessage = string.Empty;

            if (local == null)
            {
                errorMessage = Loc.T("当前不在局内，无法确定部署锚点。", "Not in-game; cannot resolve deploy anchor.");
                return false;
            }

            CompanionController? companion = GetComponent<CompanionController>();
            // Without a CompanionController the ping age is 0, so every ping counts as fresh for
            // the age and out-of-range rules.
            float recentPingAge = companion != null ? companion.RecentPingAgeSec : 0f;

            // 1. 优先用显式标点点位
            if (opt.RequireExplicitPing && !pingPoint.HasValue)
            {
                string toolLabel = Loc.IsChinese ? opt.ToolLabelZh : opt.ToolLabelEn;
                _log?.LogInfo($"[Bag:Deploy] {opt.ToolLabelZh} 请求 useAtPing 但当前无有效标点，已拒绝防空放。");
                errorMessage = Loc.F("你还没有标记目标位置（或上次标点已过期），请先用鼠标中键标记岩壁/地面后再放置「{0}」。", "No active ping found (or your last ping expired) — middle-click to ping a solid rock or ground spot before placing {0}.", toolLabel);
                return false;
            }

            if (pingPoint.HasValue)
            {
                if (TryValidatePingCandidate(
                    local,
                    pingPoint.Value, pingNormal, recentPingAge, opt, "ping",
                    out anchorPos, out anchorNormal, out errorMessage, out bool pingFallback))
                {
                    return true;
                }

                // A false result without the fallback flag carries its own errorMessage, which
                // goes back to the caller unchanged.
                if (!pingFallback)
                {
                    return false;
                }
            }

            // 2. 玩家未标点或标点已被绕开 → 找附近的实体表面
            if (TryFindNearbyDeploySurface(local, companion, in opt,
                out anchorPos, out anchorNormal,
                out string source,
                out float rejectedSlopeDeg,
                out bool rejectedCeiling))
            {
                float usedDist = ComputePlayerHandDistance(local, anchorPos);
                _log?.LogInfo($"[Bag:Deploy] {opt.ToolLabelZh} 命中实体表面 source={source} dist={usedDist:F2}m limit={opt.MaxRange:0.#}m");
                return true;
            }

            // The slope and ceiling reasons from the nearby search feed
            // FormatSurfaceRejectionError, so the player is told why the spot failed.
            _log?.LogInfo($"[Bag:Deploy] {opt.ToolLabelZh} 未检测到有效实体锚点（range={opt.CrosshairSearchRange:0.#}m, rejSlope={rejectedSlopeDeg:F1}°, rejCeil={rejectedCeiling}），已拒绝防空放。");
            errorMessage = FormatSurfaceRejectionError(in opt, rejectedSlopeDeg, rejectedCeiling);
            return false;
        }
    }
}
