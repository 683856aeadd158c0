using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LeashMe;

/// <summary>
/// Adds a paw pin type to the world map, together with a filter button for it.
/// </summary>
internal static class PawMarker
{
    /// <summary>
    /// The new type takes the first number after the last built-in pin type. For example, with 20
    /// enum values it becomes type 20.
    /// </summary>
    public static readonly Minimap.PinType PawType =
        (Minimap.PinType)Enum.GetValues(typeof(Minimap.PinType)).Length;

    // Loaded once; a missing icon is not looked up again.
    private static Sprite s_icon;
    private static bool s_iconMissing;

    /// <summary>
    /// Extending the visibility array is used as the registration marker, so a second Register call
    /// on the same map does nothing.
    /// </summary>
    public static bool IsRegistered(Minimap minimap) => minimap.m_visibleIconTypes.Length > (int)PawType;

    public static Sprite GetIcon()
    {
        if (!s_icon && !s_iconMissing)
        {
            s_icon = EmbeddedSprite.Load("map_icon_pfote_128.png");
            s_iconMissing = !s_icon;
        }

        return s_icon;
    }

    public static void Register(Minimap minimap)
    {
        if (IsRegistered(minimap))
            return;

        // Extend the visibility array so the new pin type is shown.
        bool[] icons = minimap.m_visibleIconTypes;
        // The array is grown to exactly the paw index plus one, so the paw index stays valid only
        // if the array was shorter before.
        Array.Resize(ref icons, (int)PawType + 1);
        icons[(int)PawType] = true;
        minimap.m_visibleIconTypes = icons;

        // A failed button is only logged. The pin type stays registered and visible without a
        // filter button.
        try
        {
            AddButton(minimap);
        }
        catch (Exception exception)
        {
            Jotunn.Logger.LogError($"Paw map button not added: {exception}");
        }
    }

    private static void AddButton(Minimap minimap)
    {
        Sprite icon = GetIcon();
        if (!icon)
            return;

        // Clone a standard icon button and place it one step below it, which keeps
        // its look and behavior.
        RectTransform filterButton = (RectTransform)minimap.m_selectedIcon4.transform.parent;
        RectTransform topButton = (RectTransform)minimap.m_selectedIcon3.transform.parent;
        RectTransform buttons = (RectTransform)filterButton.parent;
        // The spacing between two neighbor buttons gives the step. The new button sits one step
        // below the filter button.
        float step = topButton.anchoredPosition.y - filterButton.anchoredPosition.y;

        GameObject button = UnityEngine.Object.Instantiate(filterButton.gameObject, buttons);
        button.name = "IconPaw";
        ((RectTransform)button.transform).anchoredPosition = filterButton.anchoredPosition - new Vector2(0f, step);
        button.GetComponent<Image>().sprite = icon;

        Button clickButton = button.GetComponent<Button>();
        // The cloned events still call the original icon, so they are replaced before the paw
        // listeners are added.
        clickButton.onClick = new Button.ButtonClickedEvent();
        clickButton.onClick.AddListener(() => minimap.IconPressed(PawType));

        MouseClick mouseClick = button.GetComponent<MouseClick>();
        if (mouseClick)
        {
            mouseClick.m_leftClick = new UnityEvent();
            mouseClick.m_middleClick = new UnityEvent();
            mouseClick.m_rightClick = new UnityEvent();
            mouseClick.m_rightClick.AddListener(() => minimap.ToggleIconFilter(PawType));
        }

        Image selected = button.transform.Find("Selected").GetComponent<Image>();
        selected.enabled = minimap.m_selectedType == PawType;
        // Registering the highlight lets the map switch it on and off like the built-in icons.
        minimap.m_selectedIcons[PawType] = selected;

        // Make room for the new button at the bottom
        buttons.sizeDelta += new Vector2(0f, step);
        // The panel grows by one step. Moving it up by half a step keeps its existing buttons in
        // place while it extends downward.
        buttons.anchoredPosition += new Vector2(0f, step / 2f);
        ((RectTransform)minimap.m_selectedIconBoss.transform.parent.parent).anchoredPosition += new Vector2(0f, step);
    }
}
