using System;
using System.Collections.Generic;
using UnityEngine;

namespace LeashMe;

/// <summary>
///     A place an animal can be tied so the player does not need to hold them. Ropes are
///     local, like the leash, so each player only sees their own.
/// </summary>
internal class HitchingPost : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// A post takes at most this many animals; any beyond it count as having no room.
    /// </summary>
    private const int MaxAnimals = 5;
    private const float CheckInterval = 1f;
    private const float FastCheckDuration = 1f;

    /// <summary>
    /// Stored on the post's ZDO so every client reads the same id, which the links refer to instead
    /// of to the object.
    /// </summary>
    private static readonly int IdKey = "LeashMe_postId".GetStableHashCode();

    /// <summary>
    /// Only posts with a valid network view are listed, so Find never returns one that cannot carry
    /// an id.
    /// </summary>
    private static readonly List<HitchingPost> s_posts = [];
    private static readonly List<LeashLink> s_links = [];
    private static readonly System.Random s_random = new();

    private ZNetView m_nview;
    private Piece m_piece;
    private int m_level;
    private GameObject m_wrap;
    private bool m_hasRopePoint;
    private Vector3 m_ropePoint;
    private float m_nextCheck;
    private float m_fastUntil;

    /// <summary>The post's id, or 0 while the owner has not shared one yet.</summary>
    public long Id => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(IdKey) : 0;

    public static HitchingPost Find(long id)
    {
        // Zero means no id yet; matching it would pair unassigned links with posts still waiting
        // for theirs.
        if (id == 0)
        {
            return null;
        }

        foreach (var post in s_posts)
        {
            if (post && post.Id == id)
            {
                return post;
            }
        }

        return null;
    }

    public Vector3 RopePoint
    {
        get
        {
            // Worked out once, on the assumption that posts never move after being built.
            if (!m_hasRopePoint)
            {
                m_hasRopePoint = true;
                m_ropePoint = transform.TransformPoint(0, HitchingPostPiece.GetRopeHeight(gameObject), 0);
            }

            return m_ropePoint;
        }
    }

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_level = HitchingPostPiece.GetLevel(gameObject);
        m_wrap = transform.Find(HitchingPostPiece.WrapName)?.gameObject;
        // A random phase within one interval, so posts loaded together do not all check on the
        // same frame.
        m_nextCheck = Time.time + (float)s_random.NextDouble() * CheckInterval;

        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }

        s_posts.Add(this);
        // Tried here and again on each check, since ownership can arrive after Start.
        EnsureId();
    }

    private void OnDestroy()
    {
        s_posts.Remove(this);
    }

    private void Update()
    {
        // Pace out the steady per-frame link-to-post checks, but also run as soon as
        // possible for a short time after something happens - an animal being picked up or
        // downed - so its rope follows along with no visible delay.
        if (Time.time < m_nextCheck && Time.time >= m_fastUntil)
        {
            return;
        }

        // Step forward in whole intervals rather than assigning the current time, so each
        // post keeps the phase it was spread into at Start instead of collapsing back onto
        // the same frames as the others.
        while (m_nextCheck <= Time.time)
        {
            m_nextCheck += CheckInterval;
        }

        EnsureId();
        UpdateWrap();
    }

    /// <summary>
    ///     Shown only while it holds something, which is what actually tells someone who
    ///     has left an animal here to come back to it.
    /// </summary>
    private void UpdateWrap()
    {
        if (!m_wrap)
        {
            return;
        }

        // Links store the id, so without one nothing can be counted as tied here.
        var tied = Id != 0 && CountTied() > 0;
        if (m_wrap.activeSelf != tied)
        {
            m_wrap.SetActive(tied);
        }
    }

    /// <summary>
    ///     Posts are vanilla pieces, so the id needs to be created by whoever owns one of
    ///     them and only then shared - two sides each inventing their own would leave the
    ///     animals tied to a post that barely exists.
    /// </summary>
    private void EnsureId()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || Id != 0)
        {
            return;
        }

        long id;
        do
        {
            // Two 31-bit draws combined into one 64-bit id, with zero redrawn because it means
            // unassigned.
            id = ((long)s_random.Next() << 32) ^ (uint)s_random.Next();
        } while (id == 0);

        m_nview.GetZDO().Set(IdKey, id);
    }

    #region Hoverable

    public string GetHoverText()
    {
        var text = GetHoverName();
        // Without an equipped leash, or before the id exists, only the name is shown.
        if (!LocalHasLeash(Player.m_localPlayer) || Id == 0)
        {
            return text;
        }

        LocalLeash.GetLinks(s_links, true);
        if (s_links.Count > 0)
        {
            // Either something useful can be done and is offered, or the reason it cannot
            // is said.
            text += "\n" + (CountMisfits(out var reason) < s_links.Count
                ? Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $leashme_tie")
                : reason);
        }

        if (CountTied() > 0)
        {
            text += Localization.instance.Localize(
                ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                    ? "\n[<color=yellow><b>$KEY_AltKeys + $KEY_Use</b></color>] $leashme_untie"
                    : "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $leashme_untie");
        }

        return text;
    }

    public string GetHoverName()
    {
        return m_piece ? Localization.instance.Localize(m_piece.m_name) : "";
    }

    #endregion

    #region Interactable

    public float GetHoverOffset()
    {
        return 0f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only the local player with a leash equipped may act, which is what makes the cast to
        // Player below hold.
        if (hold || !LocalHasLeash(user) || Id == 0)
        {
            return false;
        }

        var player = (Player)user;
        // Speeds up the checks for a moment so the wrap and ropes catch up at once.
        m_fastUntil = Time.time + FastCheckDuration;
        if (alt)
        {
            Untie(player);
        }
        else
        {
            Tie(player);
        }

        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    #endregion

    private static bool LocalHasLeash(Humanoid user)
    {
        return user && user == Player.m_localPlayer && LeashItem.IsEquipped(user);
    }

    private int CountTied()
    {
        var id = Id;
        var count = 0;
        foreach (var link in LeashLink.All)
        {
            if (link.PostId == id)
            {
                count++;
            }
        }

        return count;
    }

    private bool Fits(LeashLink link)
    {
        return link.IsInPostReach(this) && LeashItem.IsStrongEnough(m_level, link.Tameable);
    }

    /// <summary>Why nothing new here can be tied, if that is why - and how many are short.</summary>
    private int CountMisfits(out string reason)
    {
        var tooWeak = 0;
        var tooWeakName = "";
        var tooFar = 0;
        var tooFarName = "";
        foreach (var link in s_links)
        {
            // Distance is tested first, so an animal both too far and too heavy is reported as too
            // far.
            if (!link.IsInPostReach(this))
            {
                tooFar++;
                tooFarName = link.Tameable.GetHoverName();
            }
            else if (!Fits(link))
            {
                tooWeak++;
                tooWeakName = link.Tameable.GetHoverName();
            }
        }

        // Weakness outranks distance in the message: with 1 too weak and 2 too far, only the
        // single too-weak name is shown.
        reason = tooWeak == 1
            ? Localization.instance.Localize("$leashme_post_too_weak", tooWeakName)
            : tooWeak > 1
                ? Localization.instance.Localize("$leashme_post_too_weak_many", tooWeak.ToString())
                : tooFar == 1
                    ? Localization.instance.Localize("$leashme_post_too_far", tooFarName)
                    : tooFar > 1
                        ? Localization.instance.Localize("$leashme_post_too_far_many", tooFar.ToString())
                        : "";
        return tooWeak + tooFar;
    }

    private void Tie(Player player)
    {
        var id = Id;
        var tied = CountTied();
        var noRoom = 0;

        // Refills the shared list, which the CountMisfits call below also reads.
        LocalLeash.GetLinks(s_links, true);
        foreach (var link in s_links)
        {
            if (!Fits(link))
            {
                continue;
            }

            // Animals already tied count toward the limit, so with 4 tied and 3 fitting, 1 gets
            // tied and 2 have no room.
            if (tied >= MaxAnimals)
            {
                noRoom++;
            }
            else
            {
                link.RequestTie(id);
                tied++;
            }
        }

        // Misfits are reported ahead of lack of room; the room message only appears when every
        // animal fit.
        var misfits = CountMisfits(out var reason);
        if (misfits > 0)
        {
            player.Message(MessageHud.MessageType.Center, reason);
        }
        else if (noRoom > 0)
        {
            player.Message(MessageHud.MessageType.Center,
                noRoom == 1 ? "$leashme_post_no_room" : Localization.instance.Localize("$leashme_post_no_room_many", noRoom.ToString()));
        }
    }

    private void Untie(Player player)
    {
        var id = Id;
        var limited = false;
        var tooWeak = false;
        foreach (var link in LeashLink.All)
        {
            // Only with someone who would have leashed it anyway.
            if (link.PostId != id || !LeashLink.CanLeash(link.Tameable, player))
            {
                continue;
            }

            // Untying hands the animal to the player's own leash, so that leash has to be strong
            // enough as well.
            if (!LeashItem.IsStrongEnough(player, link.Tameable))
            {
                tooWeak = true;
            }
            else if (LocalLeash.IsAtLimit(link))
            {
                limited = true;
            }
            else
            {
                LocalLeash.Leash(link, player);
            }
        }

        // Hitting the limit is reported ahead of strength when both happen.
        if (limited)
        {
            player.Message(MessageHud.MessageType.Center, "$leashme_limit");
        }
        else if (tooWeak)
        {
            player.Message(MessageHud.MessageType.Center, "$leashme_too_weak");
        }
    }
}
