/*
 * Shows a one-slot companion backpack as a radial wheel, built by cloning the game's own backpack
 * wheel and stripping its scripts so that only the buttons, icons and hover highlights remain.
 * TryOpen builds the clone the first time, saves the cursor state and shows the panel. Update then
 * runs each frame until Close: it closes the wheel on Escape, right click, death, passing out or
 * distance, and it resolves hold-to-release and tap-to-toggle input. Pointer proxies on the two
 * kept slices report hover and click back, and ExecuteSliceAction turns the hovered slice into a
 * store, take, swap, use or pluck call on CompanionInventory.
 */
using BepInEx.Logging;
using PeakCompanion.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakCompanion.UI
{
    /// <summary>
    /// Initialize must run before TryOpen: without an inventory, ExecuteSliceAction returns true
    /// for every slice and the fuel bar stays hidden.
    /// </summary>
    public sealed class CompanionBackpackWheel : MonoBehaviour
    {
        private CompanionInventory _inventory;
        private ManualLogSource _log;

        /// <summary>
        /// The slice ids are what the proxies report and what _hoveredSlice holds. SliceNone means
        /// nothing is hovered, and releasing the hold key then takes no action.
        /// </summary>
        private const int SliceNone = 0;
        private const int SliceSlot = 1;
        /// <summary>
        /// SliceUse is only an id. It is not an index into the native slices, because native slice
        /// 0 is the one that serves as the USE slice.
        /// </summary>
        private const int SliceUse = 2;

        public bool IsOpen => _isOpen;

        /// <summary>True in the frame in which Escape closed the wheel, so the pause-menu chain counts that press as used.</summary>
        internal bool ClosedByEscapeThisFrame => _escapeFrame == Time.frameCount;
        /// <summary>
        /// Starts at -1 so that ClosedByEscapeThisFrame is false until Escape has closed the wheel
        /// at least once.
        /// </summary>
        int _escapeFrame = -1;

        // Native PEAK backpack wheel clone
        GameObject _wheelRoot;
        TextMeshProUGUI _chosenText;
        RawImage _heldIcon;

        // Native slice references
        Transform _slotIconTarget;
        RawImage _slotIconImage;
        GameObject _slotFuelBarGo;
        Image _slotFuelBarFill;
        /// <summary>
        /// True only when a cloned native fuel bar with a resolvable fill image is in use.
        /// UpdateWheelFuelBar then sets fillAmount instead of stretching anchors.
        /// </summary>
        bool _slotFuelBarIsNative;
        GameObject _slotSliceGo;
        Button _slotSliceBtn;

        RawImage _useIconImage;
        GameObject _useSliceGo;

        // Opening / hold state
        bool _isOpen;
        float _openedAt;
        /// <summary>
        /// True while the key that opened the wheel is still held. Releasing it is what triggers a
        /// hovered slice's action.
        /// </summary>
        bool _wasHoldingKey;
        KeyCode _holdKey = KeyCode.C; // current companion backpack key
        int _hoveredSlice = 0;
        /// <summary>
        /// Unscaled-time deadline for the second USE click on a high-risk item. A value of 0 means
        /// no confirmation is pending.
        /// </summary>
        float _pendingConfirmUntil;

        // Cursor state before opening
        CursorLockMode _prevLockMode;
        bool _prevCursorVisible;
        PeakNativeModalWindow _modalWindow;

        /// <summary>
        /// The modal window component is reused if the object already has one, so calling
        /// Initialize again does not stack components.
        /// </summary>
        public void Initialize(CompanionInventory inventory, ManualLogSource log)
        {
            _inventory = inventory;
            _log = log;
            if (_modalWindow == null)
                _modalWindow = gameObject.GetComponent<PeakNativeModalWindow>()
                               ?? gameObject.AddComponent<PeakNativeModalWindow>();
        }

        /// <summary>
        /// Returns false only when the native wheel cannot be cloned yet. No state changes in that
        /// case, so a caller can retry on a later frame.
        /// </summary>
        public bool TryOpen(KeyCode holdKey)
        {
            if (_isOpen) return true;
            if (!EnsureClonedWheel()) return false;

            _holdKey = holdKey;
            // Reads the key state at open. If the key is already down, the wheel works in hold
            // mode and the release picks the slice. If it is up, the wheel stays open until a
            // click or a second press.
            _wasHoldingKey = InputKeyHelper.GetKey(holdKey);
            _openedAt = Time.unscaledTime;

            _hoveredSlice = SliceNone;

            _prevLockMode = Cursor.lockState;
            _prevCursorVisible = Cursor.visible;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // The icons and prompt are filled in before the root becomes active, so the first
            // visible frame already shows the current slot contents.
            RefreshVisualState();
            _wheelRoot.SetActive(true);
            _isOpen = true;

            _modalWindow?.BindPanel(_wheelRoot);
            _modalWindow?.SetModalOpen(true);

            // Resets the held-item icon to the wheel centre, in case it was left at the slot
            // position by an earlier fly-to animation.
            if (_heldIcon != null) _heldIcon.transform.localPosition = Vector3.zero;

            return true;
        }

        /// <summary>
        /// Safe to call repeatedly. It also clears any pending USE confirmation, so a reopened
        /// wheel asks for confirmation again.
        /// </summary>
        public void Close()
        {
            if (!_isOpen) return;

            _isOpen = false;
            _hoveredSlice = SliceNone;
            _pendingConfirmUntil = 0f;
            _modalWindow?.SetModalOpen(false);

            if (_wheelRoot != null)
                _wheelRoot.SetActive(false);

            Cursor.lockState = _prevLockMode;
            Cursor.visible = _prevCursorVisible;
        }

        /// <summary>
        /// Per-frame order matters. Escape and right click are checked first, then whether the
        /// player can still use the wheel, then the icon animation, and hold-key handling last so
        /// that its Close runs after every other check.
        /// </summary>
        void Update()
        {
            if (!_isOpen)
                return;

            if (_wheelRoot == null)
            {
                Close();
                return;
            }

            // The cursor is forced free on every frame, because other game code may lock it again
            // while the wheel is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            UpdateWheelFuelBar();

            // Push-to-talk takes Escape first, as in the pause-menu chain.
            bool escape = InputKeyHelper.GetKeyDown(KeyCode.Escape) && !Audio.GameVoiceCapture.TryConsumeEscape();
            if (escape || Input.GetMouseButtonDown(1))
            {
                if (escape) _escapeFrame = Time.frameCount;
                Close();
                return;
            }

            Character local = StateSampler.TryGetLocalCharacter();
            // The wheel closes if there is no local character, the character is dead or passed
            // out, or its centre is more than 6.5 units from the companion.
            if (local == null || local.data == null || local.data.dead || local.data.passedOut
                || Vector3.Distance(local.Center, transform.position) > 6.5f)
            {
                Close();
                return;
            }

            // Holding animation lerp
            if (_heldIcon != null && _heldIcon.enabled)
            {
                Item playerHeld = local?.data?.currentItem;
                // The held icon flies toward the slot only while the slot is hovered and the held
                // item could actually be stored. In every other case it eases back to the centre.
                bool showFlyToLock = playerHeld != null && CompanionInventory.CanStoreHeldItem(local, playerHeld, out _);
                if (_hoveredSlice == SliceSlot && _slotIconTarget != null && showFlyToLock)
                    _heldIcon.transform.position = Vector3.Lerp(_heldIcon.transform.position, _slotIconTarget.position, Mathf.Clamp01(Time.unscaledDeltaTime * 20f));
                else
                    _heldIcon.transform.localPosition = Vector3.Lerp(_heldIcon.transform.localPosition, Vector3.zero, Mathf.Clamp01(Time.unscaledDeltaTime * 20f));
            }

            // Native hold-to-dismiss with click fallback
            bool down = InputKeyHelper.GetKey(_holdKey);
            if (_wasHoldingKey && !down)
            {
                _wasHoldingKey = false;
                // ExecuteSliceAction returns false when a USE click is only arming confirmation.
                // The wheel then stays open, and because _wasHoldingKey is now false, further
                // input works in tap mode.
                if (_hoveredSlice != SliceNone)
                {
                    if (ExecuteSliceAction(_hoveredSlice)) Close();
                    return;
                }

                // A tap without hover should be safe: keep the wheel open.
                if (Time.unscaledTime - _openedAt > 0.55f)
                {
                    Close();
                    return;
                }
            }
            else if (!_wasHoldingKey && InputKeyHelper.GetKeyDown(_holdKey) && Time.unscaledTime - _openedAt > 0.15f)
            {
                Close();
            }
        }

        bool EnsureClonedWheel()
        {
            // Once cloned, the wheel is cached for later opens. A failed attempt leaves _wheelRoot
            // null, so the next TryOpen tries again.
            if (_wheelRoot != null) return true;

            try
            {
                GUIManager gui = GUIManager.instance;
                if (gui == null || gui.backpackWheel == null)
                {
                    _log?.LogWarning("[BagWheel] GUIManager.backpackWheel 尚未就绪，暂回退基础弹窗。");
                    return false;
                }

                BackpackWheel srcWheel = gui.backpackWheel;
                // The clone is parented next to the native wheel so it shares the same canvas and
                // layout. It stays inactive until TryOpen shows it.
                GameObject cloneGo = Object.Instantiate(srcWheel.gameObject, srcWheel.transform.parent);
                cloneGo.name = "PeakCompanion_BackpackWheel";
                cloneGo.SetActive(false);

                BackpackWheel cloneWheel = cloneGo.GetComponent<BackpackWheel>();
                // At least two slices are needed because indices 0 and 1 are the only ones reused.
                // Any other clone is discarded.
                if (cloneWheel == null || cloneWheel.slices == null || cloneWheel.slices.Length < 2)
                {
                    Object.Destroy(cloneGo);
                    return false;
                }

                _chosenText = cloneWheel.chosenItemText;
                _heldIcon = cloneWheel.currentlyHeldItem;

                // The native fuel gauge and jetpack slice are hidden in the clone, and only slices
                // 0 and 1 stay active. The slot's durability is shown by the bar that
                // BuildWheelFuelBar adds instead.
                if (cloneWheel.fuelGauge != null) cloneWheel.fuelGauge.SetActive(false);
                if (cloneWheel.jetpackSlice != null) cloneWheel.jetpackSlice.gameObject.SetActive(false);

                BackpackWheelSlice sliceSlot = cloneWheel.slices[SliceSlot];
                // The slice ids double as array indices. Native slice 1 becomes the storage slot,
                // and native slice 0 is reused as the USE slice (id SliceUse).
                BackpackWheelSlice sliceUse = cloneWheel.slices[0];

                for (int i = 0; i < cloneWheel.slices.Length; i++)
                {
                    if (cloneWheel.slices[i] == null) continue;
                    bool keep = (i == 0 || i == SliceSlot);
                    cloneWheel.slices[i].gameObject.SetActive(keep);
                }

                if (sliceSlot != null)
                {
                    _slotSliceGo = sliceSlot.gameObject;
                    _slotSliceBtn = sliceSlot.button;
                    _slotIconImage = sliceSlot.image;
                    // References to the button, image and icon target are captured before the
                    // slice scripts are removed, so they remain valid afterwards.
                    _slotIconTarget = ResolveIconTargetTransform(sliceSlot.transform, sliceSlot.image);
                    BuildWheelFuelBar(_slotIconImage);
                    AttachSliceEvents(_slotSliceGo, sliceSlot.button, SliceSlot);
                }

                if (sliceUse != null)
                {
                    _useSliceGo = sliceUse.gameObject;
                    _useIconImage = sliceUse.image;
                    AttachSliceEvents(_useSliceGo, sliceUse.button, SliceUse);
                }

                // 只要原始《PEAK》按钮、指示图标和鼠标高亮系统；剥掉背包转轮脚本以免串号。
                BackpackWheelSlice[] oldSlices = cloneGo.GetComponentsInChildren<BackpackWheelSlice>(true);
                // DestroyImmediate removes the native wheel and slice behaviours at once, so that
                // only the proxies added above receive pointer events on the clone.
                for (int i = 0; i < oldSlices.Length; i++)
                    Object.DestroyImmediate(oldSlices[i]);

                Object.DestroyImmediate(cloneWheel);

                _wheelRoot = cloneGo;
                _log?.LogInfo("[BagWheel] 已成功克隆《PEAK》原生背包轮盘用于小鱼 1 格背包。");
                return true;
            }
            catch (System.Exception ex)
            {
                _log?.LogWarning($"[BagWheel] 克隆原生背包轮盘失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Prefers the grandchild along the first-child chain (slice, then child 0, then child 0)
        /// as the point the held icon flies to. If that chain is missing, it falls back to the slot
        /// image's transform and then to the slice itself.
        /// </summary>
        static Transform ResolveIconTargetTransform(Transform sliceTf, RawImage fallbackImg)
        {
            try
            {
                if (sliceTf != null && sliceTf.childCount > 0)
                {
                    Transform iconHolder = sliceTf.GetChild(0);
                    if (iconHolder != null && iconHolder.childCount > 0)
                        return iconHolder.GetChild(0);
                }
            }
            catch { }

            return fallbackImg != null ? fallbackImg.transform : sliceTf;
        }

        /// <summary>
        /// RemoveAllListeners clears any non-persistent click listeners on the button before the
        /// slice id is bound. The proxy on the slice handles clicks only when there is no button,
        /// so a click fires the action once.
        /// </summary>
        void AttachSliceEvents(GameObject sliceGo, Button btn, int sliceId)
        {
            if (btn != null)
            {
                btn.onClick.RemoveAllListeners();
                btn.interactable = true;
                btn.onClick.AddListener(() => OnSliceClick(sliceId));
            }

            CompanionWheelSliceProxy proxy = sliceGo.AddComponent<CompanionWheelSliceProxy>();
            proxy.Init(this, sliceId, btn == null);

            // When the button sits on a child object, it gets its own proxy for hover and exit,
            // with click handling left to the button's onClick.
            if (btn != null && btn.gameObject != sliceGo)
            {
                CompanionWheelSliceProxy proxy2 = btn.gameObject.AddComponent<CompanionWheelSliceProxy>();
                proxy2.Init(this, sliceId, false);
            }
        }

        internal void OnSliceHover(int sliceId)
        {
            _hoveredSlice = sliceId;
            UpdateChosenPromptText();
        }

        /// <summary>
        /// Clears hover only if it still belongs to this slice. Entering the next slice before
        /// leaving the last one cannot wipe the new hover.
        /// </summary>
        internal void OnSliceExit(int sliceId)
        {
            if (_hoveredSlice == sliceId)
            {
                _hoveredSlice = SliceNone;
                UpdateChosenPromptText();
            }
        }

        /// <summary>
        /// Mouse-click path. It closes the wheel on every result except an armed confirmation.
        /// </summary>
        internal void OnSliceClick(int sliceId)
        {
            if (ExecuteSliceAction(sliceId)) Close();
        }

        /// <summary>
        /// First tries to clone a native inventory fuel bar under the slot icon. If no template or
        /// fill image can be found, it builds a plain bar from two Images in the vanilla durability
        /// colours. Either way, the bar starts hidden.
        /// </summary>
        void BuildWheelFuelBar(RawImage iconImg)
        {
            if (iconImg == null) return;
            _slotFuelBarIsNative = false;

            try
            {
                if (TryFindNativeFuelBarTemplate(out GameObject templateBar, out Image templateFill))
                {
                    GameObject fuelBarGo = Object.Instantiate(templateBar, iconImg.transform, false);
                    fuelBarGo.name = "CompanionWheelNativeFuelBar";

                    RectTransform barRt = fuelBarGo.GetComponent<RectTransform>();
                    if (barRt != null)
                    {
                        // Keeps the template's height within 8 to 16 pixels, using 10 when the
                        // template reports 1 or less. Example: a height of 20 becomes 16, and a
                        // height of 0 becomes 10.
                        float h = Mathf.Clamp(barRt.sizeDelta.y > 1f ? barRt.sizeDelta.y : 10f, 8f, 16f);
                        barRt.anchorMin = new Vector2(0.08f, 0f);
                        barRt.anchorMax = new Vector2(0.92f, 0f);
                        barRt.pivot = new Vector2(0.5f, 1f);
                        barRt.anchoredPosition = new Vector2(0f, -4f);
                        barRt.sizeDelta = new Vector2(0f, h);
                        barRt.localScale = Vector3.one;
                        barRt.localRotation = Quaternion.identity;
                    }

                    Graphic[] graphics = fuelBarGo.GetComponentsInChildren<Graphic>(true);
                    for (int i = 0; i < graphics.Length; i++)
                        if (graphics[i] != null) graphics[i].raycastTarget = false;

                    Image fillImg = ResolveClonedFuelFill(templateBar.transform, templateFill.transform, fuelBarGo.transform);
                    if (fillImg != null)
                    {
                        _slotFuelBarGo = fuelBarGo;
                        _slotFuelBarFill = fillImg;
                        _slotFuelBarIsNative = true;
                        _slotFuelBarGo.SetActive(false);
                        return;
                    }

                    // A cloned bar without a usable fill image is discarded, and the hand-built
                    // bar below is used instead.
                    Object.Destroy(fuelBarGo);
                }
            }
            catch { }

            try
            {
                GameObject fuelBgGo = new GameObject("CompanionWheelFuelBar", typeof(RectTransform), typeof(Image));
                fuelBgGo.transform.SetParent(iconImg.transform, false);
                RectTransform bgRt = fuelBgGo.GetComponent<RectTransform>();
                bgRt.anchorMin = new Vector2(0.1f, 0f);
                bgRt.anchorMax = new Vector2(0.9f, 0f);
                bgRt.pivot = new Vector2(0.5f, 1f);
                bgRt.anchoredPosition = new Vector2(0f, -4f);
                bgRt.sizeDelta = new Vector2(0f, 9f);

                Image bgImg = fuelBgGo.GetComponent<Image>();
                bgImg.color = CompanionInventory.GetVanillaDurabilityBgColor();
                bgImg.raycastTarget = false;

                GameObject fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
                fillGo.transform.SetParent(fuelBgGo.transform, false);
                RectTransform fillRt = fillGo.GetComponent<RectTransform>();
                fillRt.anchorMin = new Vector2(0f, 0f);
                fillRt.anchorMax = new Vector2(1f, 1f);
                fillRt.offsetMin = new Vector2(1.5f, 1.5f);
                fillRt.offsetMax = new Vector2(-1.5f, -1.5f);

                Image fillImg = fillGo.GetComponent<Image>();
                fillImg.color = CompanionInventory.GetVanillaDurabilityFillColor(1f);
                fillImg.raycastTarget = false;

                _slotFuelBarGo = fuelBgGo;
                _slotFuelBarFill = fillImg;
                _slotFuelBarGo.SetActive(false);
            }
            catch { }
        }

        /// <summary>
        /// Takes the first inventory item UI in the game's item list that has both a fuel bar and a
        /// fill image.
        /// </summary>
        static bool TryFindNativeFuelBarTemplate(out GameObject fuelBar, out Image fuelFill)
        {
            fuelBar = null;
            fuelFill = null;

            GUIManager gui = GUIManager.instance;
            if (gui == null || gui.items == null) return false;

            for (int i = 0; i < gui.items.Length; i++)
            {
                InventoryItemUI item = gui.items[i];
                if (item != null && item.fuelBar != null && item.fuelBarFill != null)
                {
                    fuelBar = item.fuelBar;
                    fuelFill = item.fuelBarFill;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the clone's counterpart of the template fill by recording sibling indices from the
        /// fill up to the template root, then replaying them downward in the clone. Example: if the
        /// fill is child 2 of child 0, the path [2, 0] is walked as GetChild(0) and then
        /// GetChild(2). If that fails, it returns the first Filled-type Image in the clone.
        /// </summary>
        static Image ResolveClonedFuelFill(Transform srcRoot, Transform srcFill, Transform clonedRoot)
        {
            if (srcRoot == null || srcFill == null || clonedRoot == null) return null;
            if (srcFill == srcRoot) return clonedRoot.GetComponent<Image>();

            var path = new System.Collections.Generic.List<int>();
            Transform cur = srcFill;
            while (cur != null && cur != srcRoot)
            {
                path.Add(cur.GetSiblingIndex());
                cur = cur.parent;
            }

            if (cur == srcRoot)
            {
                Transform clonedCur = clonedRoot;
                for (int i = path.Count - 1; i >= 0; i--)
                {
                    int idx = path[i];
                    if (idx < 0 || idx >= clonedCur.childCount)
                    {
                        clonedCur = null;
                        break;
                    }
                    clonedCur = clonedCur.GetChild(idx);
                }

                if (clonedCur != null)
                {
                    Image direct = clonedCur.GetComponent<Image>();
                    if (direct != null) return direct;
                }
            }

            Image[] images = clonedRoot.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                Image img = images[i];
                if (img != null && img.type == Image.Type.Filled) return img;
            }

            return null;
        }

        /// <summary>
        /// Runs at open and on every open frame. The bar is shown only when the slot holds an item
        /// that reports a durability ratio, and the ratio is clamped to 0..1.
        /// </summary>
        void UpdateWheelFuelBar()
        {
            if (_slotFuelBarGo == null || _slotFuelBarFill == null) return;

            float ratio;
            if (_inventory == null || !_inventory.HasItem || !_inventory.TryGetStoredDurabilityRatio(out ratio))
            {
                if (_slotFuelBarGo.activeSelf) _slotFuelBarGo.SetActive(false);
                return;
            }

            if (!_slotFuelBarGo.activeSelf) _slotFuelBarGo.SetActive(true);

            float clamped = Mathf.Clamp01(ratio);
            if (_slotFuelBarIsNative && _slotFuelBarFill.type == Image.Type.Filled)
            {
                _slotFuelBarFill.fillAmount = clamped;
                return;
            }

            // The hand-built bar shows the ratio by width. Example: a ratio of 0.4 sets
            // anchorMax.x to 0.4, so the fill covers 40% of the bar minus the 1.5-pixel insets,
            // tinted with the colour for 0.4.
            RectTransform fillRt = _slotFuelBarFill.rectTransform;
            fillRt.anchorMin = new Vector2(0f, 0f);
            fillRt.anchorMax = new Vector2(clamped, 1f);
            fillRt.offsetMin = new Vector2(1.5f, 1.5f);
            fillRt.offsetMax = new Vector2(-1.5f, -1.5f);
            _slotFuelBarFill.color = CompanionInventory.GetVanillaDurabilityFillColor(clamped);
        }

        /// <summary>
        /// Called only when the wheel opens. It sets the held-item icon, the slot's interactability
        /// and icon, the fuel bar, USE slice visibility and the prompt text from the current player
        /// and inventory state.
        /// </summary>
        void RefreshVisualState()
        {
            Character local = StateSampler.TryGetLocalCharacter();
            Item playerHeld = local?.data?.currentItem;

            if (_heldIcon != null)
            {
                Texture2D holdIconTex; Color holdIconTint;
                if (CompanionInventory.ResolveItemIconAndTint(playerHeld, playerHeld?.data, out holdIconTex, out holdIconTint))
                {
                    _heldIcon.texture = holdIconTex;
                    _heldIcon.color = holdIconTint;
                    _heldIcon.enabled = true;
                }
                else
                {
                    _heldIcon.enabled = false;
                }
            }

            bool hasItem = _inventory != null && _inventory.HasItem;
            bool playerHasHeld = playerHeld != null;
            string denyReason;
            // No held item counts as storable here, so canStore only limits the slot when the
            // player is actually holding something.
            bool canStore = !playerHasHeld || CompanionInventory.CanStoreHeldItem(local, playerHeld, out denyReason);

            // Plucking attached items off the body is only offered when the slot is empty.
            BodyAttachmentSummary attachmentSummary = BodyAttachmentHelper.Inspect(local);
            bool canPluck = !hasItem && attachmentSummary.TotalCount > 0;

            if (_slotSliceGo != null) _slotSliceGo.SetActive(true);
            // The slot can be clicked when there is something to take, or when the held item can
            // be stored. An empty slot with empty hands is shown but cannot be clicked.
            if (_slotSliceBtn != null) _slotSliceBtn.interactable = hasItem || (playerHasHeld && canStore);

            Texture2D tex = null; Color tint = Color.white;
            bool resolved = hasItem && _inventory.GetStoredItemIconAndTint(out tex, out tint);

            if (_slotIconImage != null)
            {
                if (resolved)
                {
                    _slotIconImage.texture = tex;
                    _slotIconImage.color = tint;
                    _slotIconImage.enabled = true;
                }
                else _slotIconImage.enabled = false;
            }

            UpdateWheelFuelBar();

            if (_useSliceGo != null)
            {
                // The USE slice does double duty: companion item, or pluck attachments
                _useSliceGo.SetActive(hasItem || canPluck);
                if (resolved && _useIconImage != null)
                {
                    _useIconImage.texture = tex;
                    // The stored item's tint is multiplied by a warm colour for the player_only
                    // category and a green colour otherwise.
                    Color tintColor = (_inventory.CurrentItemInfo != null && _inventory.CurrentItemInfo.Category == "player_only") ? new Color(1f, 0.88f, 0.66f, 1f) : new Color(0.78f, 1f, 0.82f, 1f);
                    _useIconImage.color = tint * tintColor;
                    _useIconImage.enabled = true;
                }
                else if (_useIconImage != null)
                {
                    _useIconImage.enabled = false;
                }
            }

            UpdateChosenPromptText();
        }

        /// <summary>
        /// Recomputes the store state each time hover changes, so the text matches the player's
        /// held item at that moment rather than at open.
        /// </summary>
        void UpdateChosenPromptText()
        {
            if (_chosenText == null) return;
            Character local = StateSampler.TryGetLocalCharacter();
            Item playerHeld = local?.data?.currentItem;
            bool playerHasHeld = playerHeld != null;
            string denyReason;
            bool canStore = !playerHasHeld || CompanionInventory.CanStoreHeldItem(local, playerHeld, out denyReason);
            bool hasItem = _inventory != null && _inventory.HasItem;

            string companionItem = hasItem ? (_inventory.CurrentItemInfo?.Name ?? Loc.T("物品", "Item")) : string.Empty;
            string playerItem = playerHasHeld ? CompanionInventory.GetSafeItemNameStatic(playerHeld) : string.Empty;

            // Stash/take prompts prefer the game's localized verb when it carries a '#'
            // placeholder for the item name; otherwise our own text is shown.
            if (_hoveredSlice == SliceSlot)
            {
                if (!hasItem && playerHasHeld)
                    _chosenText.text = canStore ? FormatNativeAction("STASHITEM", Loc.F("放入 {0}", "STASH {0}", playerItem), playerItem) : Loc.F("不可存入：{0}", "CANNOT STASH: {0}", playerItem);
                else if (hasItem && !playerHasHeld)
                    _chosenText.text = FormatNativeAction("TAKEITEM", Loc.F("取出 {0}", "TAKE {0}", companionItem), companionItem);
                else if (hasItem && playerHasHeld)
                    _chosenText.text = canStore ? Loc.F("互换：{0} ⇄ {1}", "SWAP {0} ⇄ {1}", playerItem, companionItem) : FormatNativeAction("TAKEITEM", Loc.F("取出 {0}", "TAKE {0}", companionItem), companionItem);
                else
                    _chosenText.text = Loc.F("{0}背包 · 空", "{1} BAG · EMPTY", Loc.Name, Loc.NameUpper);
                return;
            }

            if (_hoveredSlice == SliceUse && hasItem)
            {
                // While a high-risk USE confirmation is armed, hovering USE again keeps showing
                // the confirm prompt until the 6 s deadline.
                if (_pendingConfirmUntil > Time.unscaledTime && _inventory.RequiresConfirmationForCurrent)
                {
                    _chosenText.text = Loc.F("⚠ 再次点击确认「{0}」", "⚠ CLICK AGAIN TO CONFIRM '{0}'", companionItem);
                    return;
                }
                _chosenText.text = _inventory.GetQuickUseWheelLabel();
                return;
            }

            if (_hoveredSlice == SliceUse && !hasItem)
            {
                BodyAttachmentSummary summary = BodyAttachmentHelper.Inspect(local);
                if (summary.TotalCount > 0)
                {
                    string list = string.Join(Loc.IsChinese ? "、" : ", ", summary.ToCompactLabels());
                    _chosenText.text = Loc.F("让{0}拔除：{2}", "PLUCK WITH {1}: {2}", Loc.Name, Loc.NameUpper, list);
                    return;
                }
                _chosenText.text = Loc.F("{0}背包 · 空", "{1} BAG · EMPTY", Loc.Name, Loc.NameUpper);
                return;
            }

            // The argument order follows each language's placeholders: the Chinese text uses {0}
            // for the name, while the English text uses the uppercase name passed as {1} or {2}.
            _chosenText.text = hasItem ? Loc.F("{0}背包：{1}", "{2} BAG: {1}", Loc.Name, companionItem, Loc.NameUpper) :
                               (playerHasHeld && !canStore) ? Loc.F("{0}背包 · 「{1}」不可存入", "{2} BAG · '{1}' CANNOT STASH", Loc.Name, playerItem, Loc.NameUpper) :
                               Loc.F("{0}背包 · 滑向上方放入", "{1} BAG · MOVE UP TO STASH", Loc.Name, Loc.NameUpper);
        }

        /// <summary>
        /// Uses the game's localized verb only when it contains '#', replacing it with the item
        /// name. A missing key, an empty result or a thrown exception all give the fallback.
        /// </summary>
        static string FormatNativeAction(string localizedKey, string fallback, string itemName)
        {
            try
            {
                string verb = LocalizedText.GetText(localizedKey, true);
                if (!string.IsNullOrWhiteSpace(verb) && verb.Contains("#")) return verb.Replace("#", itemName);
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Returns true when the wheel should close after the click, and false only when a
        /// high-risk USE click has just been armed for confirmation.
        /// </summary>
        bool ExecuteSliceAction(int sliceId)
        {
            if (_inventory == null) return true;

            Character local = StateSampler.TryGetLocalCharacter();
            // Withdraw and swap aim at a point 0.8 units along world forward from the player's
            // head, or at the companion when there is no local character.
            Vector3 look = local != null ? local.Head + Vector3.forward * 0.8f : transform.position;
            Item playerHeld = local?.data?.currentItem;
            bool playerHasHeld = playerHeld != null;
            string denyReason;
            bool canStore = !playerHasHeld || CompanionInventory.CanStoreHeldItem(local, playerHeld, out denyReason);

            if (sliceId == SliceSlot)
            {
                // Any slot action cancels an armed USE confirmation.
                _pendingConfirmUntil = 0f;
                if (!_inventory.HasItem)
                {
                    // An empty slot with empty hands does nothing but still closes the wheel.
                    if (!playerHasHeld) return true;
                    string msg;
                    if (_inventory.TryStoreFromPlayer(local, out msg))
                    {
                        GetComponent<CompanionController>()?.TriggerEmote("hop", 0.65f, 0.70f);
                        _inventory.RaiseFeedback(msg, "happy");
                    }
                    else _inventory.RaiseFeedback(msg, "worried");
                    return true;
                }
                else if (playerHasHeld && canStore)
                {
                    string msgSwap;
                    if (_inventory.TrySwapWithPlayer(local, look, out msgSwap))
                        _inventory.RaiseFeedback(msgSwap, "happy");
                    else
                        _inventory.RaiseFeedback(msgSwap, "worried");
                    return true;
                }
                else
                {
                    string msgTake;
                    if (_inventory.TryWithdrawToPlayer(local, look, out msgTake))
                        _inventory.RaiseFeedback(msgTake, "happy");
                    else
                        _inventory.RaiseFeedback(msgTake, "worried");
                    return true;
                }
            }

            if (sliceId == SliceUse && _inventory.HasItem)
            {
                // Two-step confirmation for high-risk items
                bool requiresConfirm = _inventory.RequiresConfirmationForCurrent;
                // A confirmation counts only if the second click comes on or before the deadline
                // set by the first. Example: with a first click at 10 s, a click at 15 s confirms,
                // while a click at 17 s re-arms the 6 s window.
                bool confirmed = !requiresConfirm || Time.unscaledTime <= _pendingConfirmUntil;
                if (requiresConfirm && !confirmed)
                {
                    _pendingConfirmUntil = Time.unscaledTime + 6.0f;
                    if (_chosenText != null)
                    {
                        string name = _inventory.CurrentItemInfo?.Name ?? Loc.T("物品", "Item");
                        _chosenText.text = Loc.F("⚠ 危险/高代价道具！再次点击「使用」以确认触发「{0}」", "⚠ HIGH-RISK ITEM! Click USE again within 6s to confirm '{0}'", name);
                    }
                    if (_useIconImage != null)
                        _useIconImage.color = new Color(1f, 0.42f, 0.36f, 1f);
                    return false;
                }
                _pendingConfirmUntil = 0f;

                CompanionController co = GetComponent<CompanionController>();
                // A ping point and its normal are passed only if the companion saw a ping within
                // the last 8 seconds. Otherwise both are null.
                Vector3? ping = (co != null && co.RecentPingAgeSec <= 8f) ? co.RecentPingPoint : (Vector3?)null;
                Vector3? pingN = (co != null && co.RecentPingAgeSec <= 8f) ? co.RecentPingNormal : (Vector3?)null;
                string msg; Vector3? flyGoal;
                if (_inventory.TryUseStoredItem(local, "player", ping, pingN, out flyGoal, out msg, confirmed, false))
                {
                    // If the use reports a destination, the companion flies there briefly for 1.25
                    // s.
                    if (flyGoal.HasValue && co != null) co.FlyToSpotBriefly(flyGoal.Value, null, 1.25f);
                    _inventory.RaiseFeedback(msg, "happy");
                }
                else
                {
                    _inventory.RaiseFeedback(msg, "worried");
                }
                return true;
            }

            // Empty backpack → the USE slice plucks attached items off the body
            if (sliceId == SliceUse && !_inventory.HasItem)
            {
                CompanionController co = GetComponent<CompanionController>();
                var balance = _inventory.CurrentBalanceRules;
                Vector3? flyGoal; string msg;
                if (BodyAttachmentHelper.TryRemoveAll(local, "player", co, balance, _log, out flyGoal, out msg))
                {
                    _inventory.RaiseFeedback(msg, "happy");
                }
                else
                {
                    _inventory.RaiseFeedback(msg, "worried");
                }
                return true;
            }

            return true;
        }

        /// <summary>
        /// Close runs first so the cursor state and modal flag are restored before the cloned wheel
        /// is destroyed.
        /// </summary>
        void OnDestroy()
        {
            Close();
            if (_wheelRoot != null)
            {
                Destroy(_wheelRoot);
                _wheelRoot = null;
            }
        }

        // Pointer event proxy attached to a wheel slice and its button
        private sealed class CompanionWheelSliceProxy : MonoBehaviour,
            UnityEngine.EventSystems.IPointerEnterHandler,
            UnityEngine.EventSystems.IPointerExitHandler,
            UnityEngine.EventSystems.IPointerClickHandler
        {
            /// <summary>
            /// Set by Init right after AddComponent. Until then, the null-conditional calls make
            /// every event do nothing.
            /// </summary>
            CompanionBackpackWheel _owner;
            int _sliceId;
            /// <summary>
            /// True only on the slice object when it has no Button, so clicks are not also handled
            /// by the button's onClick.
            /// </summary>
            bool _handleClick;
            public void Init(CompanionBackpackWheel owner, int sliceId, bool handleClick)
            { _owner = owner; _sliceId = sliceId; _handleClick = handleClick; }
            public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData) => _owner?.OnSliceHover(_sliceId);
            public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData) => _owner?.OnSliceExit(_sliceId);
            public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
            {
                // Only left clicks trigger the slice action. Right click is handled in Update,
                // where it closes the wheel.
                if (_handleClick && eventData != null && eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left)
                    _owner?.OnSliceClick(_sliceId);
            }
        }
    }
}
