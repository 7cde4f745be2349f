// Stand-in for the game's customization types (the game is not available here): the renderer refs of a
// dressed body, the skin catalogue singleton and its options. Plain fields.
using UnityEngine;
using Zorro.Core;

public class CustomizationRefs : MonoBehaviour
{
    public SkinnedMeshRenderer mainRenderer;
    public Renderer sashRenderer;
    public Renderer[] playerHats = new Renderer[0];

    public bool isSkeleton;
    public Color appliedColor = Color.white;

    // Shows the body as a skeleton (or back as a scout).
    public void SetSkeleton(bool active, bool fromRPC)
    {
        isSkeleton = active;
    }
}

public class Customization : Singleton<Customization>
{
    public CustomizationOption[] skins = new CustomizationOption[0];
}

public class CustomizationOption
{
    public Color color = Color.white;
    public bool isBlank;
}
