/*
 * Draws a sacrifice mark on a gameplay character or a cutscene scout. The mark is a torus halo
 * with orbiting star motes near each wrist, plus a world-space particle cloud behind the torso,
 * all parented under skeleton bones. SetState or SetCutsceneTarget turns the mark on or off and
 * binds it by finding hand, elbow and torso bones and building child objects. Tick or TickCutscene
 * then advances a shared animation clock each frame, rebinding when the target changes or all
 * attachments are gone. Each rig's scale is reset to the inverse of its bone's world scale so
 * meshes keep metre sizes. Meshes and the glow texture are static and shared, while each instance
 * owns materials that ApplyStageLook tints per phase; Dispose destroys the instance's objects and
 * materials.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace PeakCompanion.Visual;

/// <summary>
/// Sacrifice payoff: halos orbit each wrist on bone-parented pivots; star motes on orbitals; sparse stardust
/// behind the torso; companion-tinted look that warms toward gold once merged. Cutscene scouts
/// use CustomizationRefs mainRenderer.bones for hand/elbow/torso.
/// </summary>
public sealed class SacrificeMarkVisual : IDisposable
{
    // Visible solid halo ring (torus) in parent local space; radii in meters before stable-scale divide.
    private const float InnerHaloRadius = 0.124f;
    /// <summary>
    /// Tube radius of the inner torus, making a band about 0.0104 m thick around its 0.124 m centre
    /// radius.
    /// </summary>
    private const float InnerHaloTube = 0.0052f;

    /// <summary>
    /// The outer radius also sets how far the three merged-phase motes orbit from the rig origin.
    /// </summary>
    private const float OuterHaloRadius = 0.144f;
    private const float OuterHaloTube = 0.0034f;

    // Base scale of the inner halo before the merge.
    private const float ReunitedSingleScale = 1.15f;

    // Orbit radius of the single mote before the merge.
    private const float ReunitedMoteRadius = 0.15f;

    /// <summary>
    /// Static meshes and texture shared by every instance. EnsureSharedAssets builds them on first
    /// need, and Dispose leaves them in place.
    /// </summary>
    private static Mesh? _sharedInnerRingMesh;
    private static Mesh? _sharedOuterRingMesh;
    private static Mesh? _sharedMoteMesh;
    private static Texture2D? _sharedGlowTex;

    /// <summary>
    /// For the local player, the dust sits further back (0.30 m versus 0.22 m) and Tick culls
    /// particles near the main camera.
    /// </summary>
    private readonly bool _isLocalPlayer;
    /// <summary>
    /// The bound character and the bound scout record the current target; comparing them with the
    /// incoming one decides whether to rebind.
    /// </summary>
    private Character? _boundCharacter;
    private CustomizationRefs? _boundCutsceneScout;
    private bool _active;
    private bool _isMergedPhase;
    /// <summary>
    /// Animation clock in seconds, shared by both arms and the material pulse. It advances only in
    /// Tick and TickCutscene.
    /// </summary>
    private float _animTime;
    /// <summary>
    /// Looked up once by reflection, including non-public members; if the method is absent this is
    /// null and bone lookup relies on names and the renderer alone.
    /// </summary>
    private static readonly MethodInfo? GetBodypartMethod = typeof(Character).GetMethod(
        "GetBodypart",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    /// <summary>
    /// Fallback tint used until a setter supplies the companion colour; every setter forces the
    /// alpha to 1.
    /// </summary>
    private Color _companionColor = new Color(0.42f, 0.8f, 0.96f, 1f);

    /// <summary>
    /// An arm rig is null when no usable bone was found for that side; the torso bone and stardust
    /// fields are likewise null without a torso match.
    /// </summary>
    private ArmHaloRig? _leftArm;
    private ArmHaloRig? _rightArm;
    private Transform? _torsoBone;
    private GameObject? _stardustGo;
    private ParticleSystem? _stardustPs;
    /// <summary>
    /// Reusable buffer for reading and editing live stardust particles, sized to the emitter's
    /// 44-particle cap.
    /// </summary>
    private ParticleSystem.Particle[]? _particleBuf;

    /// <summary>
    /// Per-instance materials, created on first bind, so tinting them does not affect other marks.
    /// </summary>
    private Material? _innerMat;
    private Material? _outerMat;
    private Material? _moteMat;
    private Material? _stardustMat;

    /// <summary>
    /// Objects and measurements for one arm's halo: the root sits under the chosen bone and holds
    /// the inner ring, the outer ring and three motes as children.
    /// </summary>
    private sealed class ArmHaloRig
    {
        public Transform ParentBone = null!;
        public GameObject RootGo = null!;
        /// <summary>
        /// Rest position of the root in parent-bone space; AnimateArmRig adds a breathing offset to
        /// it each frame.
        /// </summary>
        public Vector3 BaseLocalPos;
        /// <summary>
        /// Unit direction along the forearm in parent-bone space, used for both the root's rotation
        /// and its breathing motion.
        /// </summary>
        public Vector3 LocalAxis;
        /// <summary>Parent-local units per world meter along <see cref="LocalAxis"/>.</summary>
        public float LocalPerWorldMeter;
        public Transform InnerRingTf = null!;
        public GameObject OuterRingGo = null!;
        public Transform OuterRingTf = null!;
        public GameObject[] MoteGos = null!;
        public Transform[] MoteTfs = null!;
        /// <summary>
        /// +1 for the left arm and -1 for the right, so the two sides spin in mirrored directions
        /// and breathe out of phase.
        /// </summary>
        public float SpinSign;
    }

    public bool IsActive => _active;
    public bool IsMergedPhase => _isMergedPhase;

    public SacrificeMarkVisual(bool isLocalPlayer)
    {
        _isLocalPlayer = isLocalPlayer;
    }

    /// <summary>
    /// Builds the shared meshes and glow texture ahead of time, so the first bind does not pay for
    /// it.
    /// </summary>
    public static void PrewarmSharedAssets()
    {
        EnsureSharedAssets();
    }

    /// <summary>
    /// Turns the mark on or off for a gameplay character and applies the new phase and colour at
    /// once. Turning it off destroys the attachments. Turning it on rebinds when the character
    /// differs or nothing stays attached, then shows the rig and poses it at the current clock
    /// without advancing it.
    /// </summary>
    public void SetState(Character? character, bool active, bool isMergedPhase, Color companionColor)
    {
        // A null character forces the mark off even when active is true.
        _active = active && character != null;
        _isMergedPhase = isMergedPhase;
        companionColor.a = 1f;
        _companionColor = companionColor;

        if (!_active)
        {
            DestroyAttachments();
            _boundCharacter = null;
            return;
        }

        if (_boundCharacter != character || !AreAttachmentsIntact())
            BindToCharacterSkeleton(character!);

        // Showing also syncs the outer ring and extra motes to the phase, which may have just
        // changed.
        SetVisualObjectsActive(visible: true);

        // Applies the look at the current clock so colour and phase changes show before the next
        // tick.
        ApplyStageLook(_animTime);
        AnimateArmRig(_leftArm, _animTime);
        AnimateArmRig(_rightArm, _animTime);
    }

    /// <summary>
    /// Binds to a moon-cutscene scout <see cref="CustomizationRefs"/> (not a normal <see cref="Character"/>).
    /// Uses <c>mainRenderer.bones</c> wrist / torso skeleton when present.
    /// </summary>
    public void SetCutsceneTarget(CustomizationRefs? scoutRef, bool active, bool isMergedPhase, Color companionColor)
    {
        // Mirrors SetState for a cutscene scout; turning off clears both bound targets.
        _active = active && scoutRef != null;
        _isMergedPhase = isMergedPhase;
        companionColor.a = 1f;
        _companionColor = companionColor;

        if (!_active)
        {
            DestroyAttachments();
            _boundCharacter = null;
            _boundCutsceneScout = null;
            return;
        }

        if (_boundCutsceneScout != scoutRef || !AreAttachmentsIntact())
            BindToCustomizationRef(scoutRef!);

        SetVisualObjectsActive(visible: true);
        ApplyStageLook(_animTime);
        AnimateArmRig(_leftArm, _animTime);
        AnimateArmRig(_rightArm, _animTime);
    }

    /// <summary>
    /// Per-frame update for the cutscene target. Hides everything when the scout is gone or not
    /// visible, and rebinds if all attachments were destroyed. Then checks each arm rig against the
    /// camera, animates only the visible rigs, and shows the stardust only while at least one arm
    /// is visible.
    /// </summary>
    public void TickCutscene(float dt, Camera? cutsceneCam = null)
    {
        if (!_active)
            return;

        // Active but with no bound scout: the mark is hidden, and the active flag and clock stay
        // unchanged.
        if (_boundCutsceneScout == null)
        {
            SetVisualObjectsActive(false);
            return;
        }

        if (!IsCutsceneScoutVisible(_boundCutsceneScout))
        {
            // Keep attachments cached and resume when the scout is visible again.
            SetVisualObjectsActive(false);
            return;
        }

        // Rebinds when every attachment was destroyed while the scout stayed bound.
        if (!AreAttachmentsIntact())
            BindToCustomizationRef(_boundCutsceneScout);

        // Clamping dt keeps a long frame from jumping the animation more than 0.1 s and keeps the
        // clock moving on a zero dt; a 0.5 s hitch advances it by only 0.1.
        float step = Mathf.Clamp(dt, 0.0001f, 0.1f);
        _animTime += step;

        // Visibility is decided before animating, so hidden rigs skip the pose work.
        bool leftRigVisible = UpdateCutsceneArmRigVisibility(_leftArm, cutsceneCam);
        bool rightRigVisible = UpdateCutsceneArmRigVisibility(_rightArm, cutsceneCam);
        if (leftRigVisible)
            AnimateArmRig(_leftArm, _animTime);
        if (rightRigVisible)
            AnimateArmRig(_rightArm, _animTime);

        // The dust follows the arms: when both wrists are off-camera or out of range, the torso
        // dust is hidden too.
        bool stardustWantVisible = leftRigVisible || rightRigVisible;

        if (_stardustGo != null)
        {
            // The inverse torso scale is refreshed each frame so the dust keeps metre sizes if the
            // scout's scale changes; an unusable scale leaves the last value.
            if (_torsoBone != null && TryComputeSafeCompensatedScale(_torsoBone, out Vector3 torsoScale))
                _stardustGo.transform.localScale = torsoScale;

            if (_stardustGo.activeSelf != stardustWantVisible)
                _stardustGo.SetActive(stardustWantVisible);
        }

        if (_stardustPs != null)
        {
            // StopEmittingAndClear removes live particles at once, so hidden world-space dust does
            // not linger where it was emitted.
            if (stardustWantVisible && !_stardustPs.isPlaying)
                _stardustPs.Play();
            else if (!stardustWantVisible && _stardustPs.isPlaying)
                _stardustPs.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmittingAndClear);

            // Particles within 0.52 m of the cutscene camera are killed so none fill the lens.
            if (stardustWantVisible && cutsceneCam != null)
                CullNearCameraParticles(cutsceneCam.transform.position, 0.52f);
        }

        ApplyStageLook(_animTime);
    }

    /// <summary>
    /// A scout counts as visible when its object is active in the hierarchy and its scale has not
    /// collapsed. Its main renderer, if it has one, must also be enabled and active.
    /// </summary>
    private static bool IsCutsceneScoutVisible(CustomizationRefs scoutRef)
    {
        if (scoutRef == null || scoutRef.gameObject == null || !scoutRef.gameObject.activeInHierarchy)
            return false;

        // A near-zero lossy scale falls outside the compensated range, so the rig is hidden instead.
        Vector3 ls = scoutRef.transform.lossyScale;
        float minAxis = Mathf.Min(Mathf.Abs(ls.x), Mathf.Min(Mathf.Abs(ls.y), Mathf.Abs(ls.z)));
        if (minAxis < 0.002f)
            return false;

        // Skip hidden meshes so halos do not stick to an invisible body.
        SkinnedMeshRenderer? renderer = scoutRef.mainRenderer;
        if (renderer != null && (!renderer.enabled || !renderer.gameObject.activeInHierarchy))
            return false;

        return true;
    }

    /// <summary>
    /// Decides and sets one arm rig's visibility for this frame. Returns true only when the bone is
    /// active, its scale is usable, and the rig's world scale lands in 0.25 to 1.65. With a camera
    /// given, the rig must also be at least 0.36 m away and in front of it.
    /// </summary>
    private bool UpdateCutsceneArmRigVisibility(ArmHaloRig? rig, Camera? cutsceneCam)
    {
        if (rig == null || rig.RootGo == null || rig.ParentBone == null)
            return false;

        if (!rig.ParentBone.gameObject.activeInHierarchy ||
            !TryComputeSafeCompensatedScale(rig.ParentBone, out Vector3 compensated))
        {
            SetArmRigVisible(rig, visible: false);
            return false;
        }

        // The scale is applied before lossyScale is read below, so the range check sees the
        // compensated result.
        rig.RootGo.transform.localScale = compensated;

        // Keep the rig off while its resulting world scale is out of a sane range.
        Vector3 rootLossy = rig.RootGo.transform.lossyScale;
        // The result is near 1 unless the inverse was clamped; a bone scale of 0.005 inverts to
        // 200, is clamped to 150, and leaves the root at 0.75.
        float rootMaxAxis = Mathf.Max(Mathf.Abs(rootLossy.x), Mathf.Max(Mathf.Abs(rootLossy.y), Mathf.Abs(rootLossy.z)));
        if (rootMaxAxis > 1.65f || rootMaxAxis < 0.25f)
        {
            SetArmRigVisible(rig, visible: false);
            return false;
        }

        if (cutsceneCam != null)
        {
            float dist = (rig.RootGo.transform.position - cutsceneCam.transform.position).magnitude;
            Vector3 towardProp = rig.RootGo.transform.position - cutsceneCam.transform.position;
            // towardProp is not normalised, so 0.05 means the rig must lie at least 5 cm ahead of
            // the camera along its forward axis.
            bool inFront = Vector3.Dot(towardProp, cutsceneCam.transform.forward) >= 0.05f;
            // Hide halos that sit too close to the lens or behind the camera.
            if (dist < 0.36f || !inFront)
            {
                SetArmRigVisible(rig, visible: false);
                return false;
            }
        }

        SetArmRigVisible(rig, visible: true);
        return true;
    }

    /// <summary>
    /// Changes only the tint. When active, the new colour shows through ApplyStageLook at once;
    /// otherwise it shows on the next activation.
    /// </summary>
    public void UpdateColor(Color companionColor)
    {
        companionColor.a = 1f;
        _companionColor = companionColor;

        if (!_active)
            return;

        ApplyStageLook(_animTime);
    }

    /// <summary>
    /// Per-frame update for a gameplay character. Hides the mark while the character or its data is
    /// missing or the character is dead, and rebinds on a character change or lost attachments.
    /// Then advances the clock, animates both arms and refreshes the tint. The active flag is left
    /// unchanged, so the mark reappears once the character is alive again.
    /// </summary>
    public void Tick(Character? character, Camera? mainCam, float dt)
    {
        if (!_active)
            return;

        if (character == null || character.data == null || character.data.dead)
        {
            SetVisualObjectsActive(visible: false);
            return;
        }

        if (_boundCharacter != character || !AreAttachmentsIntact())
            BindToCharacterSkeleton(character);

        SetVisualObjectsActive(visible: true);

        float step = Mathf.Clamp(dt, 0.0001f, 0.1f);
        _animTime += step;

        AnimateArmRig(_leftArm, _animTime);
        AnimateArmRig(_rightArm, _animTime);

        // Culling runs only for the local player's instance and kills dust particles within 0.46 m
        // of the main camera.
        if (_isLocalPlayer && _stardustPs != null && mainCam != null)
            CullNearCameraParticles(mainCam.transform.position, 0.46f);

        ApplyStageLook(_animTime);
    }

    /// <summary>
    /// Poses one rig at time t. It resets the inverse bone scale, bobs the root along the forearm,
    /// then spins and pulses the rings and motes. Merged phase uses a three-mote orbit and the
    /// pre-merge phase a single slow mote. A null rig or destroyed root is skipped.
    /// </summary>
    private void AnimateArmRig(ArmHaloRig? rig, float t)
    {
        if (rig == null || rig.RootGo == null)
            return;

        // If the bone scale is unusable, the previous scale is kept rather than writing a
        // non-finite one.
        if (rig.ParentBone != null && TryComputeSafeCompensatedScale(rig.ParentBone, out Vector3 comp))
            rig.RootGo.transform.localScale = comp;

        float breathSpeed = _isMergedPhase ? 2.0f : 1.05f;
        float breathAmp = _isMergedPhase ? 0.005f : 0.006f;
        // Breath is measured in metres, and the right arm runs 1.1 rad behind the left so they do
        // not bob in step. In merged phase the amplitude is 0.005 m at 2 rad/s, a period of about
        // 3.14 s.
        float breath = breathAmp * Mathf.Sin(t * breathSpeed + (rig.SpinSign > 0 ? 0f : 1.1f));
        // LocalPerWorldMeter turns the metre offset into parent-bone units; with 100 local units
        // per metre, a 0.006 m breath moves the root 0.6 units.
        rig.RootGo.transform.localPosition = rig.BaseLocalPos + rig.LocalAxis * (breath * rig.LocalPerWorldMeter);

        if (_isMergedPhase)
        {
            if (rig.InnerRingTf != null)
            {
                // The merged inner ring swells by up to 2% and yaws at 20°/s. It also nods up to
                // 4.5° and rolls up to 4°, with the roll mirrored per side.
                float scl = 1.0f + 0.02f * Mathf.Sin(t * 2.4f);
                rig.InnerRingTf.localScale = Vector3.one * scl;

                float pitchNod = Mathf.Sin(t * 1.45f) * 4.5f;
                float roll = Mathf.Cos(t * 1.15f) * 4f * rig.SpinSign;
                // The % 360 keeps the angle within (-360, 360) as t grows.
                float yaw = t * 20f * rig.SpinSign % 360f;
                rig.InnerRingTf.localRotation = Quaternion.Euler(pitchNod, yaw, roll);
            }

            // tiltBasis is shared with the motes so they orbit in the outer ring's tilted,
            // spinning plane; it stays identity if the outer ring transform is gone.
            Quaternion tiltBasis = Quaternion.identity;
            if (rig.OuterRingTf != null)
            {
                // The outer ring spins at 46°/s, opposite to its own inner ring.
                float yaw = (t * 46f * -rig.SpinSign) % 360f;
                tiltBasis = Quaternion.Euler(15f, yaw, -9f * rig.SpinSign);
                rig.OuterRingTf.localRotation = tiltBasis;
                rig.OuterRingTf.localScale = Vector3.one;
            }

            if (rig.MoteTfs != null)
            {
                float phase = t * 58f * rig.SpinSign;
                for (int i = 0; i < rig.MoteTfs.Length; i++)
                {
                    Transform mote = rig.MoteTfs[i];
                    if (mote == null)
                        continue;

                    // The motes sit 120° apart and spread evenly round the ring; at phase 0 they
                    // are at 0°, 120° and 240°.
                    float orbAngle = (phase + i * 120f) * Mathf.Deg2Rad;
                    Vector3 orbitPos = new Vector3(
                        Mathf.Cos(orbAngle) * OuterHaloRadius,
                        0f,
                        Mathf.Sin(orbAngle) * OuterHaloRadius);
                    // Rotating the flat XZ orbit point by tiltBasis places the mote on the
                    // unscaled outer ring.
                    mote.localPosition = tiltBasis * orbitPos;
                    mote.localRotation = Quaternion.Euler(0f, (t * 140f + i * 60f) % 360f, 0f);
                    // Mote scale breathes between 0.64 and 1.12, with each mote offset by 2.1 rad.
                    float breathe = 0.88f + 0.24f * Mathf.Sin(t * 3.6f + i * 2.1f);
                    mote.localScale = Vector3.one * breathe;
                }
            }
        }
        else
        {
            if (rig.InnerRingTf != null)
            {
                // Before the merge the inner ring is scaled about 1.15, giving a centre radius
                // near 0.143 m, and it turns slowly at 6°/s.
                float scl = ReunitedSingleScale + 0.01f * Mathf.Sin(t * 0.95f);
                rig.InnerRingTf.localScale = Vector3.one * scl;
                rig.InnerRingTf.localRotation = Quaternion.Euler(0f, (t * 6f * rig.SpinSign) % 360f, 0f);
            }

            // Only the first mote is animated here; SetArmRigVisible keeps the other two inactive
            // outside merged phase.
            if (rig.MoteTfs != null && rig.MoteTfs.Length > 0)
            {
                Transform mote = rig.MoteTfs[0];
                if (mote != null)
                {
                    // The single mote circles at 0.15 m and 18°/s, one lap every 20 s, while
                    // bobbing 5 mm vertically.
                    float angle = (t * 18f * rig.SpinSign) * Mathf.Deg2Rad;
                    float smallY = 0.005f * Mathf.Sin(t * 1.4f);
                    mote.localPosition = new Vector3(Mathf.Cos(angle) * ReunitedMoteRadius, smallY, Mathf.Sin(angle) * ReunitedMoteRadius);
                    mote.localRotation = Quaternion.Euler(0f, (t * 55f) % 360f, 0f);
                    float pulse = 0.82f + 0.16f * Mathf.Sin(t * 1.8f);
                    mote.localScale = Vector3.one * pulse;
                }
            }
        }
    }

    /// <summary>
    /// The attachments count as intact while at least one of the left rig, right rig or stardust
    /// still has both its object and its bone. Callers therefore rebind only once all three are
    /// gone.
    /// </summary>
    private bool AreAttachmentsIntact()
    {
        bool hasLeft = _leftArm != null && _leftArm.RootGo != null && _leftArm.ParentBone != null;
        bool hasRight = _rightArm != null && _rightArm.RootGo != null && _rightArm.ParentBone != null;
        bool hasTorso = _stardustGo != null && _torsoBone != null;
        return hasLeft || hasRight || hasTorso;
    }

    /// <summary>
    /// Rebuilds the mark on a character. It destroys the old attachments, finds wrist, elbow and
    /// torso bones through ResolveRenderedBone, then attaches one halo rig per arm and stardust on
    /// the torso. A side whose bones are not found gets no rig.
    /// </summary>
    private void BindToCharacterSkeleton(Character ch)
    {
        // Old objects are destroyed first so the previous rigs are not left on the old bones.
        DestroyAttachments();
        _boundCharacter = ch;

        if (ch == null)
            return;

        // Materials must exist before AttachArmHalo assigns them to renderers.
        EnsureSharedAssets();
        EnsureMaterials();

        // The hint lists are lower-case because bone names are lower-cased before matching.
        Transform? handLeft = ResolveRenderedBone(
            ch,
            BodypartType.Hand_L,
            new[] { "hand_l", "hand.l", "l_hand", "lefthand" });
        Transform? elbowLeft = ResolveRenderedBone(
            ch,
            BodypartType.Elbow_L,
            new[] { "elbow_l", "elbow.l", "forearm_l", "lowerarm_l", "l_forearm" });

        Transform? handRight = ResolveRenderedBone(
            ch,
            BodypartType.Hand_R,
            new[] { "hand_r", "hand.r", "r_hand", "righthand" });
        Transform? elbowRight = ResolveRenderedBone(
            ch,
            BodypartType.Elbow_R,
            new[] { "elbow_r", "elbow.r", "forearm_r", "lowerarm_r", "r_forearm" });

        _torsoBone = ResolveRenderedBone(
            ch,
            BodypartType.Torso,
            new[] { "torso", "chest", "upperchest", "spine_2", "spine2", "spine" });
        // Falls back to a lower spine or hip bone when no upper-torso bone matches.
        if (_torsoBone == null)
            _torsoBone = ResolveRenderedBone(
                ch,
                BodypartType.Mid,
                new[] { "mid", "spine_1", "spine1", "hip" });

        // spinSign mirrors the right side's spin and breathing phase.
        _leftArm = AttachArmHalo("PeakCompanion_LeftArmHalo", handLeft, elbowLeft, spinSign: 1f);
        _rightArm = AttachArmHalo("PeakCompanion_RightArmHalo", handRight, elbowRight, spinSign: -1f);

        if (_torsoBone != null)
            AttachStardustToTorsoBone(_torsoBone, ch);
    }

    /// <summary>
    /// Mirrors <see cref="BindToCharacterSkeleton"/> using wrist/torso bones resolved from the
    /// cutscene scout renderer (no <see cref="Character"/> GetBodypart API).
    /// </summary>
    private void BindToCustomizationRef(CustomizationRefs scoutRef)
    {
        // Forgets any gameplay character, so a later SetState or Tick with a character rebinds.
        DestroyAttachments();
        _boundCharacter = null;
        _boundCutsceneScout = scoutRef;

        if (scoutRef == null)
            return;

        EnsureSharedAssets();
        EnsureMaterials();

        SkinnedMeshRenderer? smr = scoutRef.mainRenderer;
        // When mainRenderer is unset, falls back to the first skinned mesh under the scout,
        // inactive children included.
        if (smr == null)
            smr = scoutRef.GetComponentInChildren<SkinnedMeshRenderer>(true);

        Transform? handLeft = ResolveBoneFromSmr(smr, new[] { "hand_l", "hand.l", "l_hand", "lefthand" });
        Transform? elbowLeft = ResolveBoneFromSmr(smr, new[] { "elbow_l", "elbow.l", "forearm_l", "lowerarm_l", "l_forearm" });
        Transform? handRight = ResolveBoneFromSmr(smr, new[] { "hand_r", "hand.r", "r_hand", "righthand" });
        Transform? elbowRight = ResolveBoneFromSmr(smr, new[] { "elbow_r", "elbow.r", "forearm_r", "lowerarm_r", "r_forearm" });

        _torsoBone = ResolveBoneFromSmr(smr, new[] { "torso", "chest", "upperchest", "spine_2", "spine2", "spine" });
        if (_torsoBone == null)
            _torsoBone = ResolveBoneFromSmr(smr, new[] { "mid", "spine_1", "spine1", "hip" });

        _leftArm = AttachArmHalo("PeakCompanion_CutsceneLeftArmHalo", handLeft, elbowLeft, spinSign: 1f);
        _rightArm = AttachArmHalo("PeakCompanion_CutsceneRightArmHalo", handRight, elbowRight, spinSign: -1f);

        if (_torsoBone != null)
        {
            // The scout has no look direction, so its transform's backward sets the dust offset; a
            // degenerate vector passes null, which falls back to world back.
            Vector3 scoutBackDir = -scoutRef.transform.forward;
            AttachStardustToTorsoBone(
                _torsoBone,
                null,
                scoutBackDir.sqrMagnitude > 0.001f ? scoutBackDir.normalized : null);
        }
    }

    /// <summary>
    /// Returns the first bone in array order whose lower-cased name contains any hint. Hint order
    /// does not rank matches, so an earlier bone matching a later hint wins.
    /// </summary>
    private static Transform? ResolveBoneFromSmr(SkinnedMeshRenderer? smr, string[] nameHints)
    {
        if (smr == null || smr.bones == null || nameHints == null)
            return null;

        foreach (Transform? bx in smr.bones)
        {
            if (bx == null)
                continue;
            var bn = bx.name.ToLowerInvariant();
            foreach (string hint in nameHints)
            {
                if (bn == hint || bn.Contains(hint))
                    return bx;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds one arm's halo rig, trying three parents in order. First the hand's parent, with the
    /// hand's local offset as the axis; then the elbow, with the hand's position in elbow space.
    /// Last, the hand itself, pointing back toward the elbow or the hand's parent. Returns null
    /// when there is no hand bone.
    /// </summary>
    private ArmHaloRig? AttachArmHalo(string name, Transform? handBone, Transform? elbowBone, float spinSign)
    {
        Transform? parentBone = null;
        Vector3 localAxis = Vector3.up;
        float baseLocalDist = 0.1f;
        float localPerWorldMeter = 1f;

        // The tiny-offset test guards the division by the offset's length below.
        if (handBone != null && handBone.parent != null && handBone.localPosition.sqrMagnitude > 1.0e-5f)
        {
            float segWorld = Vector3.Distance(handBone.parent.position, handBone.position);
            // Rejects parent segments shorter than 0.06 m or longer than 0.85 m in world space.
            if (segWorld >= 0.06f && segWorld <= 0.85f)
            {
                parentBone = handBone.parent;
                Vector3 lp = handBone.localPosition;
                float mag = lp.magnitude;
                localAxis = lp / mag;
                // The root lands at 56% along the segment. A hand local offset of length 25 over a
                // world distance of 0.25 m gives 100 units per metre, and a root 14 units, or 0.14
                // m, up the forearm.
                localPerWorldMeter = mag / segWorld;
                baseLocalDist = mag * 0.56f;
            }
        }

        if (parentBone == null && elbowBone != null && handBone != null)
        {
            // The hand's position in elbow space gives both the axis and its length in elbow
            // units.
            Vector3 lp = elbowBone.InverseTransformPoint(handBone.position);
            float mag = lp.magnitude;
            float segWorld = Vector3.Distance(elbowBone.position, handBone.position);
            if (mag > 1.0e-3f && segWorld >= 0.05f)
            {
                parentBone = elbowBone;
                localAxis = lp / mag;
                localPerWorldMeter = mag / segWorld;
                baseLocalDist = mag * 0.56f;
            }
        }

        // Last resort: parent to the hand itself. With neither an elbow nor a hand parent, the
        // axis stays up and the root sits 0.1 local units along it.
        if (parentBone == null && handBone != null)
        {
            parentBone = handBone;
            Transform? end = elbowBone ?? handBone.parent;
            if (end != null)
            {
                Vector3 lp = handBone.InverseTransformPoint(end.position);
                float mag = lp.magnitude;
                float segWorld = Vector3.Distance(handBone.position, end.position);
                if (mag > 1.0e-3f && segWorld > 1.0e-3f)
                {
                    localAxis = lp / mag;
                    localPerWorldMeter = mag / segWorld;
                    // The offset is clamped to 7–12 cm and then converted to hand units; a 0.25 m
                    // segment gives 0.09 m.
                    baseLocalDist = Mathf.Clamp(segWorld * 0.36f, 0.07f, 0.12f) * localPerWorldMeter;
                }
            }
        }

        if (parentBone == null)
            return null;

        var go = new GameObject(name);
        // With worldPositionStays false, the local values set below are relative to the bone.
        go.transform.SetParent(parentBone, worldPositionStays: false);
        Vector3 baseLocalPos = localAxis * baseLocalDist;
        go.transform.localPosition = baseLocalPos;
        // The torus is built around its Y axis, so turning Y onto localAxis makes the ring wrap
        // around the forearm.
        go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, localAxis);
        // Inverse bone scale lets meshes authored in metres keep that size however the bone is
        // scaled.
        go.transform.localScale = ComputeCompensatedLocalScale(parentBone);

        var innerGo = new GameObject("InnerFloatingHalo");
        innerGo.transform.SetParent(go.transform, worldPositionStays: false);
        innerGo.AddComponent<MeshFilter>().sharedMesh = _sharedInnerRingMesh;
        var innerRenderer = innerGo.AddComponent<MeshRenderer>();
        innerRenderer.sharedMaterial = _innerMat;
        innerRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        innerRenderer.receiveShadows = false;

        var outerGo = new GameObject("OuterOrbitalHalo");
        outerGo.transform.SetParent(go.transform, worldPositionStays: false);
        outerGo.AddComponent<MeshFilter>().sharedMesh = _sharedOuterRingMesh;
        var outerRenderer = outerGo.AddComponent<MeshRenderer>();
        outerRenderer.sharedMaterial = _outerMat;
        outerRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        outerRenderer.receiveShadows = false;

        // Three motes are built in both phases; outside merged phase only the first is shown.
        var moteGos = new GameObject[3];
        var moteTfs = new Transform[3];
        for (int i = 0; i < 3; i++)
        {
            var moteGo = new GameObject($"OrbitalMote_{i}");
            moteGo.transform.SetParent(go.transform, worldPositionStays: false);
            moteGo.AddComponent<MeshFilter>().sharedMesh = _sharedMoteMesh;
            var moteRenderer = moteGo.AddComponent<MeshRenderer>();
            moteRenderer.sharedMaterial = _moteMat;
            moteRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            moteRenderer.receiveShadows = false;
            moteGos[i] = moteGo;
            moteTfs[i] = moteGo.transform;
        }

        // LocalPerWorldMeter is clamped to 0.01–200 so the breathing offset stays bounded for
        // extreme bone setups.
        return new ArmHaloRig
        {
            ParentBone = parentBone,
            RootGo = go,
            BaseLocalPos = baseLocalPos,
            LocalAxis = localAxis,
            LocalPerWorldMeter = Mathf.Clamp(localPerWorldMeter, 0.01f, 200f),
            InnerRingTf = innerGo.transform,
            OuterRingGo = outerGo,
            OuterRingTf = outerGo.transform,
            MoteGos = moteGos,
            MoteTfs = moteTfs,
            SpinSign = spinSign
        };
    }

    /// <summary>
    /// Creates the looping dust emitter under the torso bone, offset behind the body, and
    /// configures its modules. ApplyStageLook later overrides the start colour, size and rate per
    /// phase.
    /// </summary>
    private void AttachStardustToTorsoBone(Transform torsoBone, Character? ch, Vector3? fallbackBackDir = null)
    {
        _stardustGo = new GameObject("PeakCompanion_SparseStardust");
        _stardustGo.transform.SetParent(torsoBone, worldPositionStays: false);

        Vector3 backDir = fallbackBackDir ?? Vector3.back;
        // A gameplay character's flat look direction, when non-zero, overrides the fallback, so
        // the dust starts behind where the character faces at bind time.
        if (ch != null && ch.data != null && ch.data.lookDirection_Flat.sqrMagnitude > 0.001f)
            backDir = -ch.data.lookDirection_Flat.normalized;

        float backOffset = _isLocalPlayer ? 0.30f : 0.22f;
        // The world offset is turned into bone space, its rotation and scale, once at bind time.
        // After that it follows the torso bone, not later look changes.
        Vector3 localOffset = torsoBone.InverseTransformVector(backDir * backOffset + Vector3.up * 0.06f);
        _stardustGo.transform.localPosition = localOffset;
        _stardustGo.transform.localRotation = Quaternion.identity;
        // Inverse torso scale, as for the arm rigs; TickCutscene refreshes it each frame.
        _stardustGo.transform.localScale = ComputeCompensatedLocalScale(torsoBone);

        _stardustPs = _stardustGo.AddComponent<ParticleSystem>();
        var main = _stardustPs.main;
        main.loop = true;
        main.playOnAwake = true;
        // World simulation leaves particles where they were spawned as the torso moves, giving a
        // trailing drift.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.0f, 1.55f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.07f, 0.2f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.062f);
        // Negative gravity makes particles rise slowly instead of falling.
        main.gravityModifier = -0.09f;
        // The cap matches the 44-slot _particleBuf used by CullNearCameraParticles, so one
        // GetParticles call can read every live particle.
        main.maxParticles = 44;

        var emission = _stardustPs.emission;
        emission.enabled = true;
        // Eight per second, each lasting 1.0–1.55 s, keeps roughly 8–13 alive, well under the cap.
        emission.rateOverTime = 8f;

        var shape = _stardustPs.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.26f;

        var colOverLifetime = _stardustPs.colorOverLifetime;
        colOverLifetime.enabled = true;
        var grad = new Gradient();
        // Alpha fades in to full by 22% of a particle's life, eases to 0.85 by 72%, then fades
        // out, so particles do not pop in or out.
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.22f), new GradientAlphaKey(0.85f, 0.72f), new GradientAlphaKey(0f, 1f) });
        colOverLifetime.color = new ParticleSystem.MinMaxGradient(grad);

        // Adding a ParticleSystem also adds its ParticleSystemRenderer, which is fetched here to
        // set the material and billboarding.
        var psRenderer = _stardustGo.GetComponent<ParticleSystemRenderer>();
        if (psRenderer != null && _stardustMat != null)
        {
            psRenderer.sharedMaterial = _stardustMat;
            psRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            psRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            psRenderer.receiveShadows = false;
        }

        _particleBuf = new ParticleSystem.Particle[44];
    }

    /// <summary>
    /// Finds the skinned-mesh bone for a body part in three stages. First a bone whose name
    /// contains a hint, then the bone nearest the body part's transform within 0.3 m, then that
    /// transform itself. Errors from reflection or the renderer are swallowed, dropping to the next
    /// stage.
    /// </summary>
    private static Transform? ResolveRenderedBone(Character ch, BodypartType partType, string[] nameHints)
    {
        if (ch == null)
            return null;

        Transform? rootBoneTf = null;
        try
        {
            // Called through the cached reflection handle; a missing method yields null here.
            Bodypart? bp = GetBodypartMethod?.Invoke(ch, new object[] { partType }) as Bodypart;
            if (bp != null)
                rootBoneTf = bp.transform;
        }
        catch
        {
            // Best-effort lookup.
        }

        try
        {
            SkinnedMeshRenderer? smr = ch.refs != null ? ch.refs.mainRenderer : null;
            if (smr != null && smr.bones != null && smr.bones.Length > 0)
            {
                Transform[] bones = smr.bones;
                if (nameHints != null && nameHints.Length > 0)
                {
                    foreach (Transform? bx in bones)
                    {
                        if (bx == null)
                            continue;
                        string bn = bx.name.ToLowerInvariant();
                        foreach (string hint in nameHints)
                        {
                            if (bn == hint || bn.Contains(hint))
                                return bx;
                        }
                    }
                }

                if (rootBoneTf != null)
                {
                    Transform? nearest = null;
                    // Starting bestSq at 0.09 admits only bones closer than 0.3 m; a bone 0.2 m
                    // away (0.04) wins over one 0.25 m away (0.0625).
                    float bestSq = 0.09f;
                    Vector3 rootPos = rootBoneTf.position;
                    foreach (Transform? bx in bones)
                    {
                        if (bx == null)
                            continue;
                        float d = (bx.position - rootPos).sqrMagnitude;
                        if (d < bestSq)
                        {
                            bestSq = d;
                            nearest = bx;
                        }
                    }

                    if (nearest != null)
                        return nearest;
                }
            }
        }
        catch
        {
            // Best-effort lookup.
        }

        // Null when neither the body part nor any bone was found.
        return rootBoneTf;
    }

    /// <summary>
    /// Division-safe <c>1/lossyScale</c> compensation. Returning false
    /// lets callers hide the rig for that frame rather than propagating non-finite scales.
    /// </summary>
    private static bool TryComputeSafeCompensatedScale(Transform parentBone, out Vector3 compensated)
    {
        // Defaults to one, so a caller reading the out value after a false result gets identity
        // scale.
        compensated = Vector3.one;

        if (parentBone == null)
            return false;

        Vector3 ps = parentBone.lossyScale;
        float px = Mathf.Abs(ps.x);
        float py = Mathf.Abs(ps.y);
        float pz = Mathf.Abs(ps.z);

        // Any axis below 0.002 would invert to more than 500, beyond the clamp, so the bone is
        // rejected instead.
        const float minAxisScale = 0.002f;
        if (px < minAxisScale || py < minAxisScale || pz < minAxisScale)
            return false;

        const float hi = 150f;
        // Each axis is inverted and clamped to 0.01–150; lossyScale (0.5, 2, 1) gives (2, 0.5, 1),
        // and 0.005 gives 200, clamped to 150.
        float ix = Mathf.Clamp(1f / px, 0.01f, hi);
        float iy = Mathf.Clamp(1f / py, 0.01f, hi);
        float iz = Mathf.Clamp(1f / pz, 0.01f, hi);

        compensated = new Vector3(ix, iy, iz);
        return true;
    }

    /// <summary>
    /// Non-failing form used at creation time: an unusable bone scale leaves the object at unit
    /// scale.
    /// </summary>
    private static Vector3 ComputeCompensatedLocalScale(Transform parentBone)
    {
        if (!TryComputeSafeCompensatedScale(parentBone, out Vector3 c))
            return Vector3.one;
        return c;
    }

    /// <summary>
    /// Tints the instance materials and stardust for the current phase and time, with a shared 0–1
    /// pulse driving alpha and brightness. Merged phase leans the inner ring toward gold, brightens
    /// the motes toward white and raises dust rate and size. The pre-merge look is dimmer and
    /// amber.
    /// </summary>
    private void ApplyStageLook(float t)
    {
        float pulseSpeed = _isMergedPhase ? 2.5f : 0.95f;
        // In merged phase, 2.5 rad/s gives a cycle of about 2.5 s; before the merge, 0.95 rad/s
        // gives about 6.6 s.
        float pulse = 0.5f + 0.5f * Mathf.Sin(t * pulseSpeed);

        Color goldShine = new Color(1f, 0.87f, 0.48f, 1f);
        Color amberShine = new Color(0.98f, 0.78f, 0.38f, 1f);
        // The companion colour is lightened 24% toward white before any blending.
        Color companionTint = Color.Lerp(_companionColor, Color.white, 0.24f);

        if (_innerMat != null)
        {
            Color innerColor;
            if (_isMergedPhase)
            {
                // The gold share runs from 0.24 at pulse 0 to 0.44 at pulse 1.
                innerColor = Color.Lerp(companionTint, goldShine, 0.24f + pulse * 0.2f);
                innerColor.a = Mathf.Lerp(0.8f, 0.95f, pulse);
            }
            else
            {
                innerColor = Color.Lerp(amberShine, companionTint, 0.3f);
                innerColor.a = Mathf.Lerp(0.48f, 0.64f, pulse);
            }
            ShaderHelper.ApplyColor(_innerMat, innerColor);
        }

        if (_outerMat != null)
        {
            // The outer ring's colour ignores the companion tint; the ring is shown only in merged
            // phase.
            Color outerColor = Color.Lerp(goldShine, Color.white, pulse * 0.28f);
            outerColor.a = Mathf.Lerp(0.72f, 0.92f, pulse);
            ShaderHelper.ApplyColor(_outerMat, outerColor);
        }

        if (_moteMat != null)
        {
            Color moteColor;
            if (_isMergedPhase)
            {
                moteColor = Color.Lerp(companionTint, Color.white, 0.45f + 0.25f * pulse);
                moteColor.a = Mathf.Lerp(0.86f, 1f, pulse);
            }
            else
            {
                moteColor = Color.Lerp(amberShine, Color.white, 0.3f + 0.2f * pulse);
                moteColor.a = Mathf.Lerp(0.62f, 0.82f, pulse);
            }
            ShaderHelper.ApplyColor(_moteMat, moteColor);
        }

        // Only start values change, so particles already alive keep the colour and size they
        // spawned with.
        if (_stardustPs != null)
        {
            var main = _stardustPs.main;
            Color gColor1, gColor2;
            if (_isMergedPhase)
            {
                gColor1 = new Color(companionTint.r, companionTint.g, companionTint.b, 0.88f);
                gColor2 = new Color(1f, 0.9f, 0.54f, 0.9f);
            }
            else
            {
                gColor1 = new Color(amberShine.r, amberShine.g, amberShine.b, 0.48f);
                gColor2 = new Color(companionTint.r, companionTint.g, companionTint.b, 0.44f);
            }
            main.startColor = new ParticleSystem.MinMaxGradient(gColor1, gColor2);
            // These sizes replace the ones set at creation: 2.2–4.2 cm before the merge and 3–6.2
            // cm after.
            main.startSize = _isMergedPhase
                ? new ParticleSystem.MinMaxCurve(0.03f, 0.062f)
                : new ParticleSystem.MinMaxCurve(0.022f, 0.042f);

            var emission = _stardustPs.emission;
            // Before the merge the dust emits 2 per second, a quarter of the merged rate.
            emission.rateOverTime = _isMergedPhase ? 8f : 2f;
        }
    }

    /// <summary>
    /// Kills dust particles closer than minDist to camPos by zeroing their remaining lifetime,
    /// comparing squared distances to avoid square roots.
    /// </summary>
    private void CullNearCameraParticles(Vector3 camPos, float minDist)
    {
        if (_stardustPs == null || _particleBuf == null)
            return;

        float minDistSq = minDist * minDist;
        // GetParticles copies at most the buffer's 44 entries and returns how many it copied.
        int alive = _stardustPs.GetParticles(_particleBuf);
        bool dirty = false;

        for (int i = 0; i < alive; i++)
        {
            float distSq = (_particleBuf[i].position - camPos).sqrMagnitude;
            if (distSq < minDistSq)
            {
                _particleBuf[i].remainingLifetime = 0f;
                dirty = true;
            }
        }

        // Writes back only when something changed, skipping the copy on frames with no nearby
        // particles.
        if (dirty)
            _stardustPs.SetParticles(_particleBuf, alive);
    }

    /// <summary>
    /// Hiding deactivates only the root, which hides all its children; showing also syncs the
    /// children to the phase.
    /// </summary>
    private void SetArmRigVisible(ArmHaloRig? rig, bool visible)
    {
        if (rig == null || rig.RootGo == null)
            return;

        if (rig.RootGo.activeSelf != visible)
            rig.RootGo.SetActive(visible);

        if (!visible)
            return;

        // The outer ring is active only in merged phase.
        if (rig.OuterRingGo != null && rig.OuterRingGo.activeSelf != _isMergedPhase)
            rig.OuterRingGo.SetActive(_isMergedPhase);

        if (rig.MoteGos != null)
        {
            for (int i = 0; i < rig.MoteGos.Length; i++)
            {
                GameObject mote = rig.MoteGos[i];
                if (mote == null)
                    continue;

                // Mote 0 always shows; motes 1 and 2 show only in merged phase.
                bool shouldBeActive = (i == 0) || _isMergedPhase;
                if (mote.activeSelf != shouldBeActive)
                    mote.SetActive(shouldBeActive);
            }
        }
    }

    /// <summary>
    /// Shows or hides both arm rigs and the dust together; stopping clears live particles so hidden
    /// dust disappears instead of drifting on.
    /// </summary>
    private void SetVisualObjectsActive(bool visible)
    {
        SetArmRigVisible(_leftArm, visible);
        SetArmRigVisible(_rightArm, visible);

        if (_stardustGo != null && _stardustGo.activeSelf != visible)
            _stardustGo.SetActive(visible);

        if (_stardustPs != null)
        {
            if (visible && !_stardustPs.isPlaying)
                _stardustPs.Play();
            else if (!visible && _stardustPs.isPlaying)
                _stardustPs.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    /// <summary>
    /// Creates any missing material. Each is checked separately, so one left null because its
    /// shader was missing is tried again on the next bind.
    /// </summary>
    private void EnsureMaterials()
    {
        if (_innerMat == null)
            _innerMat = CreateMarkRingMaterial(new Color(0.55f, 0.88f, 1f, 0.9f));
        if (_outerMat == null)
            _outerMat = CreateMarkRingMaterial(new Color(1f, 0.88f, 0.5f, 0.85f));
        if (_moteMat == null)
            _moteMat = CreateMarkRingMaterial(new Color(1f, 0.95f, 0.78f, 0.95f));
        // The stardust material needs the glow texture, so EnsureSharedAssets has to run before
        // this.
        if (_stardustMat == null)
            _stardustMat = CreateStardustMaterial(_sharedGlowTex);
    }

    /// <summary>
    /// Destroys the rig roots and the dust object, taking their children and the particle system
    /// with them, and clears the references. Materials survive so a rebind can reuse them.
    /// </summary>
    private void DestroyAttachments()
    {
        if (_leftArm != null && _leftArm.RootGo != null)
            UnityEngine.Object.Destroy(_leftArm.RootGo);
        if (_rightArm != null && _rightArm.RootGo != null)
            UnityEngine.Object.Destroy(_rightArm.RootGo);
        if (_stardustGo != null)
        {
            UnityEngine.Object.Destroy(_stardustGo);
            _stardustGo = null;
        }

        _leftArm = null;
        _rightArm = null;
        _stardustPs = null;
        _torsoBone = null;
    }

    /// <summary>
    /// Builds each shared asset only when it is missing, so repeated calls are cheap.
    /// </summary>
    private static void EnsureSharedAssets()
    {
        if (_sharedInnerRingMesh == null)
            _sharedInnerRingMesh = BuildTorusMesh("SacrificeInnerHalo", InnerHaloRadius, InnerHaloTube, radialSegs: 32, tubularSegs: 8);
        if (_sharedOuterRingMesh == null)
            _sharedOuterRingMesh = BuildTorusMesh("SacrificeOuterHalo", OuterHaloRadius, OuterHaloTube, radialSegs: 36, tubularSegs: 6);
        if (_sharedMoteMesh == null)
            _sharedMoteMesh = BuildStarMoteMesh("SacrificeStarMote", 0.0105f);

        if (_sharedGlowTex == null)
            _sharedGlowTex = BuildSoftSparkTexture();
    }

    /// <summary>
    /// Builds a torus lying in the XZ plane around the Y axis. Vertices form a grid of
    /// (radialSegs+1) by (tubularSegs+1), whose last row and column repeat the first so the seam
    /// closes. Each grid cell becomes two triangles.
    /// </summary>
    private static Mesh BuildTorusMesh(string name, float majorRadius, float tubeRadius, int radialSegs, int tubularSegs)
    {
        var mesh = new Mesh { name = name };
        // For the inner ring this is 33 × 9 = 297 vertices and 32 × 8 × 6 = 1536 triangle indices.
        int vertCount = (radialSegs + 1) * (tubularSegs + 1);
        var verts = new Vector3[vertCount];
        var normals = new Vector3[vertCount];
        var tris = new int[radialSegs * tubularSegs * 6];

        int vi = 0;
        for (int i = 0; i <= radialSegs; i++)
        {
            float radAngle = (float)i / radialSegs * Mathf.PI * 2f;
            float cosRad = Mathf.Cos(radAngle);
            float sinRad = Mathf.Sin(radAngle);

            for (int j = 0; j <= tubularSegs; j++)
            {
                float tubAngle = (float)j / tubularSegs * Mathf.PI * 2f;
                float cosTub = Mathf.Cos(tubAngle);
                float sinTub = Mathf.Sin(tubAngle);

                // Distance from the Y axis: the major radius pushed in or out by the tube's
                // cosine.
                float rTot = majorRadius + tubeRadius * cosTub;
                verts[vi] = new Vector3(rTot * cosRad, tubeRadius * sinTub, rTot * sinRad);
                // The normal points from the tube's centre circle out through the vertex.
                normals[vi] = new Vector3(cosTub * cosRad, sinTub, cosTub * sinRad).normalized;
                vi++;
            }
        }

        int ti = 0;
        int stride = tubularSegs + 1;
        for (int i = 0; i < radialSegs; i++)
        {
            for (int j = 0; j < tubularSegs; j++)
            {
                // a, b, c and d are the cell's corners in order round it; triangles a-b-d and
                // b-c-d cover the cell.
                int a = i * stride + j;
                int b = (i + 1) * stride + j;
                int c = (i + 1) * stride + (j + 1);
                int d = i * stride + (j + 1);

                tris[ti++] = a;
                tris[ti++] = b;
                tris[ti++] = d;
                tris[ti++] = b;
                tris[ti++] = c;
                tris[ti++] = d;
            }
        }

        mesh.vertices = verts;
        mesh.normals = normals;
        mesh.triangles = tris;
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Builds a six-vertex, eight-face double pyramid, with four points on a square in the XZ plane
    /// and two apexes on Y.
    /// </summary>
    private static Mesh BuildStarMoteMesh(string name, float radius)
    {
        // The apexes reach 1.35 × radius, so the 0.0105 m mote is about 2.8 cm tall and 2.1 cm
        // wide.
        float apexOut = radius * 1.35f;
        var mesh = new Mesh { name = name };
        mesh.vertices = new[]
        {
            new Vector3(0f, apexOut, 0f),
            new Vector3(radius, 0f, 0f),
            new Vector3(0f, 0f, radius),
            new Vector3(-radius, 0f, 0f),
            new Vector3(0f, 0f, -radius),
            new Vector3(0f, -apexOut, 0f)
        };
        mesh.triangles = new[]
        {
            0, 2, 1,
            0, 3, 2,
            0, 4, 3,
            0, 1, 4,
            5, 1, 2,
            5, 2, 3,
            5, 3, 4,
            5, 4, 1
        };
        // Vertices are shared between faces, so recalculated normals are averaged and the mote
        // shades smoothly rather than faceted.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Makes a 32×32 white texture whose alpha falls off as (1 - d)², where d is the normalised
    /// distance from the centre. Alpha reaches zero at the edge circle, and d = 0.5 gives 0.25.
    /// </summary>
    private static Texture2D BuildSoftSparkTexture()
    {
        var tex = new Texture2D(32, 32, TextureFormat.RGBA32, mipChain: false);
        // 15.5 is the true centre of a 32-pixel span, which keeps the falloff symmetric.
        float center = 15.5f;
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                float dx = (x - center) / center;
                float dy = (y - center) / center;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                float softEdge = Mathf.Clamp01(1f - d);
                float alpha = softEdge * softEdge;
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }
        // No mipmaps are generated, and the texture stays readable on the CPU.
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        tex.wrapMode = TextureWrapMode.Clamp;
        return tex;
    }

    /// <summary>
    /// Tries Sprites/Default, then URP Unlit, and returns null when neither shader is found.
    /// </summary>
    private static Material? CreateMarkRingMaterial(Color color)
    {
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null)
            return null;

        var mat = new Material(shader);
        ShaderHelper.ApplyColor(mat, color);
        return mat;
    }

    /// <summary>
    /// Same fallback chain as the ring material with URP Particles/Unlit in between; the glow
    /// texture is set under both common main-texture names.
    /// </summary>
    private static Material? CreateStardustMaterial(Texture2D? glowTex)
    {
        var shader = Shader.Find("Sprites/Default")
                     ?? Shader.Find("Universal Render Pipeline/Particles/Unlit")
                     ?? Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null)
            return null;

        var mat = new Material(shader);
        if (mat.HasProperty("_MainTex"))
            mat.SetTexture("_MainTex", glowTex);
        if (mat.HasProperty("_BaseMap"))
            mat.SetTexture("_BaseMap", glowTex);

        // White tint keeps particle colors (from color-over-lifetime) intact.
        ShaderHelper.ApplyColor(mat, Color.white);
        return mat;
    }

    /// <summary>
    /// Turns the mark off, destroys its attachments and then its four materials; the static meshes
    /// and texture are left for other instances.
    /// </summary>
    public void Dispose()
    {
        _active = false;
        _boundCharacter = null;

        DestroyAttachments();

        if (_innerMat != null)
        {
            UnityEngine.Object.Destroy(_innerMat);
            _innerMat = null;
        }
        if (_outerMat != null)
        {
            UnityEngine.Object.Destroy(_outerMat);
            _outerMat = null;
        }
        if (_moteMat != null)
        {
            UnityEngine.Object.Destroy(_moteMat);
            _moteMat = null;
        }
        if (_stardustMat != null)
        {
            UnityEngine.Object.Destroy(_stardustMat);
            _stardustMat = null;
        }
    }
}
