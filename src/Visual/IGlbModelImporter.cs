using UnityEngine;

namespace PeakCompanion.Visual
{
    /// <summary>
    /// 运行时 GLB 解析器：把 .glb 解析为挂在 parent 下的 GameObject 层级。
    /// 由插件启动时通过 <see cref="GlbVisualLoader.RegisterImporter"/> 注册。
    /// infoOrError 成功时为摘要，失败时为错误原因。
    /// </summary>
    public interface IGlbModelImporter
    {
        bool TryLoadGlb(string filePath, Transform parent, out GameObject loadedRoot, out string infoOrError);

        bool TryLoadGlbBytes(byte[] fileBytes, string displayName, Transform parent, out GameObject loadedRoot, out string infoOrError);
    }
}
