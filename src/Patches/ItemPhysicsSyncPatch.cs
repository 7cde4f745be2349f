/*
 * Harmony prefix on ItemPhysicsSyncer.FixedUpdate that corrects items owned by another client
 * while they lie on the ground. Cached field refs reach private syncer and serializer fields. The
 * prefix compares the latest remote package with the local rigidbody, then either snaps to it,
 * damps or sleeps the body, or blends toward it. Returning false skips the vanilla update for that
 * tick, and every unhandled case or exception falls back to vanilla.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using ZorroCore = Zorro.Core;

namespace PeakCompanion.Patches
{
    // 抑制远端地面物品的同步抖动与“弹飞”：偏差过大时直接回正，
    // 静止或过期数据包时收住速度，避免旧速度把物品抛出去。
    [HarmonyPatch(typeof(ItemPhysicsSyncer), "FixedUpdate")]
    internal static class ItemPhysicsSyncPatch
    {
        /// <summary>
        /// Field refs read and write private fields by name, and each is built once when the class
        /// loads.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemPhysicsSyncer, bool> ShouldSyncRef =
            AccessTools.FieldRefAccess<ItemPhysicsSyncer, bool>("shouldSync");

        private static readonly AccessTools.FieldRef<ItemPhysicsSyncer, Item> ItemRef =
            AccessTools.FieldRefAccess<ItemPhysicsSyncer, Item>("m_item");

        private static readonly AccessTools.FieldRef<ItemPhysicsSyncer, PhotonView> PhotonViewRef =
            AccessTools.FieldRefAccess<ItemPhysicsSyncer, PhotonView>("m_photonView");

        private static readonly AccessTools.FieldRef<ItemPhysicsSyncer, ZorroCore.Optionable<Vector3>> LastPosRef =
            AccessTools.FieldRefAccess<ItemPhysicsSyncer, ZorroCore.Optionable<Vector3>>("m_lastPos");

        private static readonly AccessTools.FieldRef<ItemPhysicsSyncer, double> TimeBetweenPackagesRef =
            AccessTools.FieldRefAccess<ItemPhysicsSyncer, double>("timeBetweenPackages");

        /// <summary>
        /// RemoteValue and sinceLastPackage belong to the serializer base class and are accessed
        /// through the syncer instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<PhotonBinaryStreamSerializer<ItemPhysicsSyncData>, ZorroCore.Optionable<ItemPhysicsSyncData>> RemoteValueRef =
            AccessTools.FieldRefAccess<PhotonBinaryStreamSerializer<ItemPhysicsSyncData>, ZorroCore.Optionable<ItemPhysicsSyncData>>("RemoteValue");

        private static readonly AccessTools.FieldRef<PhotonBinaryStreamSerializer<ItemPhysicsSyncData>, float> SinceLastPackageRef =
            AccessTools.FieldRefAccess<PhotonBinaryStreamSerializer<ItemPhysicsSyncData>, float>("sinceLastPackage");

        [HarmonyPrefix]
        private static bool Prefix(ItemPhysicsSyncer __instance)
        {
            // Vanilla runs outside a room, for locally owned views, for non-ground items and
            // kinematic bodies, and until both a remote package and a last position exist.
            if (__instance == null || !PhotonNetwork.InRoom)
                return true;

            try
            {
                if (!ShouldSyncRef(__instance))
                    return true;

                PhotonView photonView = PhotonViewRef(__instance);
                if (photonView == null || photonView.IsMine)
                    return true;

                Item item = ItemRef(__instance);
                if (item == null || item.itemState != ItemState.Ground)
                    return true;

                Rigidbody rigidbody = item.rig;
                if (rigidbody == null || rigidbody.isKinematic)
                    return true;

                ZorroCore.Optionable<ItemPhysicsSyncData> remoteValue = RemoteValueRef(__instance);
                if (remoteValue.IsNone)
                    return true;

                ZorroCore.Optionable<Vector3> lastPos = LastPosRef(__instance);
                if (lastPos.IsNone)
                    return true;

                ItemPhysicsSyncData data = remoteValue.Value;
                Vector3 remotePosition = data.position;
                Quaternion remoteRotation = data.rotation;
                Vector3 remoteLinearVelocity = data.linearVelocity;
                Vector3 remoteAngularVelocity = data.angularVelocity;
                Vector3 localPosition = rigidbody.position;
                Vector3 positionError = remotePosition - localPosition;
                // Squared values avoid square roots, so the threshold of 4 below means a position
                // error of more than 2 units.
                float sqrPositionDistance = positionError.sqrMagnitude;
                float rotationAngle = Quaternion.Angle(rigidbody.rotation, remoteRotation);

                // 偏差过大时直接回正到远端状态。
                if (sqrPositionDistance > 4f)
                {
                    // When far off, the prefix copies the remote pose and velocities, stores that
                    // pose as the last position, and skips vanilla this tick.
                    rigidbody.position = remotePosition;
                    rigidbody.rotation = remoteRotation;
                    rigidbody.linearVelocity = remoteLinearVelocity;
                    rigidbody.angularVelocity = remoteAngularVelocity;
                    LastPosRef(__instance) = ZorroCore.Optionable<Vector3>.Some(remotePosition);
                    return false;
                }

                float sqrLinearSpeed = remoteLinearVelocity.sqrMagnitude;
                float sqrAngularSpeed = remoteAngularVelocity.sqrMagnitude;
                // Still means a linear speed under about 0.158 and an angular speed under about
                // 0.224, the square roots of the squared limits.
                bool packageLooksStill = sqrLinearSpeed < 0.025f && sqrAngularSpeed < 0.05f;
                double timeBetweenPackages = TimeBetweenPackagesRef(__instance);
                // A package interval below 0.01 falls back to 0.1 s.
                if (timeBetweenPackages < 0.01d)
                    timeBetweenPackages = 0.1d;

                float sinceLastPackage = SinceLastPackageRef(__instance);
                // The stale limit is the larger of 0.26 s and 2.5 intervals, so an interval of 0.1
                // s gives 0.26 s and 0.2 s gives 0.5 s.
                double packageStaleLimit = System.Math.Max(0.26d, timeBetweenPackages * 2.5d);
                if (packageLooksStill && sinceLastPackage >= packageStaleLimit)
                {
                    // 长时间无新数据的静止包：贴近时收住速度并让刚体休眠，
                    // 稍有偏差则先回正；较近时仅衰减速度，交给原版继续处理。
                    if (sqrPositionDistance < 0.015f && rotationAngle < 6f)
                    {
                        if (!rigidbody.IsSleeping())
                        {
                            // Snaps only when off by more than 0.01 units or 0.8 degrees. A body
                            // that is already asleep is left untouched, and vanilla is still
                            // skipped.
                            if (sqrPositionDistance > 0.0001f || rotationAngle > 0.8f)
                            {
                                rigidbody.position = remotePosition;
                                rigidbody.rotation = remoteRotation;
                            }

                            rigidbody.linearVelocity = Vector3.zero;
                            rigidbody.angularVelocity = Vector3.zero;
                            rigidbody.Sleep();
                        }

                        return false;
                    }

                    if (sqrPositionDistance < 0.36f)
                    {
                        // Within 0.6 units, the leftover velocity is cut to a quarter before
                        // vanilla runs.
                        rigidbody.linearVelocity *= 0.25f;
                        rigidbody.angularVelocity *= 0.25f;
                    }

                    return true;
                }

                // 近静止且已贴近的包：平滑逼近远端状态，足够接近且速度很小时直接休眠，
                // 不把旧速度原样喂回物理步。
                if (packageLooksStill && sqrLinearSpeed < 0.015f && sqrAngularSpeed < 0.025f && sqrPositionDistance < 0.0016f && rotationAngle < 3.5f)
                {
                    // Advances the serializer's sinceLastPackage by 0.6 of a fixed step, and the
                    // stale check above reads that counter on later ticks.
                    SinceLastPackageRef(__instance) = sinceLastPackage + Time.fixedDeltaTime * 0.6f;
                    // Each tick moves the velocities 75% of the way to the remote values.
                    rigidbody.linearVelocity = Vector3.Lerp(rigidbody.linearVelocity, remoteLinearVelocity, 0.75f);
                    rigidbody.angularVelocity = Vector3.Lerp(rigidbody.angularVelocity, remoteAngularVelocity, 0.75f);

                    // The body sleeps only when within about 0.016 units and 1.5 degrees and its
                    // blended velocities are small.
                    if (sqrPositionDistance < 0.00025f && rotationAngle < 1.5f
                        && rigidbody.linearVelocity.sqrMagnitude < 0.004f
                        && rigidbody.angularVelocity.sqrMagnitude < 0.01f)
                    {
                        if (!rigidbody.IsSleeping())
                        {
                            rigidbody.linearVelocity = Vector3.zero;
                            rigidbody.angularVelocity = Vector3.zero;
                            rigidbody.Sleep();
                        }
                        return false;
                    }

                    // Otherwise the pose closes 35% of the remaining gap per tick, and vanilla is
                    // skipped.
                    rigidbody.position = Vector3.Lerp(rigidbody.position, remotePosition, 0.35f);
                    rigidbody.rotation = Quaternion.Slerp(rigidbody.rotation, remoteRotation, 0.35f);
                    return false;
                }
            }
            catch
            {
                // 同步补丁不能因对象释放或房间切换等异常阻断游戏循环。
            }

            // Reached when no branch applied or an exception was caught, and the vanilla sync then
            // runs.
            return true;
        }
    }
}
