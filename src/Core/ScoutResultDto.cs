/*
 * Defines the result shapes that the scout and terrain-scan tools return to the LLM, all
 * serialized with Newtonsoft.Json under explicit camelCase keys. ScoutResultDto carries a base64
 * PNG together with the camera pose and a text summary. TerrainScanResultDto gathers ledges,
 * landmarks and waypoints, and TerrainWaypointDto repeats most TerrainLedgeDto fields. Lists and
 * vector fields start as new instances so consumers can read them without null checks, while ids,
 * hazards and some normals are omitted from the JSON when null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PeakCompanion.Core
{
    /// <summary>
    /// 陪伴侦察（scout_visual）返回给 LLM 的结构化结果。
    /// PNG 以 base64 传输，MCP 侧解码后包 ImageContent 返给模型。
    /// </summary>
    public sealed class ScoutResultDto
    {
        [JsonProperty("width")] public int Width;
        [JsonProperty("height")] public int Height;

        /// <summary>抓图时相机世界高度（米）。</summary>
        [JsonProperty("altitudeMeters")] public float AltitudeMeters;

        /// <summary>true = 靠近源玩家眼睛；false = 高处俯瞰。</summary>
        [JsonProperty("viaPlayerEyes")] public bool ViaPlayerEyes;

        /// <summary>反视覆盖：相机额外按视线反向后撤量。0 = 未后撤（地面陪伴位）。</summary>
        [JsonProperty("pulledBackMeters")] public float PulledBackMeters;

        /// <summary>PNG 缩略图，base64 编码（MCP 侧再解码）。</summary>
        [JsonProperty("pngBase64")] public string PngBase64 = string.Empty;

        /// <summary>
        /// CameraPos and LookDir start as new Vec3Dto instances, so they are non-null in a fresh
        /// result and appear in the JSON even if never filled.
        /// </summary>
        [JsonProperty("cameraPos")] public Vec3Dto CameraPos = new Vec3Dto();
        [JsonProperty("lookDir")] public Vec3Dto LookDir = new Vec3Dto();

        /// <summary>地形语义摘要（前方往上爬 N 米，代替 VLM 数绳子）。</summary>
        [JsonProperty("terrainSummary")] public string TerrainSummary = string.Empty;
    }

    // ================================================================
    // 地形语义扫描结果（scan_terrain_around）返给 LLM 的结构化结果
    // ================================================================

    public sealed class TerrainLedgeDto
    {
        /// <summary>
        /// Id, NearbyHazards and Normal are left out of the JSON when null, while every other ledge
        /// field is always written with its value or its default.
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)] public string Id;
        [JsonProperty("horizontalMeters")] public float HorizontalMeters;
        [JsonProperty("heightGainMeters")] public float HeightGainMeters;
        [JsonProperty("slopeDeg")] public float SlopeDeg;
        [JsonProperty("hasOverhangBelow")] public bool HasOverhangBelow;
        [JsonProperty("hasDropGap")] public bool HasDropGap;
        [JsonProperty("nearbyHazards", NullValueHandling = NullValueHandling.Ignore)] public List<string> NearbyHazards;
        [JsonProperty("normal", NullValueHandling = NullValueHandling.Ignore)] public Vec3Dto Normal;
        [JsonProperty("direction")] public string Direction = string.Empty;
        /// <summary>
        /// LineOfSight defaults to true, Difficulty to medium and Safety to safe, so a ledge whose
        /// builder never sets them reports itself as visible and safe.
        /// </summary>
        [JsonProperty("lineOfSight")] public bool LineOfSight = true;
        [JsonProperty("difficulty")] public string Difficulty = "medium";
        [JsonProperty("safety")] public string Safety = "safe";
        [JsonProperty("position")] public Vec3Dto Position = new Vec3Dto();
    }

    public sealed class TerrainLandmarkDto
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)] public string Id;
        [JsonProperty("distanceMeters")] public float DistanceMeters;
        [JsonProperty("deltaY")] public float DeltaY;
        /// <summary>
        /// Unlike in TerrainLedgeDto, Position here has no initializer and is omitted from the
        /// output when null.
        /// </summary>
        [JsonProperty("position", NullValueHandling = NullValueHandling.Ignore)] public Vec3Dto Position;
        [JsonProperty("normal", NullValueHandling = NullValueHandling.Ignore)] public Vec3Dto Normal;
        [JsonProperty("kind")] public string Kind = string.Empty;
        [JsonProperty("label")] public string Label = string.Empty;
        [JsonProperty("detail")] public string Detail = string.Empty;
        [JsonProperty("direction")] public string Direction = string.Empty;
    }

    // 扫描返回 waypoints：与 TerrainLedgeDto 字段对应，
    // 供 LLM 直接消费 safety/lineOfSight 而非解析 compactSummary 自然语言。
    public sealed class TerrainWaypointDto
    {
        /// <summary>
        /// Id is an empty string here, not null, so every waypoint carries an id key, whereas
        /// TerrainLedgeDto omits a null id.
        /// </summary>
        [JsonProperty("id")] public string Id = string.Empty;
        [JsonProperty("kind")] public string Kind = "ledge";
        [JsonProperty("horizontalMeters")] public float HorizontalMeters;
        [JsonProperty("heightGainMeters")] public float HeightGainMeters;
        [JsonProperty("slopeDeg")] public float SlopeDeg;
        [JsonProperty("hasOverhangBelow")] public bool HasOverhangBelow;
        [JsonProperty("hasDropGap")] public bool HasDropGap;
        [JsonProperty("nearbyHazards", NullValueHandling = NullValueHandling.Ignore)] public List<string> NearbyHazards;
        [JsonProperty("label")] public string Label = string.Empty;
        [JsonProperty("direction")] public string Direction = string.Empty;
        /// <summary>距离带：近/中/远。</summary>
        [JsonProperty("rangeBand")] public string RangeBand = "中";
        /// <summary>相对垂直趋势，默认平齐。</summary>
        [JsonProperty("elevationTrend")] public string ElevationTrend = "平齐";
        /// <summary>安全评级，默认 safe。</summary>
        [JsonProperty("safety")] public string Safety = "safe";
        [JsonProperty("lineOfSight")] public bool LineOfSight = true;
        [JsonProperty("position")] public Vec3Dto Position = new Vec3Dto();
        /// <summary>
        /// Normal defaults to straight up (0, 1, 0), so a waypoint without an assigned normal still
        /// reports an upward one, whereas TerrainLedgeDto leaves Normal null and omits it.
        /// </summary>
        [JsonProperty("normal")] public Vec3Dto Normal = new Vec3Dto { X = 0f, Y = 1f, Z = 0f };
    }

    public sealed class TerrainScanResultDto
    {
        [JsonProperty("altitudeMeters")] public float AltitudeMeters;
        [JsonProperty("worldY")] public float WorldY;
        [JsonProperty("headingDeg")] public float HeadingDeg;
        [JsonProperty("groundClearanceMeters")] public float GroundClearanceMeters;
        /// <summary>
        /// This is nullable but not marked NullValueHandling.Ignore, so under default settings an
        /// unknown ceiling clearance is written as JSON null rather than dropped.
        /// </summary>
        [JsonProperty("ceilingClearanceMeters")] public float? CeilingClearanceMeters;

        /// <summary>锚点模式，默认 player。</summary>
        [JsonProperty("anchorMode")] public string AnchorMode = "player";
        /// <summary>
        /// AnchorPos starts as a new Vec3Dto, so it is present in every result, even when
        /// AnchorMode stays at player.
        /// </summary>
        [JsonProperty("anchorPos")] public Vec3Dto AnchorPos = new Vec3Dto();

        /// <summary>视野内 ASCII 地面角度热力图格子。</summary>
        [JsonProperty("gridText")] public string GridText = string.Empty;
        /// <summary>自然语言摘要。</summary>
        [JsonProperty("compactSummary")] public string CompactSummary = string.Empty;

        /// <summary>
        /// All three lists start empty rather than null, so a scan that finds nothing still returns
        /// empty JSON arrays.
        /// </summary>
        [JsonProperty("ledgesAbove")] public List<TerrainLedgeDto> LedgesAbove = new List<TerrainLedgeDto>();
        [JsonProperty("landmarks")] public List<TerrainLandmarkDto> Landmarks = new List<TerrainLandmarkDto>();
        /// <summary>顶层 waypoints：ledgesAbove 的结构化映射。</summary>
        [JsonProperty("waypoints")] public List<TerrainWaypointDto> Waypoints = new List<TerrainWaypointDto>();
    }
}
