/*
 * Hands every buffer from a character voice handler's audio filter callback, after the original
 * runs, to voice capture; exceptions are swallowed inside the callback.
 */
namespace PeakCompanion.Patches
{
    [HarmonyLib.HarmonyPatch(typeof(CharacterVoiceHandler), "OnAudioFilterRead")]
    internal static class RemoteVoiceCapturePatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void OnFilterReadPostfix(CharacterVoiceHandler __instance, float[] data, int channels)
        {
            try
            {
                Audio.GameVoiceCapture.OnRemoteVoiceFilterRead(__instance, data, channels);
            }
            catch
            {
            }
        }
    }
}
