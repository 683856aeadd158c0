/*
 * Attached to each tameable, this component draws a sagging rope every frame. The rope starts at
 * the hitching post's rope point when the creature is tied, otherwise at the holding player's left
 * hand, and ends at the creature's head, or its centre when no head is found. Tamed state is read
 * from the ZDO at most once a second. The LineRenderer is built on first use by copying settings
 * from a harpoon status effect's line, which is found once in ObjectDB and shared, and every line
 * uses one shared brown material. When a piece is missing, the line is hidden for that frame.
 */
using System.Linq;
using UnityEngine;

namespace LeashMe;

/// <summary>
///     Draws the rope from the holder's hand or the hitching post to a leashed creature, on
///     every client that sees the creature.
/// </summary>
internal class LeashLine : MonoBehaviour
{
    private const int Points = 12;
    /// <summary>
    /// Sag in metres at zero distance; it shrinks linearly to nothing at TautDistance.
    /// </summary>
    private const float MaxSag = 1f;
    private const float WidthScale = 0.4f;
    private const float TautDistance = 12f;
    private const string HeadBoneName = "DEF-head";

    // Colour of the rope material shared by all leash lines.
    private static readonly Color LeatherBrown = new(0.578f, 0.282f, 0.119f);

    private static LineRenderer s_template;
    private static Material s_material;
    /// <summary>
    /// Set after a failed template search, so ObjectDB is not searched again every frame.
    /// </summary>
    private static bool s_templateMissing;

    private Tameable m_tameable;
    private Transform m_head;
    /// <summary>
    /// The head is looked up once, even when none is found.
    /// </summary>
    private bool m_headSearched;
    private bool m_tamed;
    private float m_nextTamedCheck;
    private LineRenderer m_line;

    public static void Attach(Tameable tameable)
    {
        tameable.gameObject.AddComponent<LeashLine>().m_tameable = tameable;
    }

    /// <summary>
    ///     The character's head, or the head bone found by name when the character has none set.
    /// </summary>
    private static Transform FindHead(Tameable tameable)
    {
        Character character = tameable.m_character;
        if (character && !character.m_head)
        {
            // Searches inactive children too, and returns null if no bone has the name.
            return tameable.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == HeadBoneName);
        }

        return character ? character.m_head : null;
    }

    /// <summary>
    /// Runs in LateUpdate so the hand and head bones already have this frame's animated positions.
    /// </summary>
    private void LateUpdate()
    {
        Character character = m_tameable.m_character;
        if (!character || !IsTamed() || !TryGetStart(out Vector3 start) || !EnsureLine())
        {
            if (m_line)
            {
                m_line.enabled = false;
            }

            return;
        }

        if (!m_headSearched)
        {
            m_head = FindHead(m_tameable);
            m_headSearched = true;
        }

        Vector3 end = m_head ? m_head.position : character.GetCenterPoint();
        // For example, at 6 m the sag is 1 × (1 − 6/12) = 0.5; at 12 m or more it is clamped to 0
        // and the rope is straight.
        float sag = MaxSag * Mathf.Clamp01(1f - Vector3.Distance(start, end) / TautDistance);
        for (int i = 0; i < Points; ++i)
        {
            float f = i / (float)(Points - 1);
            // 4f(1 − f) is 0 at both ends and 1 at the midpoint, so the endpoints stay fixed while
            // the middle point drops by the full sag; with 12 points, f steps by 1/11.
            m_line.SetPosition(i, Vector3.Lerp(start, end, f) + Vector3.down * (sag * 4f * f * (1f - f)));
        }

        m_line.enabled = true;
    }

    private bool IsTamed()
    {
        if (Time.time >= m_nextTamedCheck)
        {
            // Between checks, the cached value is returned.
            m_nextTamedCheck = Time.time + 1f;
            ZNetView nview = m_tameable.m_nview;
            m_tamed = nview.IsValid() && nview.GetZDO().GetBool(ZDOVars.s_tamed);
        }

        return m_tamed;
    }

    private bool TryGetStart(out Vector3 start)
    {
        start = Vector3.zero;
        long post = LeashLink.GetPost(m_tameable.m_nview);
        // A post takes precedence over a holder. A post that is not loaded hides the line instead
        // of falling back to the holder.
        if (post != 0)
        {
            HitchingPost hitchingPost = HitchingPost.Find(post);
            if (!hitchingPost)
            {
                return false;
            }

            start = hitchingPost.RopePoint;
            return true;
        }

        ZDOID holder = LeashLink.GetHolder(m_tameable);
        // There is no start point when no holder is set, no scene exists, or the holder's player
        // is not instantiated on this client.
        GameObject instance = holder.IsNone() || !ZNetScene.instance ? null : ZNetScene.instance.FindInstance(holder);
        Player player = instance ? instance.GetComponent<Player>() : null;
        if (!player || !player.m_visEquipment || !player.m_visEquipment.m_leftHand)
        {
            return false;
        }

        start = player.m_visEquipment.m_leftHand.position;
        return true;
    }

    private bool EnsureLine()
    {
        if (m_line)
        {
            return true;
        }

        LineRenderer template = GetTemplate();
        if (!template)
        {
            return false;
        }

        GameObject lineObject = new("LeashMe_Line");
        // Parented to the creature so it is destroyed with it. The positions are in world space,
        // so the parent's movement does not shift the points.
        lineObject.transform.SetParent(transform, false);
        m_line = lineObject.AddComponent<LineRenderer>();
        m_line.useWorldSpace = true;
        m_line.positionCount = Points;
        m_line.sharedMaterial = GetMaterial(template);
        m_line.widthCurve = template.widthCurve;
        m_line.widthMultiplier = template.widthMultiplier * WidthScale;
        m_line.textureMode = template.textureMode;
        m_line.generateLightingData = true;
        m_line.alignment = template.alignment;
        m_line.shadowCastingMode = template.shadowCastingMode;
        return true;
    }

    private static Material GetMaterial(LineRenderer template)
    {
        if (s_material)
        {
            return s_material;
        }

        // Built once from the template's material and reused by every line. Removing the texture
        // and normal map leaves a flat leather-brown rope.
        s_material = new Material(template.sharedMaterial) { color = LeatherBrown, mainTexture = null };
        s_material.SetTexture("_BumpMap", null);
        s_material.SetFloat("_Metallic", 0f);
        s_material.SetFloat("_Glossiness", 0.1f);
        return s_material;
    }

    private static LineRenderer GetTemplate()
    {
        // When ObjectDB is not ready, returns null without setting s_templateMissing, so the
        // search is retried on a later frame.
        if (s_template || s_templateMissing || !ObjectDB.instance)
        {
            return s_template;
        }

        // Takes the first LineRenderer, including inactive ones, found under the start-effect
        // prefabs of any harpoon status effect.
        s_template = ObjectDB.instance.m_StatusEffects.OfType<SE_Harpooned>()
            .SelectMany(effect => effect.m_startEffects.m_effectPrefabs)
            .Where(data => data.m_prefab)
            .Select(data => data.m_prefab.GetComponentInChildren<LineRenderer>(true))
            .FirstOrDefault(line => line);
        if (!s_template)
        {
            s_templateMissing = true;
            Jotunn.Logger.LogWarning("Harpoon line not found; leash rope is not shown.");
        }

        return s_template;
    }
}
