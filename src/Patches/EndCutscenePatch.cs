/*
 * Harmony hooks on PeakHandler that report each end-cutscene stage to Plugin, from preparation
 * through scout binding to takeoff and destruction. While the debug preview of
 * CutsceneCompanionDirector is active, ContinueFinalCutscene is routed to the director and the end
 * screen is suppressed. Neither of those raises a stage notification during the preview.
 */
using System.Collections;
using HarmonyLib;
using PeakCompanion.Core;

namespace PeakCompanion.Patches
{
    // 通过 Harmony 追踪 PeakHandler 终局过场的各阶段。
    [HarmonyPatch(typeof(PeakHandler))]
    internal static class EndCutscenePatch
    {
        [HarmonyPatch("PrepareEndCutscene")]
        [HarmonyPrefix]
        private static void OnPrepareEndCutscenePrefix(PeakHandler __instance)
        {
            // Prefix, so Plugin learns of the cutscene before the original prepares it.
            Plugin.NotifyCutscenePrepared(__instance);
        }

        [HarmonyPatch("SetCosmetic")]
        [HarmonyPostfix]
        private static void OnSetCosmetic(PeakHandler __instance, Character character, CustomizationRefs customizationRef)
        {
            // Forwards each character and its customization refs as SetCosmetic binds them.
            Plugin.NotifyCutsceneScoutBound(__instance, character, customizationRef);
        }

        [HarmonyPatch("EndCutscene")]
        [HarmonyPostfix]
        private static void OnEndCutsceneStarted(PeakHandler __instance)
        {
            Plugin.NotifyCutsceneStageActivated(__instance, "EndCutscene");
        }

        [HarmonyPatch("EndCutsceneFinal")]
        [HarmonyPostfix]
        private static void OnEndCutsceneFinalStarted(PeakHandler __instance)
        {
            Plugin.NotifyCutsceneStageActivated(__instance, "EndCutsceneFinal");
        }

        [HarmonyPatch("ContinueFinalCutscene")]
        [HarmonyPrefix]
        private static bool OnContinueFinalCutscenePrefix(PeakHandler __instance)
        {
            if (CutsceneCompanionDirector.Instance != null
                && CutsceneCompanionDirector.Instance.IsDebugPreviewActive)
            {
                CutsceneCompanionDirector.Instance.OnPreviewFinalCutsceneContinueRequested();
                // Skips the original, and the director handles the continue request itself.
                return false;
            }

            return true;
        }

        [HarmonyPatch("ContinueFinalCutscene")]
        [HarmonyPostfix]
        private static void OnContinueFinalCutscene(PeakHandler __instance)
        {
            // Harmony still runs postfixes when a prefix skips the original, so the preview check
            // is repeated here to avoid reporting a stage that did not run.
            if (CutsceneCompanionDirector.Instance != null
                && CutsceneCompanionDirector.Instance.IsDebugPreviewActive)
                return;

            Plugin.NotifyCutsceneStageActivated(__instance, "ContinueFinalCutscene");
        }

        [HarmonyPatch("OpenEndscreen")]
        [HarmonyPrefix]
        private static bool OnOpenEndscreenPrefix(ref IEnumerator __result)
        {
            if (CutsceneCompanionDirector.Instance != null
                && CutsceneCompanionDirector.Instance.IsDebugPreviewActive)
            {
                // The coroutine method must still return an enumerator. This one ends at once, so
                // no end screen opens.
                __result = EmptyEnumerator();
                return false;
            }

            return true;
        }

        [HarmonyPatch("EndScreenComplete")]
        [HarmonyPostfix]
        private static void OnEndScreenComplete(PeakHandler __instance)
        {
            // Unlike the other stages, takeoff is reported only when a director exists and no
            // preview is running.
            if (CutsceneCompanionDirector.Instance != null
                && !CutsceneCompanionDirector.Instance.IsDebugPreviewActive)
            {
                Plugin.NotifyCutsceneStageActivated(__instance, "EndCutsceneTakeoff");
            }
        }

        [HarmonyPatch("OnDestroy")]
        [HarmonyPrefix]
        private static void OnPeakHandlerDestroy(PeakHandler __instance)
        {
            // Prefix, so Plugin is told before the handler is torn down.
            Plugin.NotifyCutsceneDestroyed(__instance);
        }

        private static IEnumerator EmptyEnumerator()
        {
            yield break;
        }
    }
}
