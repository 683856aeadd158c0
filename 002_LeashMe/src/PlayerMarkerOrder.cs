using UnityEngine;

namespace LeashMe;

/// <summary>
/// Gives every player marker its own canvas so it is drawn above the map pins.
/// </summary>
internal static class PlayerMarkerOrder
{
    /// <summary>
    /// Each marker gets its own canvas, which draws it separately from the pins. Null markers and
    /// ones that already have a canvas are skipped.
    /// </summary>
    public static void Apply(Minimap minimap)
    {
        AddCanvas(minimap.m_smallMarker);
        AddCanvas(minimap.m_smallShipMarker);
        AddCanvas(minimap.m_largeMarker);
        AddCanvas(minimap.m_largeShipMarker);
    }

    private static void AddCanvas(RectTransform marker)
    {
        if (marker && !marker.GetComponent<Canvas>())
            marker.gameObject.AddComponent<Canvas>();
    }
}
