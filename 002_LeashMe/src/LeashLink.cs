/*
 * Keeps a tamed creature's leash state in its ZDO: the holding player's id, or a hitching post id
 * together with the post position. Other clients change that state only through RPCs, which the
 * ZDO owner applies after checking the sender against the requested or current holder. Once a
 * second, the owner keeps a tied creature following its post and releases it when it is out of
 * reach. A held creature is released at once beyond the hard limit, and after a grace period while
 * its holder is dead, not loaded, or not holding a leash. All live links are listed in a static
 * list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LeashMe;

/// <summary>
///     Links a tamed creature to the player holding its leash or to a hitching post. The link
///     is stored on the creature's ZDO, and the creature's owner releases it when the holder
///     gets too far away or stops holding the leash.
/// </summary>
internal class LeashLink : MonoBehaviour
{
    private const string RpcLeash = "LeashMe_Leash";
    private const string RpcRelease = "LeashMe_Release";
    private const string RpcRequestOwnership = "LeashMe_RequestOwnership";
    private const string RpcTie = "LeashMe_Tie";
    /// <summary>
    /// Distance in metres before a held creature is released. It is also the post reach for every
    /// creature, the Lox included.
    /// </summary>
    private const float HardLimit = 18;
    private const string SpiritCallerSuffix = "_spiritcaller";
    private const float LoxHardLimit = 30;
    private const float CheckInterval = 1;
    /// <summary>
    /// Seconds an invalid holder or a missing loaded post is tolerated before release.
    /// </summary>
    private const float GraceSeconds = 3;
    private const float MaxDropInFront = 2;

    /// <summary>
    /// A holder ZDOID is stored under a pair of hash keys, so this is a pair rather than a single
    /// int.
    /// </summary>
    private static readonly KeyValuePair<int, int> HolderKey = ZDO.GetHashZDOID("LeashMe_holder");
    private static readonly int PostKey = "LeashMe_post".GetStableHashCode();
    private static readonly int PostPosKey = "LeashMe_postPos".GetStableHashCode();

    /// <summary>
    /// Filled in Init and emptied in OnDestroy.
    /// </summary>
    private static readonly List<LeashLink> s_links = [];

    private Tameable m_tameable;
    private float m_hardLimit;
    private float m_invalidSince = -1;
    private float m_nextCheck;

    public Tameable Tameable => m_tameable;

    public long PostId => GetPost(m_tameable.m_nview);

    public static IReadOnlyList<LeashLink> All => s_links;

    public static bool IsSpiritCaller(GameObject go)
    {
        return Utils.GetPrefabName(go).EndsWith(SpiritCallerSuffix);
    }

    public static void Attach(Tameable tameable)
    {
        // Skips views without a ZDO, creatures that already have a link, and spirit caller
        // prefabs.
        if (!tameable.m_nview.IsValid() || tameable.GetComponent<LeashLink>() ||
            IsSpiritCaller(tameable.gameObject))
        {
            return;
        }

        LeashLink link = tameable.gameObject.AddComponent<LeashLink>();
        link.Init(tameable);
        LeashLine.Attach(tameable);
        // Passes the new link to LocalLeash.Adopt.
        LocalLeash.Adopt(link);
    }

    public static ZDOID GetHolder(Tameable tameable)
    {
        return !tameable.m_nview.IsValid() ? ZDOID.None : tameable.m_nview.GetZDO().GetZDOID(HolderKey);
    }

    /// <summary>Whether a player holds the creature's leash.</summary>
    public static bool IsLeashed(ZNetView nview)
    {
        return nview.IsValid() && !nview.GetZDO().GetZDOID(HolderKey).IsNone();
    }

    public static long GetPost(ZNetView nview)
    {
        return nview.IsValid() ? nview.GetZDO().GetLong(PostKey) : 0;
    }

    public static bool IsTied(ZNetView nview)
    {
        return GetPost(nview) != 0;
    }

    /// <summary>Held by a player's leash or tied to a post.</summary>
    public static bool IsBound(ZNetView nview)
    {
        return IsLeashed(nview) || IsTied(nview);
    }

    public static bool CanLeash(Tameable tameable, Player player)
    {
        // A tied creature has no holder, so it can be leashed again; a creature already held by
        // someone cannot.
        if (!tameable.IsTamed() || !tameable.m_monsterAI || !GetHolder(tameable).IsNone())
        {
            return false;
        }

        string follow = tameable.m_nview.GetZDO().GetString(ZDOVars.s_follow);
        // A creature following another player by name cannot be taken; an empty follow value or
        // the player's own name allows it.
        return follow.Length == 0 || follow == player.GetPlayerName();
    }

    public void RequestLeash(Player player)
    {
        // The RPCs below are handled in the RPC_ methods, each of which ignores calls unless this
        // client owns the ZDO.
        m_tameable.m_nview.InvokeRPC(RpcLeash, player.GetZDOID());
    }

    public void RequestRelease()
    {
        m_tameable.m_nview.InvokeRPC(RpcRelease);
    }

    public void RequestOwnership()
    {
        m_tameable.m_nview.InvokeRPC(RpcRequestOwnership);
    }

    public void RequestTie(long postId)
    {
        m_tameable.m_nview.InvokeRPC(RpcTie, postId);
    }

    public bool IsInPostReach(HitchingPost post)
    {
        // Always uses HardLimit, not the per-creature m_hardLimit.
        return Vector3.Distance(post.transform.position, transform.position) <= HardLimit;
    }

    /// <summary>
    ///     Removes the creature from the local scene and moves its ZDO in front of the target
    ///     position, so it spawns there. The caller owns the ZDO.
    /// </summary>
    public void MoveTo(Vector3 targetPos, Quaternion targetRot)
    {
        ZNetView nview = m_tameable.m_nview;
        ZDO zdo = nview.GetZDO();
        // The exit point is computed first because it reads the character's radius, which is gone
        // once the object is destroyed.
        Vector3 exit = GetExitPosition(targetPos, targetRot);
        nview.ResetZDO();
        Destroy(gameObject);

        // Drops the ZDO from the scene's instance map, then moves it, so the creature is recreated
        // at the exit point.
        ZNetScene.instance.m_instances.Remove(zdo);
        zdo.SetPosition(exit);
        zdo.SetRotation(targetRot);
    }

    /// <summary>
    ///     Puts the creature in front of the holder, or just above the holder when there is no
    ///     floor in front or it lies too far below.
    /// </summary>
    public void PlaceAt(Vector3 holderPos, Quaternion holderRot)
    {
        Vector3 position = GetExitPosition(holderPos, holderRot);
        // For example, with the holder at y = 10, a floor at 7.5 lies below 8 and the creature is
        // put 1 m above the holder instead.
        if (!ZoneSystem.instance.FindFloor(position, out float floor) || floor < holderPos.y - MaxDropInFront)
        {
            position = holderPos + Vector3.up;
        }

        transform.SetPositionAndRotation(position, holderRot);
        Rigidbody body = m_tameable.m_character ? m_tameable.m_character.m_body : null;
        if (body)
        {
            // The rigidbody is moved and its velocity cleared too, so physics neither pulls it
            // back nor carries its old motion.
            body.position = position;
            body.linearVelocity = Vector3.zero;
        }
    }

    private Vector3 GetExitPosition(Vector3 pos, Quaternion rot)
    {
        float radius = m_tameable.m_character ? m_tameable.m_character.GetRadius() : 0;
        // For example, a radius of 0.5 puts the exit 1.5 m ahead along the rotation and 1 m up.
        return pos + rot * Vector3.forward * (1 + radius) + Vector3.up;
    }

    private void Init(Tameable tameable)
    {
        m_tameable = tameable;
        // A Lox gets 30 m; every other creature gets 18 m.
        m_hardLimit = Utils.GetPrefabName(gameObject) == "Lox" ? LoxHardLimit : HardLimit;
        m_tameable.m_nview.Register<ZDOID>(RpcLeash, RPC_Leash);
        m_tameable.m_nview.Register(RpcRelease, RPC_Release);
        m_tameable.m_nview.Register(RpcRequestOwnership, RPC_RequestOwnership);
        m_tameable.m_nview.Register<long>(RpcTie, RPC_Tie);
        s_links.Add(this);
    }

    private void OnDestroy()
    {
        s_links.Remove(this);
    }

    private void RPC_Leash(long sender, ZDOID holder)
    {
        // The holder's user id must match the sender, so a client can only leash a creature to its
        // own player.
        if (!m_tameable.m_nview.IsOwner() || holder.UserID != sender)
        {
            return;
        }

        // The holder must be instantiated on the owner's client, and CanLeash is checked again
        // here because the state may have changed since the request.
        Player player = FindPlayer(holder);
        if (!player || !CanLeash(m_tameable, player))
        {
            return;
        }

        ZDO zdo = m_tameable.m_nview.GetZDO();
        if (IsTied(m_tameable.m_nview))
        {
            // Leashing a tied creature unties it and drops the post as its follow target.
            zdo.Set(PostKey, 0L);
            m_tameable.m_monsterAI.SetFollowTarget(null);
        }

        zdo.Set(HolderKey, holder);
        // Follow the holder if the tame was not already following someone.
        if (m_tameable.m_nview.GetZDO().GetString(ZDOVars.s_follow).Length == 0)
        {
            // Issues the follow command only when the creature was not following anyone, so an
            // existing follow is kept.
            m_tameable.Command(player, false);
        }
    }

    private void RPC_Release(long sender)
    {
        if (m_tameable.m_nview.IsOwner() && GetHolder(m_tameable).UserID == sender)
        {
            // Only the current holder's client can release.
            Release();
        }
    }

    private void RPC_Tie(long sender, long postId)
    {
        ZDOID holder = GetHolder(m_tameable);
        if (!m_tameable.m_nview.IsOwner() || holder.IsNone() || holder.UserID != sender ||
            !m_tameable.m_monsterAI)
        {
            return;
        }

        HitchingPost post = HitchingPost.Find(postId);
        if (!post || !IsInPostReach(post))
        {
            return;
        }

        ZDO zdo = m_tameable.m_nview.GetZDO();
        // The holder hands the creature to the post: the holder and follow values are cleared, and
        // the post becomes both the follow target and the patrol point. The saved post position
        // lets CheckPost judge distance while the post is not loaded.
        zdo.Set(HolderKey, ZDOID.None);
        zdo.Set(PostKey, postId);
        zdo.Set(PostPosKey, post.transform.position);
        zdo.Set(ZDOVars.s_follow, "");
        m_tameable.m_monsterAI.SetFollowTarget(post.gameObject);
        m_tameable.m_monsterAI.SetPatrolPoint(post.transform.position);
        m_invalidSince = -1;
    }

    private void RPC_RequestOwnership(long sender)
    {
        if (m_tameable.m_nview.IsOwner() && GetHolder(m_tameable).UserID == sender)
        {
            // Hands ZDO ownership to the holder's client, which then runs the checks in Update.
            m_tameable.m_nview.GetZDO().SetOwner(sender);
        }
    }

    private void Release()
    {
        ZDO zdo = m_tameable.m_nview.GetZDO();
        zdo.Set(HolderKey, ZDOID.None);
        zdo.Set(PostKey, 0L);
        // Assumes a MonsterAI; every path that sets a holder or post requires one.
        m_tameable.m_monsterAI.SetFollowTarget(null);
        m_tameable.m_monsterAI.SetPatrolPoint();
        zdo.Set(ZDOVars.s_follow, "");
        m_invalidSince = -1;
    }

    private void Update()
    {
        // Only the owner checks, at most once per CheckInterval.
        if (Time.time < m_nextCheck || !m_tameable.m_nview.IsValid() || !m_tameable.m_nview.IsOwner())
        {
            return;
        }

        m_nextCheck = Time.time + CheckInterval;
        long post = GetPost(m_tameable.m_nview);
        if (post != 0)
        {
            CheckPost(post);
            return;
        }

        // No longer tied: stop following the post.
        GameObject target = m_tameable.m_monsterAI ? m_tameable.m_monsterAI.GetFollowTarget() : null;
        // Clears a leftover post follow target once the tie is gone.
        if (target && target.GetComponent<HitchingPost>())
        {
            m_tameable.m_monsterAI.SetFollowTarget(null);
        }

        ZDOID holder = GetHolder(m_tameable);
        Player player = holder.IsNone() ? null : FindPlayer(holder);
        // The hard limit is skipped while LeashPortal reports the holder as landing. For example,
        // a wolf 20 m from its holder is released, but a Lox at 20 m is kept.
        if (player && !LeashPortal.IsLanding(player) &&
            Vector3.Distance(player.transform.position, transform.position) > m_hardLimit)
        {
            // Holder too far away: drop the leash at once.
            Release();
            return;
        }

        // A holder that is not loaded here fails IsHolderValid, which starts the grace period
        // rather than causing an immediate release.
        if (holder.IsNone() || IsHolderValid(player))
        {
            m_invalidSince = -1;
            return;
        }

        ReleaseAfterGrace();
    }

    /// <summary>
    ///     Keeps a tied creature at its post. A loaded post out of reach releases it at once;
    ///     while the post's area is not loaded, the creature is released only when it is too far
    ///     from the saved post position; a post missing from a loaded area releases it after the
    ///     grace time.
    /// </summary>
    private void CheckPost(long postId)
    {
        // Falls back to the creature's own position when no post position is saved.
        Vector3 postPos = m_tameable.m_nview.GetZDO().GetVec3(PostPosKey, transform.position);
        HitchingPost post = HitchingPost.Find(postId);
        if (post)
        {
            if (!IsInPostReach(post))
            {
                Release();
                return;
            }

            if (m_tameable.m_monsterAI && m_tameable.m_monsterAI.GetFollowTarget() != post.gameObject)
            {
                m_tameable.m_monsterAI.SetFollowTarget(post.gameObject);
            }

            m_invalidSince = -1;
            return;
        }

        if (!ZNetScene.instance.IsAreaReady(postPos))
        {
            // For example, a random move range of 10 means release only beyond 18 + 20 = 38 m from
            // the saved post.
            float allowRange = m_tameable.m_monsterAI ? 2 * m_tameable.m_monsterAI.m_randomMoveRange : 0;
            if (Vector3.Distance(postPos, transform.position) > HardLimit + allowRange)
            {
                Release();
                return;
            }

            m_invalidSince = -1;
            return;
        }

        ReleaseAfterGrace();
    }

    private void ReleaseAfterGrace()
    {
        if (m_invalidSince < 0)
        {
            // The first invalid check only starts the timer. With one-second checks, a release
            // comes on the fourth consecutive invalid check, 3 s after the first.
            m_invalidSince = Time.time;
            return;
        }

        if (Time.time - m_invalidSince >= GraceSeconds)
        {
            Release();
        }
    }

    private static bool IsHolderValid(Player player)
    {
        // Reads the player's ZDO, so the check also covers remote players.
        return player && !player.IsDead() && LeashItem.IsHeld(player.m_nview.GetZDO());
    }

    private static Player FindPlayer(ZDOID id)
    {
        // Returns null when the id has no instance in this client's scene.
        GameObject instance = ZNetScene.instance.FindInstance(id);
        return instance ? instance.GetComponent<Player>() : null;
    }
}
