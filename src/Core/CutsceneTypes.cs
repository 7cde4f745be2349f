using UnityEngine;

namespace PeakCompanion.Core
{
    /// <summary>当前实机结局过场的舞台类型；None 表示没有在跟踪过场。</summary>
    public enum CutsceneStageKind
    {
        None,
        /// <summary>Boarding without the scoutmaster.</summary>
        NormalBoarding,
        /// <summary>Boarding with the scoutmaster along (also the continued final cutscene).</summary>
        WithScoutmasterBoarding,
        /// <summary>The hidden ending where the scoutmaster gives chase.</summary>
        HiddenScoutmasterChase
    }

    /// <summary>调试预览播放哪一种结局；默认为普通结局（无队长）。</summary>
    public enum CutscenePreviewVariant
    {
        NormalNoScoutmaster,
        NormalWithScoutmaster,
        HiddenScoutmasterChase
    }

    /// <summary>
    /// 过场里玩家替身的位置与朝向，伴侣据此悬停在旁边。
    /// A struct: the director starts from <c>default</c> and may set only the camera.
    /// </summary>
    public struct CutsceneScoutAnchor
    {
        /// <summary>The stand-in scout chosen for this shot (null when only the camera is known).</summary>
        public CustomizationRefs ActiveRef;
        public Vector3 BodyCenter;
        public Vector3 WorldForward;
        public Vector3 WorldRight;
        /// <summary>The shot seats the scouts in the cabin.</summary>
        public bool IsCabinSeat;
        /// <summary>The shot is the hidden scoutmaster chase.</summary>
        public bool IsHiddenChase;
        /// <summary>The chosen scout is seen by the cutscene camera.</summary>
        public bool ScoutVisibleInCam;
        public int SeatIndex;
        public Camera CutsceneCam;
    }
}
