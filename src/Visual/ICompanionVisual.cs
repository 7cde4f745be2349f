using UnityEngine;

namespace PeakCompanion.Visual
{
    /// <summary>
    /// 伴侣外观槽位（placeholder / billboard / glb / live2d_spout2）的共同契约。
    /// CompanionVisualManager 同一时间只持有一个；各实现由具体类型 Build，之后只经此接口驱动。
    /// </summary>
    public interface ICompanionVisual
    {
        /// <summary>外观模式 id，例如 "placeholder"、"billboard"、"glb"、"live2d_spout2"。</summary>
        string ModeId { get; }

        /// <summary>外观根节点；未构建时为 null。</summary>
        Transform Root { get; }

        /// <summary>每帧动画：velocity 为伴侣世界速度，mainCamera 可为 null。</summary>
        void Tick(float deltaTime, Vector3 velocity, Camera mainCamera);

        /// <summary>切换表情（实现自行去空白、转小写；空值表示 neutral）。</summary>
        void SetExpression(string expression);

        /// <summary>销毁本外观创建的全部对象与资源。</summary>
        void Dispose();
    }
}
