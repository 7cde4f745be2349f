/*
 * Gives the voice capture, settings UI and companion inventory first claim on a pause press, in
 * that order; the first one that consumes it clears the press flag and skips the game's pause
 * update.
 */
namespace PeakCompanion.Patches
{
    [HarmonyLib.HarmonyPatch(typeof(GUIManager), nameof(GUIManager.UpdatePaused))]
    internal static class PeakPauseInterceptPatch
    {
        private static bool Prefix()
        {
            try
            {
                var local = Character.localCharacter;
                if (local == null || local.input == null || !local.input.pauseWasPressed)
                    return true;
                if (Audio.GameVoiceCapture.TryConsumeEscape() || UI.CompanionSettingsUI.TryConsumeEscape() || Core.CompanionInventory.TryConsumeEscape())
                {
                    local.input.pauseWasPressed = false;
                    return false; // skip original UpdatePaused
                }
            }
            catch
            {
            }
            // Exceptions fall through to running the original pause update.
            return true;
        }
    }
}
