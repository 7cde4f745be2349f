/*
 * Keeps the companion's one-slot bag on disk as two JSON snapshots in
 * Application.persistentDataPath, one for quicksaves and one for the running session, each stamped
 * with a run id. The save methods pass their arguments to WriteRecord, which normalizes them into
 * a SavedBagRecord and swaps it in through a temporary file. TryLoadForRun reads back only a
 * record whose RunId matches, then unpacks it. Item instance data travels as BinarySerializer
 * bytes encoded in Base64. Restored instances get a fresh guid when theirs is empty or already in
 * use. An empty run id from ResolveCurrentRunId makes saving and loading do nothing.
 */
using System;
using BepInEx.Logging;
using Newtonsoft.Json;
using Unity.Collections;
using UnityEngine;
using Zorro.Core.Serizalization;

namespace PeakCompanion.Core
{
    /// <summary>
    /// 伴侣一格背包落盘（与原版道具同理）：
    /// - Quicksave：读档后还原本局 Scoutmaster 继承的那份物品与 ItemInstanceData。
    /// - 下山/坠机等离岛终局：清理快照（模拟原版失去随身携带状态）。
    /// ItemInstanceData 使用原版 BinarySerializer 通用序列化（无需 Message 子类）。
    /// </summary>
    public static class CompanionBagPersistence
    {
        private const string QuicksaveFileName = "PeakCompanion_QuicksaveBag.json";
        private const string SessionFileName = "PeakCompanion_SessionBag.json";

        /// <summary>
        /// WriteRecord stages each write in a sibling file with ".tmp" appended to these paths.
        /// </summary>
        private static string QuicksavePath => System.IO.Path.Combine(Application.persistentDataPath, QuicksaveFileName);
        private static string SessionPath => System.IO.Path.Combine(Application.persistentDataPath, SessionFileName);

        /// <summary>
        /// The JSON shape, read and written by Newtonsoft.Json through its public fields. When
        /// HasItem is false, WriteRecord stores ItemId 0, LightOn false and an empty
        /// ItemDataBase64.
        /// </summary>
        [Serializable]
        public sealed class SavedBagRecord
        {
            public int Version = 1;
            /// <summary>
            /// On load this is compared with the expected run id, with both sides trimmed and case
            /// ignored. A blank value makes the record match no run.
            /// </summary>
            public string RunId = string.Empty;
            public bool HasItem;
            public ushort ItemId;
            /// <summary>道具携带时是否开灯（与 AutoCarryCard.ItemLightOn 同口径）。</summary>
            public bool LightOn;
            /// <summary>BinarySerializer 产出的 ItemInstanceData 字节 Base64。</summary>
            public string ItemDataBase64 = string.Empty;
            /// <summary>
            /// The round-trip "O" timestamp is written but never read by the shown code.
            /// </summary>
            public string SavedAtUtc = string.Empty;
        }

        /// <summary>取当前联机局 RunId；无效时返回空（不写文件）。</summary>
        public static string ResolveCurrentRunId()
        {
            // An exception from RunManager, a missing instance or an empty Guid all yield the
            // empty string, which the save and load methods treat as a reason to skip.
            try
            {
                if (RunManager.Instance != null && RunManager.Instance.RunId != Guid.Empty)
                {
                    return RunManager.Instance.RunId.ToString();
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        public static void SaveQuicksaveSnapshot(string runId, bool hasItem, ushort itemId, ItemInstanceData data, bool lightOn, ManualLogSource log)
        {
            // A record without a run id could never be matched on load, so nothing is written. The
            // quicksave path logs the skip; SaveSessionSnapshot returns silently.
            if (string.IsNullOrWhiteSpace(runId))
            {
                log?.LogInfo("[BagPersist] 当前无有效 RunId，跳过 Quicksave 伴侣背包落盘。");
                return;
            }

            WriteRecord(QuicksavePath, runId, hasItem, itemId, data, lightOn, "Quicksave", log);
        }

        public static void SaveSessionSnapshot(string runId, bool hasItem, ushort itemId, ItemInstanceData data, bool lightOn, ManualLogSource log)
        {
            if (string.IsNullOrWhiteSpace(runId))
            {
                return;
            }

            WriteRecord(SessionPath, runId, hasItem, itemId, data, lightOn, "Session", log);
        }

        /// <summary>
        /// 尝试读取与当前 RunId 匹配的快照。preferQuicksave=true 时优先 Quicksave 文件（读档还原）。
        /// </summary>
        public static bool TryLoadForRun(string expectedRunId, bool preferQuicksave, out bool foundRecord, out bool hasItem, out ushort itemId,
            out ItemInstanceData data, out bool lightOn, out string sourceLabel, ManualLogSource log)
        {
            // Every out value is reset first, so each early return reports that nothing was found.
            foundRecord = false;
            hasItem = false;
            itemId = 0;
            data = null;
            lightOn = false;
            sourceLabel = string.Empty;

            if (string.IsNullOrWhiteSpace(expectedRunId))
            {
                return false;
            }

            // With preferQuicksave true the lookup order is quicksave then session; with it false,
            // session then quicksave. The first matching file wins. UnpackRecord always returns
            // true, so the result equals foundRecord, even for a saved empty bag.
            if (preferQuicksave && TryReadMatchingRecord(QuicksavePath, expectedRunId, out SavedBagRecord qRec, log))
            {
                foundRecord = true;
                sourceLabel = "Quicksave";
                return UnpackRecord(qRec, out hasItem, out itemId, out data, out lightOn, log);
            }

            if (TryReadMatchingRecord(SessionPath, expectedRunId, out SavedBagRecord sRec, log))
            {
                foundRecord = true;
                sourceLabel = "Session";
                return UnpackRecord(sRec, out hasItem, out itemId, out data, out lightOn, log);
            }

            if (!preferQuicksave && TryReadMatchingRecord(QuicksavePath, expectedRunId, out SavedBagRecord qRec2, log))
            {
                foundRecord = true;
                sourceLabel = "Quicksave";
                return UnpackRecord(qRec2, out hasItem, out itemId, out data, out lightOn, log);
            }

            return false;
        }

        public static void ClearQuicksaveSnapshot(ManualLogSource log)
        {
            DeleteFileQuietly(QuicksavePath, "Quicksave", log);
        }

        public static void ClearSessionSnapshot(ManualLogSource log)
        {
            DeleteFileQuietly(SessionPath, "Session", log);
        }

        /// <summary>
        /// Deletes each snapshot whose RunId differs from newRunId or whose JSON deserializes to
        /// null. Snapshots of the same run are kept so a reload can still restore them. A blank
        /// newRunId leaves both files alone.
        /// </summary>
        public static void ClearStaleSnapshotsForNewRun(string newRunId, ManualLogSource log)
        {
            if (string.IsNullOrWhiteSpace(newRunId))
            {
                return;
            }

            DeleteIfDifferentRun(SessionPath, newRunId, "Session", log);
            DeleteIfDifferentRun(QuicksavePath, newRunId, "Quicksave", log);
        }

        /// <summary>
        /// Returns an empty array rather than null when data is null, when the output is empty, or
        /// when the serializer throws.
        /// </summary>
        public static byte[] SerializeItemDataBytes(ItemInstanceData data, ManualLogSource log)
        {
            if (data == null)
            {
                return Array.Empty<byte>();
            }

            try
            {
                using BinarySerializer s = new BinarySerializer();
                byte[] bytes = s.SerializeOneShot(data);
                if (bytes != null && bytes.Length > 0)
                {
                    return bytes;
                }
            }
            catch (Exception ex)
            {
                log?.LogWarning($"[BagPersist] ItemInstanceData 字节序列化失败: {ex.Message}");
            }

            return Array.Empty<byte>();
        }

        /// <param name="registerInstance">
        /// true：装载入头顶携行位时用，须注册到客户端字典供 CopyItemData/配对读取；
        /// false：仅用于 Session/Quicksave 落盘读取（勿污染携行 ItemInstance 池，易致 RPC 记录数据缺失/挤掉新生成的道具）。
        /// </param>
        public static ItemInstanceData DeserializeItemDataBytes(byte[] bytes, ManualLogSource log, bool registerInstance = false)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }

            try
            {
                // The fresh guid is only a starting value; Deserialize may replace it with the
                // guid stored in the bytes.
                ItemInstanceData instance = new ItemInstanceData(Guid.NewGuid());
                using (BinaryDeserializer d = new BinaryDeserializer(bytes, Allocator.Temp))
                {
                    instance.Deserialize(d);
                }

                // If the stored guid is empty or already registered, a new one is assigned so the
                // restored instance never shares an id with a live item. Restoring a quicksave
                // while the same item still exists therefore yields a second, distinct guid.
                if (instance.guid == Guid.Empty || ItemInstanceDataHandler.TryGetInstanceData(instance.guid, out _))
                {
                    instance.guid = Guid.NewGuid();
                }

                // Registration errors are swallowed, and the instance is returned whether or not
                // it was registered.
                if (registerInstance)
                {
                    try
                    {
                        ItemInstanceDataHandler.AddInstanceData(instance);
                    }
                    catch
                    {
                    }
                }

                return instance;
            }
            catch (Exception ex)
            {
                log?.LogWarning($"[BagPersist] ItemInstanceData 字节反序列化失败（将回退默认空实例数据）: {ex.Message}");
                return null;
            }
        }

        public static string SerializeItemDataBase64(ItemInstanceData data, ManualLogSource log)
        {
            byte[] bytes = SerializeItemDataBytes(data, log);
            return bytes == null || bytes.Length == 0 ? string.Empty : Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Always deserializes without registering, which is the disk-restore case described for
        /// registerInstance.
        /// </summary>
        public static ItemInstanceData DeserializeItemDataBase64(string base64, ManualLogSource log)
        {
            if (string.IsNullOrWhiteSpace(base64))
            {
                return null;
            }

            try
            {
                byte[] bytes = Convert.FromBase64String(base64);
                return DeserializeItemDataBytes(bytes, log);
            }
            catch (Exception ex)
            {
                log?.LogWarning($"[BagPersist] ItemInstanceData Base64 解码失败（将回退默认空实例数据）: {ex.Message}");
                return null;
            }
        }

        private static void WriteRecord(string path, string runId, bool hasItem, ushort itemId, ItemInstanceData data, bool lightOn, string label, ManualLogSource log)
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                {
                    System.IO.Directory.CreateDirectory(dir);
                }

                // When hasItem is false the item fields are blanked, so an empty bag never carries
                // a stale id, light state or payload.
                SavedBagRecord rec = new SavedBagRecord
                {
                    Version = 1,
                    RunId = runId.Trim(),
                    HasItem = hasItem,
                    ItemId = hasItem ? itemId : (ushort)0,
                    LightOn = hasItem && lightOn,
                    ItemDataBase64 = hasItem ? SerializeItemDataBase64(data, log) : string.Empty,
                    SavedAtUtc = DateTime.UtcNow.ToString("O")
                };

                string json = JsonConvert.SerializeObject(rec, Formatting.Indented);
                // The JSON is written to the temp file in full before the target is touched. The
                // old file is deleted first because File.Move does not overwrite an existing
                // destination. IO failures are logged and not rethrown.
                string tmp = path + ".tmp";
                System.IO.File.WriteAllText(tmp, json);
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }

                System.IO.File.Move(tmp, path);
                log?.LogInfo($"[BagPersist:{label}] 已保存伴侣背包快照 | runId={rec.RunId} | hasItem={rec.HasItem} | itemId={rec.ItemId} | lightOn={rec.LightOn}");
            }
            catch (Exception ex)
            {
                log?.LogWarning($"[BagPersist:{label}] 写入快照失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns false when the file is missing or blank, when the JSON is null, when RunId is
        /// blank or belongs to another run, or when reading or parsing throws (only that last case
        /// is logged).
        /// </summary>
        private static bool TryReadMatchingRecord(string path, string expectedRunId, out SavedBagRecord record, ManualLogSource log)
        {
            record = null;
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    return false;
                }

                string json = System.IO.File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return false;
                }

                SavedBagRecord rec = JsonConvert.DeserializeObject<SavedBagRecord>(json);
                if (rec == null || string.IsNullOrWhiteSpace(rec.RunId))
                {
                    return false;
                }

                if (!string.Equals(rec.RunId.Trim(), expectedRunId.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                record = rec;
                return true;
            }
            catch (Exception ex)
            {
                log?.LogWarning($"[BagPersist] 读取快照失败 ({System.IO.Path.GetFileName(path)}): {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Always returns true and only converts the stored fields. hasItem can be true while data
        /// is null, when ItemDataBase64 is empty or fails to decode.
        /// </summary>
        private static bool UnpackRecord(SavedBagRecord rec, out bool hasItem, out ushort itemId, out ItemInstanceData data, out bool lightOn, ManualLogSource log)
        {
            hasItem = rec != null && rec.HasItem;
            itemId = hasItem ? rec.ItemId : (ushort)0;
            lightOn = hasItem && rec.LightOn;
            data = hasItem ? DeserializeItemDataBase64(rec.ItemDataBase64, log) : null;
            return true;
        }

        /// <summary>
        /// A record with a null RunId counts as a different run and is deleted. A file whose JSON
        /// throws during parsing stays on disk because the exception is ignored.
        /// </summary>
        private static void DeleteIfDifferentRun(string path, string newRunId, string label, ManualLogSource log)
        {
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    return;
                }

                string json = System.IO.File.ReadAllText(path);
                SavedBagRecord rec = JsonConvert.DeserializeObject<SavedBagRecord>(json);
                if (rec == null || !string.Equals(rec.RunId?.Trim(), newRunId.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    System.IO.File.Delete(path);
                    log?.LogInfo($"[BagPersist:{label}] 检测到新局 RunId={newRunId}，已清理旧局伴侣背包快照。");
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Logs only when a file existed and was deleted; errors are ignored.
        /// </summary>
        private static void DeleteFileQuietly(string path, string label, ManualLogSource log)
        {
            try
            {
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                    log?.LogInfo($"[BagPersist:{label}] 已清理伴侣背包快照。");
                }
            }
            catch
            {
                // ignore
            }
        }
    }
}
