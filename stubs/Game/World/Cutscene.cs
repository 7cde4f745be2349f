// Stand-in for the game's end-of-run classes (the game is not available here): PeakHandler runs the end
// cutscene stages (its scene references are private fields, as the game keeps them), and the small parts
// the cutscene uses: scout helpers, mouths, badges, the day/night blend.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PeakHandler : MonoBehaviour
{
    public static PeakHandler Instance;

    public bool summonedHelicopter;

    private GameObject endCutscene;
    private GameObject endCutsceneFinal;
    private GameObject endCutsceneFinalSpecialDay;
    private GameObject normalSpecialDay;
    private Animator endCutsceneAnimator;
    private Animator finalCutsceneAnim;
    private CustomizationRefs firstCutsceneScout;
    private CustomizationRefs[] cutsceneScoutRefs = new CustomizationRefs[0];
    private CustomizationRefs[] finalCutsceneScoutRefs = new CustomizationRefs[0];
    private float secondsUntilEndscreen = 10f;
    private GameObject scoutmaster;
    private GameObject flareBox;
    private GameObject[] enableOnEndCutsceneFinal = new GameObject[0];
    private GameObject[] disableOnEndCutsceneFinal = new GameObject[0];
    private DayNightProfile finalCutsceneDayNightProfile;
    private GameObject peakSequence;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }

    // Each player's look goes onto a cutscene scout (the seats and the final shot's scouts).
    private void PrepareEndCutscene()
    {
        List<Character> players = PlayerHandler.GetAllPlayerCharacters();
        CustomizationRefs[] refs = cutsceneScoutRefs ?? new CustomizationRefs[0];
        for (int i = 0; i < players.Count && i < refs.Length; i++)
        {
            SetCosmetic(players[i], refs[i]);
        }
        CustomizationRefs[] finalRefs = finalCutsceneScoutRefs ?? new CustomizationRefs[0];
        for (int i = 0; i < players.Count && i < finalRefs.Length; i++)
        {
            SetCosmetic(players[i], finalRefs[i]);
        }
        if (firstCutsceneScout != null && players.Count > 0)
        {
            SetCosmetic(players[0], firstCutsceneScout);
        }
    }

    private void SetCosmetic(Character character, CustomizationRefs customizationRef)
    {
        if (character == null || customizationRef == null)
        {
            return;
        }
        customizationRef.gameObject.SetActive(true);
        if (character.refs.customization != null)
        {
            character.refs.customization.SetCustomizationForRef(customizationRef);
        }
        customizationRef.SetSkeleton(character.data != null && character.data.isSkeleton, false);
    }

    public void EndCutscene()
    {
        PrepareEndCutscene();
        if (endCutscene != null)
        {
            endCutscene.SetActive(true);
        }
        StartCoroutine(OpenEndscreen());
    }

    public void EndCutsceneFinal()
    {
        if (endCutscene != null)
        {
            endCutscene.SetActive(false);
        }
        if (endCutsceneFinal != null)
        {
            endCutsceneFinal.SetActive(true);
        }
        foreach (GameObject go in enableOnEndCutsceneFinal)
        {
            if (go != null)
            {
                go.SetActive(true);
            }
        }
        foreach (GameObject go in disableOnEndCutsceneFinal)
        {
            if (go != null)
            {
                go.SetActive(false);
            }
        }
        if (DayNightManager.instance != null && finalCutsceneDayNightProfile != null)
        {
            DayNightManager.instance.BlendProfiles(finalCutsceneDayNightProfile);
        }
    }

    public void ContinueFinalCutscene()
    {
        if (finalCutsceneAnim != null)
        {
            finalCutsceneAnim.SetBool("Next", true);
        }
    }

    private IEnumerator OpenEndscreen()
    {
        yield return new WaitForSeconds(secondsUntilEndscreen);
        if (EndScreen.instance != null)
        {
            EndScreen.instance.isOpen = true;
        }
    }

    // The end screen was clicked through: the helicopter takes off.
    public void EndScreenComplete()
    {
        if (EndScreen.instance != null)
        {
            EndScreen.instance.isOpen = false;
        }
        if (peakSequence != null)
        {
            peakSequence.SetActive(true);
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }
}

public class EndCutsceneScoutHelper : MonoBehaviour
{
    public bool alone;
}

public class AnimatedMouth : MonoBehaviour
{
}

public static class BadgeUnlocker
{
    // Shows the character's earned badges on a sash renderer; no badges are earned here.
    public static void SetBadges(Character character, Renderer sashRenderer)
    {
    }
}

public class DayNightProfile
{
}

public class DayNightManager : MonoBehaviour
{
    public static DayNightManager instance;

    public DayNightProfile currentProfile = new DayNightProfile();

    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
    }

    public void BlendProfiles(DayNightProfile profile)
    {
        if (profile != null)
        {
            currentProfile = profile;
        }
    }
}
