/*
 * Receives a Spout2 shared GPU texture from another process on Windows and draws two cropped
 * RenderTextures from it: a full-body frame and a square portrait. UpdateConnection is polled at
 * most once a second. It picks a sender from Spout's named file mappings, reads its share handle
 * and size, and reopens only on a change or a failing capture. Opening first tries Unity's own
 * D3D11 device with zero copy. Otherwise a private per-adapter device and a background thread copy
 * frames through a staging texture into swapped byte buffers. RenderCrops uploads the newest frame
 * and then crops, and teardown stops the thread before releasing COM objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakCompanion.Visual
{
    // ==================== Spout2 接收器 (Windows D3D11) ====================
    // 桥接 Spout2 共享纹理（VTS 等发送端）：
    //   1) 通过 OpenFileMappingA("SpoutSenderNames") 枚举发送端；
    //   2) 通过 OpenFileMappingA(senderName) 读取已发布的共享句柄 + 尺寸 + 格式；
    //   3) 用 ID3D11Device::OpenSharedResource 在 Unity 设备上打开共享纹理；
    //   4) 通过 VTable 直调 CreateShaderResourceView，再用 Texture2D.CreateExternalTexture 包装；
    //   5) 通过 RenderTexture + GL 四边形 + UV 裁剪生成全身图 / 头像图。
    // 若 Unity 设备无法打开共享句柄，则改用私有 D3D11 设备 + CPU 采集线程的暂存桥接。
    public sealed class Spout2Receiver : IDisposable
    {
        /// <summary>
        /// Passed to OpenSharedResource so the returned pointer is an ID3D11Texture2D, whose
        /// GetDesc is then reached directly at vtable slot 10.
        /// </summary>
        private static readonly Guid IID_ID3D11Texture2D = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
        private const int D3D11_SDK_VERSION = 7;
        /// <summary>
        /// The unknown driver type is the value D3D11CreateDevice requires whenever a specific
        /// adapter pointer is passed, as the staging bridge does for each probed adapter.
        /// </summary>
        private const int D3D_DRIVER_TYPE_UNKNOWN = 0;
        /// <summary>
        /// Interface requested from CreateDXGIFactory1; the factory's EnumAdapters1 is then called
        /// through vtable slot 12.
        /// </summary>
        private static readonly Guid IID_IDXGIFactory1 = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
        /// <summary>
        /// Staging usage together with the CPU read flag gives a texture the CPU can Map for
        /// reading but the GPU cannot bind; the readback in StagingCaptureLoop depends on both.
        /// </summary>
        private const uint D3D11_USAGE_STAGING = 3u;
        private const uint D3D11_CPU_ACCESS_READ = 0x00020000u;
        /// <summary>
        /// Read-only map type used by the capture thread, so nothing is written back to the staging
        /// texture on Unmap.
        /// </summary>
        private const uint D3D11_MAP_READ = 1u;

        // ---- D3D11 / DXGI 自定义 COM 委托（VTable 直调，避免 SharpDX 依赖） ----
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint ReleaseFn(IntPtr self);
        /// <summary>
        /// GetDevice on a device child hands back a device pointer with an added reference, which
        /// is why _unityD3D11Device is released in Dispose.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void GetDeviceFn(IntPtr self, out IntPtr device);
        /// <summary>
        /// Returns an HRESULT where any negative value is a failure, which is why every caller
        /// tests hr &lt; 0 rather than comparing with zero.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int OpenSharedResourceFn(IntPtr self, IntPtr handle, ref Guid iid, out IntPtr resource);
        /// <summary>
        /// Fills the description by value; Texture2DDesc must stay field-for-field identical to the
        /// native description for this out parameter to marshal correctly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void GetDescFn(IntPtr self, out Texture2DDesc desc);
        /// <summary>
        /// The description pointer is passed as null, so the view covers the whole resource in the
        /// resource's own format.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateSrvFn(IntPtr self, IntPtr resource, IntPtr desc, out IntPtr view);
        /// <summary>
        /// CopyResource needs matching size and format between destination and source, which the
        /// staging description guarantees by copying Width, Height and Format from the shared
        /// texture.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void CopyResourceFn(IntPtr self, IntPtr dst, IntPtr src);
        /// <summary>
        /// Called with null initial data, so the staging texture's contents are undefined until the
        /// first CopyResource into it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateTexture2DFn(IntPtr self, ref Texture2DDesc desc, IntPtr initialData, out IntPtr texture);
        /// <summary>
        /// Map yields a data pointer and a row pitch; the pitch can be wider than width times bytes
        /// per pixel, which the capture loop handles.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int MapFn(IntPtr self, IntPtr resource, uint subresource, uint mapType, uint mapFlags, out MappedSubresource mapped);
        /// <summary>
        /// Every successful Map is paired with an Unmap before the next CopyResource writes into
        /// the same staging texture.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void UnmapFn(IntPtr self, IntPtr resource, uint subresource);
        /// <summary>
        /// Returns a failure HRESULT once the index passes the last adapter, which ends the probe
        /// loop in OpenSenderStagingBridge.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int EnumAdapters1Fn(IntPtr self, uint index, out IntPtr adapter);

        /// <summary>
        /// Mirrors the native mapped-subresource result; only pData and RowPitch are read by the
        /// capture loop.
        /// </summary>
        private struct MappedSubresource
        {
            public IntPtr pData;
            public uint RowPitch;
            public uint DepthPitch;
        }

        /// <summary>
        /// Sequential mirror of the native 2D texture description with the sample descriptor
        /// flattened into two fields, used both to read the shared texture and to build the staging
        /// one.
        /// </summary>
        private struct Texture2DDesc
        {
            public uint Width;
            public uint Height;
            public uint MipLevels;
            public uint ArraySize;
            public uint Format;
            public uint SampleCount;
            public uint SampleQuality;
            public uint Usage;
            public uint BindFlags;
            public uint CpuAccessFlags;
            public uint MiscFlags;
        }

        /// <summary>
        /// The ANSI entry point marshals mapping names as single-byte strings, matching how names
        /// read back from the tables are decoded with Encoding.Default.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr OpenFileMappingA(uint access, bool inherit, string name);
        /// <summary>
        /// Read-only access, used both to open mappings and to map their views; no shared Spout
        /// memory is written here.
        /// </summary>
        private const uint FILE_MAP_READ = 4u;
        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr MapViewOfFile(IntPtr map, uint access, uint offHigh, uint offLow, UIntPtr bytes);
        [DllImport("kernel32")]
        private static extern bool UnmapViewOfFile(IntPtr view);
        [DllImport("kernel32")]
        private static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// Used only to learn how large a mapped view is; RegionSize is reported in whole pages.
        /// </summary>
        [DllImport("kernel32")]
        private static extern UIntPtr VirtualQuery(IntPtr address, out MemoryInfo info, UIntPtr length);
        [DllImport("dxgi.dll")]
        private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);
        /// <summary>
        /// Called once per adapter with no feature-level array, so the runtime picks its default
        /// feature levels; the device and the immediate context each come back holding a reference.
        /// </summary>
        [DllImport("d3d11.dll")]
        private static extern int D3D11CreateDevice(
            IntPtr pAdapter, int driverType, IntPtr software, uint flags,
            IntPtr pFeatureLevels, uint featureLevels, uint sdkVersion,
            out IntPtr ppDevice, out int pFeatureLevel, out IntPtr ppImmediateContext);

        // 采集线程每轮的目标间隔（毫秒）
        private const int StagingTargetFrameMs = 16;
        /// <summary>
        /// May be null; every log call goes through ?. so the receiver runs without a logger.
        /// </summary>
        private readonly ManualLogSource _log;

        // Unity 端 D3D11 设备对象指针
        private IntPtr _unityD3D11Device = IntPtr.Zero;
        // 由 Unity 设备 OpenSharedResource 打开的 ID3D11Texture2D
        private IntPtr _nativeSharedTexture = IntPtr.Zero;
        // 由 CreateShaderResourceView 创建的外部 SRV 指针（会传递给 Unity.CreateExternalTexture）
        private IntPtr _nativeSrv = IntPtr.Zero;

        // -------- 暂存桥接状态（Unity 设备直连失败后的兜底路径） --------
        //   1) 逐个枚举显卡，建立私有 D3D11 设备并尝试 OpenSharedResource 打开共享贴图；
        //   2) 采集线程每轮 CopyResource(暂存) 再 Map(READ) -> 拷入 CPU 缓冲；
        //   3) 主线程取最新一帧，用 LoadRawTextureData 上传到 SourceTexture。
        // 退出/重连时必须先停采集线程再释放私有设备。
        private bool _useStagingBridge;
        /// <summary>
        /// Private COM objects held only while _useStagingBridge is true; the worker thread uses
        /// them, so they are released only after that thread has been told to stop and joined.
        /// </summary>
        private IntPtr _privateDevice, _privateContext, _privateSharedTexture, _stagingTexture;
        /// <summary>
        /// Thread running StagingCaptureLoop; cleared to null by StopStagingWorkerAndRelease before
        /// it is joined.
        /// </summary>
        private Thread _workerThread;
        /// <summary>
        /// Volatile so the worker loop and each of its short sleep slices see a stop request
        /// without taking the lock.
        /// </summary>
        private volatile bool _workerStop;
        /// <summary>
        /// Three equally sized buffers rotate by swapping references: the worker fills _bufWorker
        /// and swaps it with _bufReady, and the main thread swaps _bufReady with _bufMain and
        /// uploads _bufMain, so no frame is copied twice.
        /// </summary>
        private byte[] _bufWorker, _bufReady, _bufMain;
        /// <summary>
        /// Guards every buffer swap and both sequence counters.
        /// </summary>
        private readonly object _frameLock = new object();
        /// <summary>
        /// The worker bumps _frameSeq on each published frame and the main thread copies it into
        /// _uploadedSeq; equal values mean no new frame, so the upload is skipped.
        /// </summary>
        private long _frameSeq, _uploadedSeq;   // 主线程据此判断哪帧是最新的
        /// <summary>
        /// Reset to zero on each good frame; UpdateConnection treats 12 or more in a row as an
        /// unhealthy bridge and reopens the sender.
        /// </summary>
        private volatile int _workerConsecutiveErrors;
        /// <summary>
        /// Bytes per pixel of the staged format, set from ResolveUnityTextureFormat when the bridge
        /// opens.
        /// </summary>
        private int _stagingBytesPerPixel = 4;

        /// <summary>
        /// Share handle published by the sender; a different handle on a later probe means the
        /// sender recreated its texture and forces a reopen.
        /// </summary>
        private uint _shareHandle;
        /// <summary>
        /// Unscaled time before which UpdateConnection skips probing; zero makes the next call
        /// probe at once.
        /// </summary>
        private float _nextProbeAt;
        /// <summary>
        /// Last warning written to the log, so a problem that repeats on every probe is logged only
        /// once.
        /// </summary>
        private string _lastLoggedProblem = string.Empty;

        // sRGB 标志：Spout 发送端可能发布 *_SRGB 格式，
        // 用这个标记在 Pass 内临时开启 GL.sRGBWrite，保证颜色还原
        private bool _isSourceSrgb;
        // Dispose 守卫：防止重复销毁 D3D 对象
        private bool _disposed;

        /// <summary>
        /// Set on a successful open and cleared only by CloseConnection with a non-null reason;
        /// CloseConnection(null) keeps it.
        /// </summary>
        public string ActiveSenderName { get; private set; }
        /// <summary>
        /// Set from the opened texture's own description, not from the published sender values, and
        /// reset to zero on close.
        /// </summary>
        public int SourceWidth { get; private set; }
        public int SourceHeight { get; private set; }
        /// <summary>
        /// 当前已打开发送端原始贴图的 DXGI 格式代码，诊断用 (28 = RGBA8_UNORM，87 = BGRA8_UNORM)
        /// </summary>
        public uint DxgiFormat { get; private set; }
        /// <summary>
        /// 原始尺寸的源贴图；其下游 RenderTexture 在 RenderCrops() 中完成裁剪
        /// </summary>
        public Texture2D SourceTexture { get; private set; }

        /// <summary>
        /// Created lazily by RenderCrops and recreated only on a size change; they survive
        /// reconnects and are freed only in Dispose.
        /// </summary>
        private RenderTexture _fullBodyRt;
        private RenderTexture _portraitRt;
        /// <summary>
        /// One copy material shared by both crops, found on first use by EnsureCopyMaterial.
        /// </summary>
        private Material _copyMaterial;
        /// <summary>
        /// Makes the chosen shader name appear in the log only once, even if the material is
        /// recreated.
        /// </summary>
        private bool _loggedCopyShader;

        // "" / null = 自动跟随默认输出（VTube Studio）；否则强制名称匹配
        public string WantedSender = string.Empty;

        // VTS 默认纹理=自顶向下；与 Unity 的自底向上 UV 相差一个 Y 翻转。
        public bool FlipY = true;

        // ---- 全身图：BodyZoom = 缩放， BodyAspect = 画布宽高比 ----
        public float BodyZoom = 1.15f;
        public float BodyCenterX = 0.5f;  // 裁剪中心 X（UV）
        public float BodyCenterY = 0.5f;  // 裁剪中心 Y（UV）
        public float BodyAspect = 0.78f;  // 画布比例：0.78 ≈ 宽:高 = 7:9

        // ----  头像图：正方形小框  ----
        public float PortraitZoom = 1.85f;
        public float PortraitCenterX = 0.5f;   // 裁剪中心 X（UV）
        public float PortraitCenterY = 0.68f;  // 裁剪中心 Y（UV），偏上以对准头部

        // ---- UI / 状态面板 ----
        /// <summary>当前渲染状态文本，方便用户了解运行模式（文案随语言资源切换）。</summary>
        public string BridgeModeLabel { get; private set; } = string.Empty;
        /// <summary>
        /// Latest status or error text for the UI; both open paths set it to empty on success.
        /// </summary>
        public string Problem { get; private set; } = string.Empty;

        // ---- 公共 API ----
        public RenderTexture FullBodyTexture => _fullBodyRt;
        public RenderTexture PortraitTexture => _portraitRt;
        /// <summary>
        /// False after Dispose or whenever no source texture exists; both open paths assign
        /// SourceTexture only after the native objects it depends on are ready.
        /// </summary>
        public bool IsLive => !_disposed && SourceTexture != null;

        /// <summary>
        /// Only stores the logger and sets the idle message; no native work happens until
        /// UpdateConnection runs.
        /// </summary>
        public Spout2Receiver(ManualLogSource log)
        {
            _log = log;
            Problem = PeakCompanion.UI.Loc.T("尚未开启 Live2D (Spout2) 接收", "Live2D (Spout2) receiver idle");
        }

        // ---- VTable 辅助：从 COM 对象指针直接取出虚方法指针为一个委托 ----
        private static T VTableSlot<T>(IntPtr comPtr, int index) where T : Delegate
        {
            // A COM pointer points at an object whose first field is the vtable; slot index times
            // pointer size gives the method entry, so on 64-bit, slot 28 sits at byte offset 224.
            IntPtr vtable = Marshal.ReadIntPtr(comPtr);
            IntPtr method = Marshal.ReadIntPtr(vtable, index * IntPtr.Size);
            // Builds a new delegate on every call, so the capture loop fetches its delegates once
            // before looping instead of per frame.
            return Marshal.GetDelegateForFunctionPointer<T>(method);
        }

        /// <summary>
        /// Calls IUnknown Release at vtable slot 2 and zeroes the caller's field, so releasing the
        /// same field twice is a no-op; exceptions are swallowed so teardown keeps going.
        /// </summary>
        private static void ReleaseCom(ref IntPtr comPtr)
        {
            if (comPtr == IntPtr.Zero) return;
            try
            {
                VTableSlot<ReleaseFn>(comPtr, 2)(comPtr);
            }
            catch { }
            comPtr = IntPtr.Zero;
        }

        // ---- 共享服务方法（无状态）：发送端枚举&探测 ----

        /// <summary>
        /// 枚举 Spout 共享名称表 SpoutSenderNames 中已注册的发送端名字
        /// </summary>
        public static List<string> ListSenders()
        {
            // Returns an empty list off Windows and on any failure, never null.
            var list = new List<string>();
            if (Application.platform != RuntimePlatform.WindowsPlayer
             && Application.platform != RuntimePlatform.WindowsEditor)
                return list;

            IntPtr hMap = IntPtr.Zero, view = IntPtr.Zero;
            try
            {
                // Spout's sender name table; if the mapping does not exist, the list stays empty.
                hMap = OpenFileMappingA(FILE_MAP_READ, false, "SpoutSenderNames");
                if (hMap == IntPtr.Zero) return list;
                view = MapViewOfFile(hMap, FILE_MAP_READ, 0, 0, UIntPtr.Zero);
                if (view == IntPtr.Zero) return list;

                // 查询视图实际字节数（一般一页 4KB）
                MemoryInfo mi;
                // The whole mapping was mapped, so the view's real size is measured with
                // VirtualQuery rather than assumed.
                VirtualQuery(view, out mi, (UIntPtr)(ulong)Marshal.SizeOf<MemoryInfo>());
                // Capped at 32768 bytes, which is at most 128 name slots of 256 bytes.
                long total = Math.Min((long)mi.RegionSize.ToUInt64(), 32768); // 安全上限 32KB
                byte[] slot = new byte[256];
                // The table is a run of fixed 256-byte slots, and a slot that does not fully fit
                // is ignored; a 4096-byte region gives offsets 0 through 3840, or 16 slots.
                for (long off = 0; off + 256 <= total; off += 256)
                {
                    Marshal.Copy(IntPtr.Add(view, (int)off), slot, 0, 256);
                    // A slot whose first byte is zero ends the scan, and so does a slot with no
                    // zero byte at all, so a name filling all 256 bytes is never returned.
                    int nul = Array.IndexOf(slot, (byte)0);
                    if (nul <= 0) break; // 遇到空名称即结束
                    // Decoded with Encoding.Default to pair with the ANSI marshaling of the names
                    // later passed to OpenFileMappingA.
                    string name = Encoding.Default.GetString(slot, 0, nul);
                    // Whitespace-only names are skipped, but unlike an empty slot they do not end
                    // the scan.
                    if (!string.IsNullOrWhiteSpace(name)) list.Add(name);
                }
            }
            catch { }
            finally
            {
                // The view is unmapped before its mapping handle is closed, on both the success
                // and the failure paths.
                if (view != IntPtr.Zero) UnmapViewOfFile(view);
                if (hMap != IntPtr.Zero) CloseHandle(hMap);
            }
            return list;
        }

        /// <summary>
        /// 读取 Spout 发布的默认输出名称（"ActiveSenderName" 映射，固定 256 字节）。
        /// </summary>
        public static string GetDefaultActiveSender()
        {
            // Returns null on failure or an empty name; it is only called from PickSenderName
            // after ListSenders has already returned early off Windows.
            IntPtr hMap = IntPtr.Zero, view = IntPtr.Zero;
            try
            {
                hMap = OpenFileMappingA(FILE_MAP_READ, false, "ActiveSenderName");
                if (hMap == IntPtr.Zero) return null;
                // Maps exactly 256 bytes, a single name slot.
                view = MapViewOfFile(hMap, FILE_MAP_READ, 0, 0, (UIntPtr)256u);
                if (view == IntPtr.Zero) return null;

                byte[] buf = new byte[256];
                Marshal.Copy(view, buf, 0, 256);
                int nul = Array.IndexOf(buf, (byte)0);
                // A leading zero byte or a missing terminator both give null, so callers never see
                // an empty string.
                return nul > 0 ? Encoding.Default.GetString(buf, 0, nul) : null;
            }
            catch { return null; }
            finally
            {
                if (view != IntPtr.Zero) UnmapViewOfFile(view);
                if (hMap != IntPtr.Zero) CloseHandle(hMap);
            }
        }

        /// <summary>
        /// Mirror of the native memory-information struct filled by VirtualQuery; only RegionSize
        /// is read.
        /// </summary>
        private struct MemoryInfo
        {
            public IntPtr BaseAddress;
            public IntPtr AllocationBase;
            public uint AllocationProtect;
            public UIntPtr RegionSize;
            public uint State;
            public uint Protect;
            public uint Type;
        }
        /// <summary>
        /// The first four 32-bit values of a sender's own mapping, in order: share handle, width,
        /// height and DXGI format.
        /// </summary>
        private struct SenderInfo
        {
            public uint Handle;
            public uint Width;
            public uint Height;
            public uint Format;
        }

        /// <summary>
        /// Opens the mapping named after the sender itself and reports success only when the handle
        /// is nonzero and both dimensions are positive.
        /// </summary>
        private static bool ReadSenderInfo(string name, out SenderInfo info)
        {
            info = default;
            if (string.IsNullOrEmpty(name)) return false;

            IntPtr hMap = IntPtr.Zero, view = IntPtr.Zero;
            try
            {
                hMap = OpenFileMappingA(FILE_MAP_READ, false, name);
                if (hMap == IntPtr.Zero) return false;
                view = MapViewOfFile(hMap, FILE_MAP_READ, 0, 0, (UIntPtr)20u); // 5 个 32 位无符号整数
                if (view == IntPtr.Zero) return false;

                // The handle is published as a 32-bit value and later widened into an IntPtr for
                // OpenSharedResource.
                info.Handle = (uint)Marshal.ReadInt32(view, 0);
                info.Width = (uint)Marshal.ReadInt32(view, 4);
                info.Height = (uint)Marshal.ReadInt32(view, 8);
                info.Format = (uint)Marshal.ReadInt32(view, 12);
                // A sender showing handle 0 or a zero size yields false, which makes
                // UpdateConnection close any live connection.
                return info.Handle != 0 && info.Width > 0 && info.Height > 0;
            }
            catch { return false; }
            finally
            {
                if (view != IntPtr.Zero) UnmapViewOfFile(view);
                if (hMap != IntPtr.Zero) CloseHandle(hMap);
            }
        }

        /// <summary>
        /// 立即重扫/探测发送端（开关开启时调用）
        /// </summary>
        public void ForceRefresh()
        {
            // 清除节流时间，下一次 UpdateConnection 立即探测
            _nextProbeAt = 0f;
            _lastLoggedProblem = string.Empty;  // 开关重开要重新记到日志
        }

        /// <summary>
        /// 探测发送端：新出现则接入、连接已断开则自动重连、指定名称变化则切换。
        /// 每秒最多探测一次。
        /// </summary>
        public void UpdateConnection(bool wanted)
        {
            // After Dispose, polling does nothing.
            if (_disposed) return;
            // When not wanted, only a live connection is closed; an idle receiver keeps its
            // current Problem text.
            if (!wanted) { if (IsLive) CloseConnection(PeakCompanion.UI.Loc.T("已暂停接收", "Receiver paused")); return; }
            if (Application.platform != RuntimePlatform.WindowsPlayer
             && Application.platform != RuntimePlatform.WindowsEditor)
                { SetProblemOnce(PeakCompanion.UI.Loc.T("Spout2 仅支持 Windows 平台。", "Spout2 is only supported on Windows.")); return; }

            // Unscaled time keeps the one-second probe rhythm while the game is paused or
            // time-scaled.
            float now = Time.unscaledTime;
            if (now < _nextProbeAt) return;
            // The throttle is advanced before probing, so a probe that throws also waits a full
            // second before the next try.
            _nextProbeAt = now + 1f;

            try
            {
                // A null or empty name means no matching sender is running, which closes any live
                // connection and reports why.
                string senderName = PickSenderName();
                if (string.IsNullOrEmpty(senderName))
                {
                    if (IsLive) CloseConnection(PeakCompanion.UI.Loc.T("Spout2 发送端已关闭", "Spout2 sender closed"));
                    SetProblemOnce(string.IsNullOrWhiteSpace(WantedSender)
                        ? PeakCompanion.UI.Loc.T("未检测到 Spout2 发送端（请在 VTube Studio 设置中开启「启用 Spout2」）", "No Spout2 sender detected (enable Spout2 output in VTube Studio)")
                        : PeakCompanion.UI.Loc.F("未找到指定 Spout2 发送端「{0}」", "Spout2 sender '{0}' not found", WantedSender.Trim()));
                    return;
                }
                if (!ReadSenderInfo(senderName, out var info))
                {
                    if (IsLive) CloseConnection(PeakCompanion.UI.Loc.T("无法读取发送端信息", "Cannot read sender info"));
                    SetProblemOnce(PeakCompanion.UI.Loc.F("无法读取 Spout2 发送端「{0}」共享信息", "Failed reading Spout2 sender '{0}'", senderName));
                    return;
                }
                // The zero-copy path always counts as healthy here; the staging path turns
                // unhealthy after 12 consecutive failed capture rounds, at least about 190 ms of
                // failures at 16 ms per round.
                bool healthy = !_useStagingBridge || _workerConsecutiveErrors < 12;
                // Name, handle, width and height must all match to keep the connection; any
                // change, such as a sender restart with a new handle, triggers a full reopen.
                if (IsLive && healthy
                    && string.Equals(senderName, ActiveSenderName, StringComparison.Ordinal)
                    && info.Handle == _shareHandle
                    && info.Width == SourceWidth && info.Height == SourceHeight)
                    return; // 未发生变化

                // OpenSender tears down the previous connection itself before opening anew.
                OpenSender(senderName, info);
            }
            catch (Exception e)
            {
                // Any exception during a probe or open closes the connection with its message; the
                // next attempt comes after the one-second throttle.
                CloseConnection(e.Message);
                SetProblemOnce(e.Message);
            }
        }

        /// <summary>
        /// Problem is always updated, but a warning is logged only when the text differs from the
        /// last logged one; ForceRefresh and successful opens reset that memory.
        /// </summary>
        private void SetProblemOnce(string msg)
        {
            Problem = msg ?? string.Empty;
            if (!string.IsNullOrEmpty(Problem) && !string.Equals(Problem, _lastLoggedProblem, StringComparison.Ordinal))
            {
                _lastLoggedProblem = Problem;
                _log?.LogWarning("[Spout2] " + Problem);
            }
        }

        /// <summary>
        /// Choice order: an explicit WantedSender matched case-insensitively and returned in the
        /// table's spelling, then the first name containing "VTube", then Spout's active sender if
        /// listed, then the first listed name; a WantedSender of " cam " matches "Cam".
        /// </summary>
        private string PickSenderName()
        {
            var names = ListSenders();
            if (names.Count == 0) return null;

            string wanted = (WantedSender ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(wanted))
            {
                foreach (var n in names)
                    if (string.Equals(n, wanted, StringComparison.OrdinalIgnoreCase)) return n;
                // An explicit name that is not running gives null instead of falling back to the
                // automatic choice.
                return null; // 指定名称未在运行
            }

            // 自动：优先名称含 VTube 的发送端
            foreach (var n in names)
                if (n.IndexOf("VTube", StringComparison.OrdinalIgnoreCase) >= 0) return n;

            // 其次为 Spout 默认输出
            string active = GetDefaultActiveSender();
            // names.Contains compares case-sensitively, unlike the explicit-name match above.
            if (!string.IsNullOrEmpty(active) && names.Contains(active)) return active;

            // 最后取第一个发送端
            return names[0];
        }

        // ---- Unity 设备 OpenSharedResource + COM CreateShaderResourceView ----
        private IntPtr EnsureUnityD3D11Device()
        {
            // Cached for the receiver's lifetime; released only in Dispose, not by
            // CloseConnection.
            if (_unityD3D11Device != IntPtr.Zero) return _unityD3D11Device;

            // 创建一张 4x4 临时贴图，从其原生指针取得 Unity 的 ID3D11Device
            var probe = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            probe.hideFlags = HideFlags.DontUnloadUnusedAsset;
            try
            {
                // Apply makes Unity create the GPU resource, so GetNativeTexturePtr returns a real
                // texture, which on D3D11 is an ID3D11Texture2D whose slot 3 is GetDevice.
                probe.Apply(updateMipmaps: false);
                IntPtr texPtr = probe.GetNativeTexturePtr();
                if (texPtr == IntPtr.Zero)
                    throw new InvalidOperationException(PeakCompanion.UI.Loc.T("无法获取 Unity 的 D3D11 设备指针", "Unable to acquire Unity D3D11 device pointer"));
                var getDevice = VTableSlot<GetDeviceFn>(texPtr, 3); // ID3D11DeviceChild::GetDevice
                // GetDevice adds a reference to the device, which keeps the pointer valid after
                // the probe texture is destroyed and is dropped in Dispose.
                getDevice(texPtr, out _unityD3D11Device);
                if (_unityD3D11Device == IntPtr.Zero)
                    throw new InvalidOperationException(PeakCompanion.UI.Loc.T("GetDevice 返回空指针", "ID3D11DeviceChild::GetDevice returned null"));
                _log?.LogInfo($"[Spout2] Unity D3D11 device=0x{_unityD3D11Device.ToInt64():X}, colorSpace={QualitySettings.activeColorSpace}, gpu={SystemInfo.graphicsDeviceName}");
                return _unityD3D11Device;
            }
            finally
            {
                UnityEngine.Object.Destroy(probe);
            }
        }

        /// <summary>
        /// Spout DXGI 格式映射到 Unity 纹理格式、sRGB 标志与每像素字节数。
        /// 未知格式按 BGRA32 处理并返回 false。
        /// </summary>
        private static bool ResolveUnityTextureFormat(uint dxgiFormat, out TextureFormat unityFmt, out bool isSrgb, out int bytesPerPixel)
        {
            // Only the listed codes map exactly; every other code falls to BGRA32 with 4 bytes per
            // pixel, and both callers ignore the returned flag.
            switch (dxgiFormat)
            {
                case 28: // DXGI_FORMAT_R8G8B8A8_UNORM
                    unityFmt = TextureFormat.RGBA32; isSrgb = false; bytesPerPixel = 4; return true;
                case 29: // DXGI_FORMAT_R8G8B8A8_UNORM_SRGB
                    unityFmt = TextureFormat.RGBA32; isSrgb = true;  bytesPerPixel = 4; return true;
                case 87: // DXGI_FORMAT_B8G8R8A8_UNORM
                case 88: // DXGI_FORMAT_B8G8R8X8_UNORM
                    unityFmt = TextureFormat.BGRA32; isSrgb = false; bytesPerPixel = 4; return true;
                case 91: // DXGI_FORMAT_B8G8R8A8_UNORM_SRGB
                case 93: // DXGI_FORMAT_B8G8R8X8_UNORM_SRGB
                    unityFmt = TextureFormat.BGRA32; isSrgb = true;  bytesPerPixel = 4; return true;
                case 10: // DXGI_FORMAT_R16G16B16A16_FLOAT
                    // Half-float pixels take 8 bytes, so staging buffers for this format are twice
                    // the size of the 8-bit formats.
                    unityFmt = TextureFormat.RGBAHalf; isSrgb = false; bytesPerPixel = 8; return true;
                default:
                    unityFmt = TextureFormat.BGRA32; isSrgb = false; bytesPerPixel = 4; return false;
            }
        }

        /// <summary>
        /// CloseConnection(null) tears down whichever path was open without touching Problem or
        /// ActiveSenderName; the direct path is tried only when Unity renders with Direct3D 11, and
        /// any other graphics API goes straight to the staging bridge.
        /// </summary>
        private void OpenSender(string senderName, SenderInfo info)
        {
            CloseConnection(null);

            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D11)
            {
                // A direct-path failure other than E_INVALIDARG throws out of here, so the staging
                // bridge is not attempted for it.
                if (TryOpenSenderNativeD3D11(senderName, info, out bool crossGpuFallback))
                    return;
                if (crossGpuFallback)
                {
                    _log?.LogInfo("[Spout2] Unity D3D11 同卡直连返回跨显卡错误，自动切换至跨显卡私有 D3D11 异步桥接…");
                }
            }

            // Reached when Unity is not on D3D11 or when its device rejected the handle with
            // E_INVALIDARG.
            OpenSenderStagingBridge(senderName, info);
        }

        /// <summary>
        /// 在 Unity 的 ID3D11Device 中直接打开共享贴图（零拷贝常规路径）。<br/>
        /// 若返回 E_INVALIDARG，则将 <paramref name="crossGpuFallback"/> 设为 true 以交由暂存桥接兜底。
        /// </summary>
        private bool TryOpenSenderNativeD3D11(string senderName, SenderInfo info, out bool crossGpuFallback)
        {
            crossGpuFallback = false;
            // May throw if Unity's device pointer cannot be obtained; UpdateConnection catches
            // that and reports the message.
            IntPtr dev = EnsureUnityD3D11Device();

            // 通过 ID3D11Device::OpenSharedResource + ID3D11Texture2D::GetDesc 取出真实尺寸/格式。
            var iid = IID_ID3D11Texture2D;
            // The 32-bit published handle is zero-extended into a pointer-sized value.
            IntPtr handle = new IntPtr(unchecked((long)info.Handle));
            var openSharedResource = VTableSlot<OpenSharedResourceFn>(dev, 28);
            int hr = openSharedResource(dev, handle, ref iid, out _nativeSharedTexture);
            if (hr < 0 || _nativeSharedTexture == IntPtr.Zero)
            {
                // Only E_INVALIDARG hands over to the staging bridge; every other failure throws
                // with the HRESULT in the message.
                if ((uint)hr == 0x80070057u /* E_INVALIDARG */)
                {
                    // Unity 设备无法打开该共享句柄：交由暂存桥接兜底
                    crossGpuFallback = true;
                    return false;
                }
                throw new InvalidOperationException(PeakCompanion.UI.Loc.F("打开「{0}」Spout2 共享贴图失败 (HRESULT 0x{1:X8})", "OpenSharedResource failed for '{0}' (HRESULT 0x{1:X8})", senderName, hr));
            }

            // The real size and format come from the opened texture's description, and these, not
            // the published values, set SourceWidth, SourceHeight and DxgiFormat.
            var getDesc = VTableSlot<GetDescFn>(_nativeSharedTexture, 10);
            getDesc(_nativeSharedTexture, out var texDesc);

            // 直接 COM 调 CreateShaderResourceView(resource, nullptr, out view)
            var createSrv = VTableSlot<CreateSrvFn>(dev, 7);
            // The view is created on Unity's device, and it is the view, not the texture, that
            // gets handed to CreateExternalTexture.
            hr = createSrv(dev, _nativeSharedTexture, IntPtr.Zero, out _nativeSrv);
            if (hr < 0 || _nativeSrv == IntPtr.Zero)
            {
                // The opened texture is released before throwing, so a failed open holds no
                // reference; _nativeSrv stays zero.
                ReleaseCom(ref _nativeSharedTexture);
                throw new InvalidOperationException(PeakCompanion.UI.Loc.F("创建 Spout2 着色器资源视图失败（DXGI 格式 {0}，0x{1:X8}）", "CreateShaderResourceView failed (DXGI format {0}, 0x{1:X8})", texDesc.Format, hr));
            }

            // Only the sRGB flag is kept from this call; the byte count matters to the staging
            // path alone.
            ResolveUnityTextureFormat(texDesc.Format, out TextureFormat unityFmt, out _isSourceSrgb, out _);

            // The external texture wraps the sender's GPU memory directly, so no per-frame upload
            // happens on this path and frames appear as the sender draws them.
            SourceTexture = Texture2D.CreateExternalTexture((int)texDesc.Width, (int)texDesc.Height, unityFmt, mipChain: false, linear: false, nativeTex: _nativeSrv);
            SourceTexture.wrapMode = TextureWrapMode.Clamp;
            SourceTexture.filterMode = FilterMode.Bilinear;
            SourceTexture.ignoreMipmapLimit = true;
            SourceTexture.anisoLevel = 4;
            SourceTexture.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Clearing the staging flag makes RenderCrops skip the CPU upload and makes
            // UpdateConnection treat the connection as healthy.
            _useStagingBridge = false;
            _shareHandle = info.Handle;
            ActiveSenderName = senderName;
            SourceWidth = (int)texDesc.Width;
            SourceHeight = (int)texDesc.Height;
            DxgiFormat = texDesc.Format;
            BridgeModeLabel = PeakCompanion.UI.Loc.T("D3D11 零拷贝", "D3D11 Zero-Copy");
            Problem = string.Empty;
            // Cleared so that a later failure is logged again even if its text matches an earlier
            // one.
            _lastLoggedProblem = string.Empty;
            _log?.LogInfo($"[Spout2] 已接入发送端 '{senderName}' ({SourceWidth}x{SourceHeight}, DXGI={DxgiFormat}, sRGB={_isSourceSrgb}, 模式=D3D11零拷贝)");
            return true;
        }

        /// <summary>
        /// 跨 D3D11 设备的暂存桥接兜底路径：
        ///   逐个显卡建立私有 D3D11 设备，打开共享贴图；
        ///   CPU 采集线程 → 私有设备 CopyResource(暂存) + Map 读回；
        ///   主线程 → LoadRawTextureData(SourceTexture)。
        /// </summary>
        private void OpenSenderStagingBridge(string senderName, SenderInfo info)
        {
            // The factory is needed only to walk adapters and is released in the finally below
            // whatever happens.
            Guid iidFactory = IID_IDXGIFactory1;
            int fhr = CreateDXGIFactory1(ref iidFactory, out IntPtr dxgiFactory);
            if (fhr < 0 || dxgiFactory == IntPtr.Zero)
                throw new InvalidOperationException(PeakCompanion.UI.Loc.F("初始化 DXGI 工厂失败 (HRESULT 0x{0:X8})", "CreateDXGIFactory1 failed (HRESULT 0x{0:X8})", fhr));

            IntPtr privDev = IntPtr.Zero, privCtx = IntPtr.Zero, privTex = IntPtr.Zero;
            int matchedGpu = -1;
            int lastFhr = 0;
            try
            {
                IntPtr sharedHandle = new IntPtr(unchecked((long)info.Handle));
                var enumAdapters = VTableSlot<EnumAdapters1Fn>(dxgiFactory, 12);
                // At most 8 adapters are probed.
                const uint MaxProbe = 8;
                for (uint i = 0; i < MaxProbe; i++)
                {
                    // A failing EnumAdapters1, reported once the index passes the last adapter,
                    // stops the loop early.
                    if (enumAdapters(dxgiFactory, i, out IntPtr adapter) < 0) break;   // 枚举结束（DXGI_ERROR_NOT_FOUND）
                    if (adapter == IntPtr.Zero) break;

                    IntPtr dev = IntPtr.Zero, ctx = IntPtr.Zero;
                    try
                    {
                        // 不带任何创建标志
                        int hr = D3D11CreateDevice(adapter, D3D_DRIVER_TYPE_UNKNOWN, IntPtr.Zero, 0u,
                                                   IntPtr.Zero, 0u, D3D11_SDK_VERSION,
                                                   out dev, out _, out ctx);
                        // A device that fails to create on one adapter does not stop probing; its
                        // HRESULT is kept for the error message.
                        if (hr < 0 || dev == IntPtr.Zero || ctx == IntPtr.Zero) { lastFhr = hr; continue; }

                        Guid iid = IID_ID3D11Texture2D;
                        // The shared handle opens only on a device that can access the sender's
                        // texture, so the first adapter where it succeeds becomes the capture GPU.
                        int openHr = VTableSlot<OpenSharedResourceFn>(dev, 28)(dev, sharedHandle, ref iid, out IntPtr tex);
                        if (openHr >= 0 && tex != IntPtr.Zero)
                        {
                            privDev = dev; privCtx = ctx; privTex = tex;
                            matchedGpu = unchecked((int)i);
                            // Zeroing the locals hands ownership to the outer variables, so the
                            // finally does not release the matched device and context; the adapter
                            // is released in every case.
                            dev = ctx = IntPtr.Zero; // 转移所有权至外层
                            break;
                        }
                        lastFhr = openHr;
                    }
                    finally
                    {
                        ReleaseCom(ref ctx);
                        ReleaseCom(ref dev);
                        ReleaseCom(ref adapter);
                    }
                }
            }
            finally
            {
                ReleaseCom(ref dxgiFactory);
            }

            // If no adapter could open the handle, this throws with the last HRESULT seen, which
            // is 0 if no adapter was enumerated at all.
            if (privDev == IntPtr.Zero || privCtx == IntPtr.Zero || privTex == IntPtr.Zero)
                throw new InvalidOperationException(
                    PeakCompanion.UI.Loc.F("已枚举全部显卡但无法打开「{0}」Spout2 共享贴图（句柄 0x{1:X8}，HRESULT 0x{2:X8}）。请确认 VTube Studio 已开启 Spout2 输出且未崩溃。", "Failed to open Spout2 shared texture '{0}' on any GPU adapter (handle 0x{1:X8}, HRESULT 0x{2:X8}).", senderName, info.Handle, lastFhr));

            // ---- 从共享贴图 Desc 得到尺寸/格式（用于 Unity 端的帧缓冲和暂存纹理）。
            var getDesc = VTableSlot<GetDescFn>(privTex, 10);
            getDesc(privTex, out var texDesc);

            // Unknown formats are staged as BGRA32 at 4 bytes per pixel.
            ResolveUnityTextureFormat(texDesc.Format, out TextureFormat unityFmt, out bool isSrgb, out int bpp);

            // ---- 创建同尺寸 CPU_ACCESS_READ 的暂存回读纹理（staging）。 复用此对象即行
            var stagingDesc = new Texture2DDesc
            {
                Width = texDesc.Width, Height = texDesc.Height,
                MipLevels = 1, ArraySize = 1, Format = texDesc.Format,
                SampleCount = 1, SampleQuality = 0,
                Usage = D3D11_USAGE_STAGING,
                BindFlags = 0,
                CpuAccessFlags = D3D11_CPU_ACCESS_READ,
                MiscFlags = 0,
            };
            // CreateTexture2D on the private device, at vtable slot 5.
            var createTex = VTableSlot<CreateTexture2DFn>(privDev, 5);
            int hr2 = createTex(privDev, ref stagingDesc, IntPtr.Zero, out IntPtr stagingTex);
            if (hr2 < 0 || stagingTex == IntPtr.Zero)
            {
                // Released here because none of these are stored in fields yet, so CloseConnection
                // could not reach them.
                ReleaseCom(ref privTex); ReleaseCom(ref privCtx); ReleaseCom(ref privDev);
                throw new InvalidOperationException(PeakCompanion.UI.Loc.F("创建 Spout2 跨 API 暂存纹理失败（{0}×{1}, DXGI={2}, 0x{3:X8}）", "CreateTexture2D staging failed ({0}x{1}, DXGI={2}, 0x{3:X8})", texDesc.Width, texDesc.Height, texDesc.Format, hr2));
            }

            // Checked arithmetic throws instead of wrapping; 1920 by 1080 at 4 bytes gives
            // 8,294,400 bytes per buffer, about 24.9 MB for all three.
            int bufBytes = checked((int)(texDesc.Width * texDesc.Height * (uint)bpp));
            _bufWorker = new byte[bufBytes];
            _bufReady = new byte[bufBytes];
            _bufMain = new byte[bufBytes];
            // Counters start equal, so nothing is uploaded until the worker publishes its first
            // frame.
            _frameSeq = 0;
            _uploadedSeq = 0;
            _workerConsecutiveErrors = 0;
            // Fields are assigned only after every native object exists, so teardown never sees a
            // half-built bridge.
            _privateDevice = privDev;
            _privateContext = privCtx;
            _privateSharedTexture = privTex;
            _stagingTexture = stagingTex;
            _stagingBytesPerPixel = bpp;
            _isSourceSrgb = isSrgb;

            // ---- 分配 Unity 端源贴图（原图全大小，后续 RT 做裁剪），每帧由 LoadRawTextureData 上传。
            SourceTexture = new Texture2D((int)texDesc.Width, (int)texDesc.Height, unityFmt, mipChain: false, linear: !isSrgb);
            SourceTexture.wrapMode = TextureWrapMode.Clamp;
            SourceTexture.filterMode = FilterMode.Bilinear;
            SourceTexture.ignoreMipmapLimit = true;
            SourceTexture.anisoLevel = 4;
            SourceTexture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The texture is kept readable because LoadRawTextureData writes into its CPU copy on
            // every uploaded frame.
            SourceTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);

            _useStagingBridge = true;
            _shareHandle = info.Handle;
            ActiveSenderName = senderName;
            SourceWidth = (int)texDesc.Width;
            SourceHeight = (int)texDesc.Height;
            DxgiFormat = texDesc.Format;
            BridgeModeLabel = PeakCompanion.UI.Loc.F("{0} 跨 API 异步桥接 (GPU#{1})", "{0} Cross-API Async Bridge (GPU#{1})", SystemInfo.graphicsDeviceType, matchedGpu);
            Problem = string.Empty;
            _lastLoggedProblem = string.Empty;

            // ---- 开启 CPU 采集线程。
            _workerStop = false;
            // Width and height are captured into locals so the thread works with the values fixed
            // at open time.
            int capW = (int)texDesc.Width, capH = (int)texDesc.Height;
            // A background thread does not keep the process alive, and below-normal priority keeps
            // capture from competing with the game's main thread.
            _workerThread = new Thread(() => StagingCaptureLoop(capW, capH, bpp))
            {
                Name = "PeakCompanion-Spout2Bridge",
                IsBackground = true,
                Priority = System.Threading.ThreadPriority.BelowNormal,
            };
            _workerThread.Start();
            _log?.LogInfo($"[Spout2] 已通过跨 API 异步桥接接入发送端 '{senderName}' ({SourceWidth}x{SourceHeight}, DXGI={DxgiFormat}, sRGB={_isSourceSrgb}, 游戏API={SystemInfo.graphicsDeviceType}, 采集GPU=#{matchedGpu})");
        }

        /// <summary>
        /// CPU 采集线程：在私有 D3D11 设备上
        ///   CopyResource(暂存, 共享) -> Map(暂存,READ) -> 拷贝 -> Unmap
        /// 拷贝到 _bufWorker 后与主线程交换缓冲区，然后按目标帧间隔休眠。
        /// </summary>
        private void StagingCaptureLoop(int width, int height, int bpp)
        {
            // Delegates are fetched once from the immediate context; slots 47, 14 and 15 are the
            // ones these delegate types are bound to: CopyResource, Map and Unmap.
            var copyRes = VTableSlot<CopyResourceFn>(_privateContext, 47);
            var mapFn = VTableSlot<MapFn>(_privateContext, 14);
            var unmapFn = VTableSlot<UnmapFn>(_privateContext, 15);
            // Tightly packed row size; at 1920 wide and 4 bytes that is 7680 bytes per row, and
            // packedSize is 7680 times the height.
            int srcPitch = width * bpp;
            int packedSize = srcPitch * height;

            while (!_workerStop)
            {
                int t0 = Environment.TickCount;
                try
                {
                    // ① 共享贴图 -> 暂存
                    copyRes(_privateContext, _stagingTexture, _privateSharedTexture);
                    // ② 映射读取
                    int hr = mapFn(_privateContext, _stagingTexture, 0, D3D11_MAP_READ, 0, out var mapped);
                    // A failed map or a null data pointer counts as an error and publishes no
                    // frame.
                    if (hr >= 0 && mapped.pData != IntPtr.Zero)
                    {
                        try
                        {
                            byte[] dstBuf = _bufWorker;
                            // A missing or too-short worker buffer skips the copy.
                            if (dstBuf != null && dstBuf.Length >= packedSize)
                            {
                                // When the driver's pitch equals the packed row size, the whole
                                // image is copied in one call.
                                if (mapped.RowPitch == (uint)srcPitch)
                                {
                                    Marshal.Copy(mapped.pData, dstBuf, 0, packedSize);
                                }
                                else if (mapped.RowPitch >= (uint)srcPitch)
                                {
                                    long baseAddr = mapped.pData.ToInt64();
                                    long rp = (long)mapped.RowPitch;
                                    for (int y = 0; y < height; y++)
                                    {
                                        Marshal.Copy(new IntPtr(baseAddr + y * rp), dstBuf,
                                                     y * srcPitch, srcPitch);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Unmap runs in finally so an exception during the copy does not leave
                            // the staging texture mapped for the next CopyResource.
                            unmapFn(_privateContext, _stagingTexture, 0);
                        }
                        // The swap publishes the new frame; _bufWorker now holds the older ready
                        // buffer, which the next round overwrites.
                        lock (_frameLock)
                        {
                            var tmp = _bufReady;
                            _bufReady = _bufWorker;
                            _bufWorker = tmp;
                            _frameSeq++;
                        }
                        _workerConsecutiveErrors = 0;
                    }
                    else
                    {
                        // Counted as a consecutive error, which UpdateConnection reads to decide
                        // whether to reopen.
                        _workerConsecutiveErrors++;
                    }
                }
                catch
                {
                    _workerConsecutiveErrors++;
                }

                // Int subtraction of tick counts still gives the right elapsed time across the
                // counter's wraparound.
                int elapsed = Environment.TickCount - t0;
                // A round that took 5 ms sleeps 11 ms, as slices of 6 and 5; a round of 16 ms or
                // more does not sleep.
                int remain = StagingTargetFrameMs - elapsed;
                while (remain > 0 && !_workerStop)
                {
                    // Slices of at most 6 ms let a stop request be seen quickly, well within the
                    // 500 ms join.
                    int chunk = remain > 6 ? 6 : remain;
                    Thread.Sleep(chunk);
                    remain -= chunk;
                }
            }
        }

        /// <summary>
        /// Order matters: signal stop, wait up to 500 ms for the thread, release COM objects, then
        /// drop the buffers; with nothing open, every step is a no-op.
        /// </summary>
        private void StopStagingWorkerAndRelease()
        {
            _workerStop = true;
            var t = _workerThread;
            _workerThread = null;
            if (t != null)
            {
                try { t.Join(500); } catch { }
            }
            // Children are released before the context and device that created them.
            ReleaseCom(ref _stagingTexture);
            ReleaseCom(ref _privateSharedTexture);
            ReleaseCom(ref _privateContext);
            ReleaseCom(ref _privateDevice);
            // Buffers and counters are cleared under the lock because the main thread reads them
            // under the same lock.
            lock (_frameLock)
            {
                _bufWorker = null;
                _bufReady = null;
                _bufMain = null;
                _frameSeq = 0;
                _uploadedSeq = 0;
            }
            _useStagingBridge = false;
            _workerConsecutiveErrors = 0;
        }

        /// <summary>
        /// Tears down both paths, staging first because its thread uses the private objects, then
        /// the Unity texture before the native view and shared texture it wraps.
        /// </summary>
        public void CloseConnection(string reason)
        {
            StopStagingWorkerAndRelease();

            if (SourceTexture != null)
            {
                // The Unity texture object is destroyed before the native view it wraps is
                // released.
                UnityEngine.Object.Destroy(SourceTexture);
                SourceTexture = null;
            }
            ReleaseCom(ref _nativeSrv);
            ReleaseCom(ref _nativeSharedTexture);
            _shareHandle = 0;
            SourceWidth = SourceHeight = 0;
            DxgiFormat = 0;
            BridgeModeLabel = string.Empty;
            // reason != null 时更新提示。CloseConnection(null) 不覆盖已有的提示与发送端名称。
            if (reason != null)
            {
                Problem = reason;
                if (!string.IsNullOrEmpty(ActiveSenderName))
                {
                    _log?.LogInfo("[Spout2] 已断开 '" + ActiveSenderName + "'：" + reason);
                }
                // Cleared only when a reason is given, after it has been used in the log line.
                ActiveSenderName = null;
            }
        }

        /// <summary>
        /// 全身图裁剪 UV：高度 = 1/BodyZoom，宽度按 BodyAspect 与源图宽高比换算，以 BodyCenter 为中心。
        /// </summary>
        public Rect ComputeBodyCropUv()
        {
            // Falls back to a 16:9 aspect when no source is open.
            float srcAspect = SourceHeight > 0 ? (float)SourceWidth / SourceHeight : 16f / 9f;
            float targetW = Mathf.Clamp(BodyAspect, 0.35f, 1.8f);
            float uvH = 1f / Mathf.Clamp(BodyZoom, 0.4f, 5f);
            // At 1920 by 1080 (aspect 1.778) with zoom 1.15 and aspect 0.78, uvH is 0.870 and uvW
            // is 0.381; centered at 0.5 this gives xMin 0.309 and yMin 0.065.
            float uvW = uvH * targetW / srcAspect;
            float xMin = BodyCenterX - uvW * 0.5f;
            float yMin = BodyCenterY - uvH * 0.5f;
            // The rect is not clamped and may reach past 0 to 1; CopyCropToRt leaves those parts
            // transparent.
            return new Rect(xMin, yMin, uvW, uvH);
        }

        /// <summary>头像裁剪 UV（正方形）：高度 = 1/PortraitZoom，宽度 = 高度 / 源图宽高比。</summary>
        public Rect ComputePortraitCropUv()
        {
            float srcAspect = SourceHeight > 0 ? (float)SourceWidth / SourceHeight : 16f / 9f;
            float uvH = 1f / Mathf.Clamp(PortraitZoom, 0.5f, 6f);
            // Dividing by the source aspect makes the crop square in pixels; at 1920 by 1080 with
            // zoom 1.85, uvH is 0.541 and uvW 0.304, about 584 pixels each way, and center Y 0.68
            // spans 0.410 to 0.950.
            float uvW = uvH / srcAspect;
            float xMin = PortraitCenterX - uvW * 0.5f;
            float yMin = PortraitCenterY - uvH * 0.5f;
            return new Rect(xMin, yMin, uvW, uvH);
        }

        /// <summary>
        /// 按全身图/头像 UV 裁剪，渲染到各自的 RenderTexture
        /// </summary>
        public void RenderCrops(bool renderFullBody, bool renderPortrait)
        {
            // When not live, nothing is drawn and the RenderTextures keep their last contents.
            if (!IsLive) return;

            if (_useStagingBridge)
            {
                // The newest CPU frame is uploaded before drawing so both crops sample the same
                // frame.
                UploadLatestStagingFrame();
            }

            if (renderFullBody)
            {
                float bodyAspect = Mathf.Clamp(BodyAspect, 0.35f, 1.8f);
                
                // Height follows the source, clamped to 512 through 1080, and width follows the
                // aspect, clamped to 256 through 1440; a 1080-high source at aspect 0.78 gives 842
                // by 1080.
                int frameH = Mathf.Clamp(SourceHeight > 0 ? SourceHeight : 720, 512, 1080);
                int frameW = Mathf.Clamp(Mathf.RoundToInt(frameH * bodyAspect), 256, 1440);
                EnsureRenderTexture(ref _fullBodyRt, frameW, frameH, "PeakCompanion_SpoutBody");
                CopyCropToRt(_fullBodyRt, ComputeBodyCropUv());
            }

            if (renderPortrait)
            {
                // The portrait target is always 384 by 384, matching the square crop.
                EnsureRenderTexture(ref _portraitRt, 384, 384, "PeakCompanion_SpoutPortrait");
                CopyCropToRt(_portraitRt, ComputePortraitCropUv());
            }
        }

        /// <summary>
        /// Swaps buffers under the lock only when a newer frame exists, then uploads outside the
        /// lock so the worker is never blocked during LoadRawTextureData.
        /// </summary>
        private void UploadLatestStagingFrame()
        {
            if (SourceTexture == null) return;
            bool swapped = false;
            lock (_frameLock)
            {
                if (_bufReady != null && _bufMain != null && _frameSeq != _uploadedSeq)
                {
                    var tmp = _bufMain; _bufMain = _bufReady; _bufReady = tmp;
                    _uploadedSeq = _frameSeq;
                    swapped = true;
                }
            }
            if (swapped && _bufMain != null)
            {
                // Each buffer's length is width times height times bytes per pixel of the
                // texture's format, the size LoadRawTextureData expects.
                SourceTexture.LoadRawTextureData(_bufMain);
                SourceTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            }
        }

        /// <summary>
        /// Reuses the target when its size matches and it is still created; otherwise the old one
        /// is released and destroyed, so a BodyAspect change recreates the body target.
        /// </summary>
        private static void EnsureRenderTexture(ref RenderTexture rt, int w, int h, string name)
        {
            if (rt != null && rt.width == w && rt.height == h && rt.IsCreated()) return;
            if (rt != null)
            {
                rt.Release();
                UnityEngine.Object.Destroy(rt);
                rt = null;
            }
            // 8-bit sRGB color with no depth buffer, enough for a flat copy of the crop.
            rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                useMipMap = false,
                autoGenerateMips = false,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            rt.Create();
        }

        /// <summary>
        /// 惰性创建源贴图拷贝用 Material（依次尝试内置 Shader，_Color 设为白色）。
        /// </summary>
        private Material EnsureCopyMaterial()
        {
            if (_copyMaterial != null) return _copyMaterial;
            // Built-in shaders are tried in this order; if none is found, null makes CopyCropToRt
            // return before touching the target.
            string[] candidates = { "Hidden/BlitCopy", "UI/Default", "Sprites/Default" };
            foreach (var name in candidates)
            {
                var shader = Shader.Find(name);
                if (shader == null) continue;
                _copyMaterial = new Material(shader) { hideFlags = HideFlags.DontUnloadUnusedAsset };
                // A white tint keeps the source colors unchanged.
                if (_copyMaterial.HasProperty("_Color")) _copyMaterial.SetColor("_Color", Color.white);
                // Scale and offset are reset so only the GL texture coordinates choose the crop.
                _copyMaterial.mainTextureScale = Vector2.one;
                _copyMaterial.mainTextureOffset = Vector2.zero;
                if (!_loggedCopyShader)
                {
                    _loggedCopyShader = true;
                    _log?.LogInfo($"[Spout2] 离屏裁剪拷贝着色器：{shader.name}");
                }
                return _copyMaterial;
            }
            return null;
        }

        /// <summary>
        /// 核心：用 GL 四边形按 UV 裁剪把源贴图绘制到离屏 RenderTexture；源为 sRGB 时开启 GL.sRGBWrite
        /// </summary>
        private void CopyCropToRt(RenderTexture target, Rect uv)
        {
            if (target == null || SourceTexture == null) return;
            var mat = EnsureCopyMaterial();
            if (mat == null) return;

            // The active target and sRGB write state are saved and restored in finally, including
            // on the early returns.
            RenderTexture prevRT = RenderTexture.active;
            bool prevSrgb = GL.sRGBWrite;
            try
            {
                RenderTexture.active = target;
                // 先清成透明，裁剪超出源图的部分保持透明
                GL.sRGBWrite = _isSourceSrgb;
                GL.Clear(clearDepth: false, clearColor: true, Color.clear);

                // A degenerate crop leaves the target cleared to transparent.
                if (uv.width <= 0.0001f || uv.height <= 0.0001f) return;
                // Clamping to 0 through 1 keeps only the part of the crop that lies on the source.
                float dstXMin = Mathf.Clamp01(uv.xMin), dstXMax = Mathf.Clamp01(uv.xMax);
                float dstYMin = Mathf.Clamp01(uv.yMin), dstYMax = Mathf.Clamp01(uv.yMax);
                if (dstXMax <= dstXMin || dstYMax <= dstYMin) return;

                // Maps that visible part into the 0 to 1 ortho space of the target; with uv.xMin
                // -0.1 and width 0.5, qx0 is 0.2, so the left 20% stays transparent.
                float qx0 = (dstXMin - uv.xMin) / uv.width;
                float qx1 = (dstXMax - uv.xMin) / uv.width;
                float qy0 = (dstYMin - uv.yMin) / uv.height;
                float qy1 = (dstYMax - uv.yMin) / uv.height;

                // With FlipY, the v coordinates are mirrored; dstYMin 0.065 becomes v0 0.935.
                float v0 = FlipY ? (1f - dstYMin) : dstYMin;
                float v1 = FlipY ? (1f - dstYMax) : dstYMax;

                mat.mainTexture = SourceTexture;
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", SourceTexture);

                GL.PushMatrix();
                // LoadOrtho maps 0 to 1 in x and y onto the whole active target, matching the q
                // coordinates above.
                GL.LoadOrtho();
                // The material pass is bound before GL.Begin so the quad is drawn with it.
                mat.SetPass(0);

                GL.Begin(GL.QUADS);
                GL.Color(Color.white);
                // The vertices run counter-clockwise from the bottom-left in quad space, each
                // paired with its clamped source coordinate.
                GL.TexCoord2(dstXMin, v0); GL.Vertex3(qx0, qy0, 0f);
                GL.TexCoord2(dstXMin, v1); GL.Vertex3(qx0, qy1, 0f);
                GL.TexCoord2(dstXMax, v1); GL.Vertex3(qx1, qy1, 0f);
                GL.TexCoord2(dstXMax, v0); GL.Vertex3(qx1, qy0, 0f);
                GL.End();

                GL.PopMatrix();
            }
            finally
            {
                GL.sRGBWrite = prevSrgb;
                RenderTexture.active = prevRT;
            }
        }

        public void Dispose()
        {
            // Repeated calls return here, so native objects are released once.
            if (_disposed) return;
            _disposed = true;
            // Setting _disposed first makes IsLive false at once; CloseConnection(null) keeps
            // Problem and ActiveSenderName as they were.
            CloseConnection(null);
            // Unity's device reference is dropped only here, since reconnects reuse it.
            ReleaseCom(ref _unityD3D11Device);
            if (_fullBodyRt != null)
            {
                _fullBodyRt.Release();
                UnityEngine.Object.Destroy(_fullBodyRt);
                _fullBodyRt = null;
            }
            if (_portraitRt != null)
            {
                _portraitRt.Release();
                UnityEngine.Object.Destroy(_portraitRt);
                _portraitRt = null;
            }
            if (_copyMaterial != null)
            {
                UnityEngine.Object.Destroy(_copyMaterial);
                _copyMaterial = null;
            }
        }
    }
}
