using UnityEngine;

namespace PeakCompanion.UI
{
    /// <summary>
    /// Native Peak modal window. It follows Peak's modal behaviour: player controls are
    /// blocked and the cursor is shown while open. Open state is managed manually.
    /// </summary>
    internal sealed class PeakNativeModalWindow : MenuWindow
    {
        private GameObject _panelTarget;
        private bool _registeredOpen;

        public override bool openOnStart => false;
        public override bool selectOnOpen => false;
        public override bool closeOnPause => false;
        public override bool closeOnUICancel => false;
        public override bool blocksPlayerInput => true;
        public override bool showCursorWhileOpen => true;
        public override bool autoHideOnClose => false;
        /// <summary>
        /// Falls back to this window's own object until BindPanel supplies a non-null panel.
        /// </summary>
        public override GameObject panel => _panelTarget != null ? _panelTarget : gameObject;

        public void BindPanel(GameObject panelGo)
        {
            _panelTarget = panelGo;
        }

        protected override void Start()
        {
            // Intentionally empty: open state is controlled through SetModalOpen.
        }

        protected override void Update()
        {
            // Intentionally empty: same reason as Start.
        }

        public void SetModalOpen(bool open)
        {
            if (_registeredOpen == open) return;
            // The flag is set before the list update, so if AllActiveWindows is null or throws,
            // repeating the same call stays a no-op.
            _registeredOpen = open;
            try
            {
                if (AllActiveWindows == null) return;
                if (open)
                {
                    if (!AllActiveWindows.Contains(this)) AllActiveWindows.Add(this);
                }
                else
                {
                    AllActiveWindows.Remove(this);
                }
            }
            catch { }
        }

        private void OnDisable()
        {
            // Removes this window from AllActiveWindows whenever it is disabled, so a hidden or
            // destroyed window is not left registered as open.
            SetModalOpen(false);
        }
    }
}
