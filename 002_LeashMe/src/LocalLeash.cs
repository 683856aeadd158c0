/*
 * Tracks the animals the local player has asked to leash, up to five at a time. Each Handle pairs
 * a LeashLink with its request time and whether the network holder has come back as this player.
 * Update, called every frame from the plugin, confirms, times out or drops handles by comparing
 * LeashLink.GetHolder with the player's ZDOID. Leash, Release and Adopt change the list, GetLinks
 * exposes it to LeashPortal, and LimitMove uses confirmed links to keep the player from walking
 * away from them.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace LeashMe
{
    internal static class LocalLeash
    {
        private const int MaxLinks = 5;
        private const float PendingTimeout = 5f;
        private const float SoftLimit = 12f;
        private const float LostMessageSeconds = 4f;

        private class Handle
        {
            public LeashLink Link;
            public float RequestedAt;
            public bool Confirmed;
        }

        private static readonly List<Handle> s_handles = new List<Handle>();
        private static readonly List<Vector3> s_aways = new List<Vector3>();

        /// <summary>
        /// Starting at float.MinValue makes the first loss begin a new count of 1.
        /// </summary>
        private static float s_lostAt = float.MinValue;
        private static int s_lostCount;

        public static bool IsAtLimit(LeashLink link)
        {
            // An animal already in the list is never refused, so re-leashing a pending one still
            // works at five. Pending handles count toward the five just like confirmed ones.
            return Find(link) == null && s_handles.Count >= MaxLinks;
        }

        public static Vector3 LimitMove(Player player, Vector3 dir)
        {
            if (player != Player.m_localPlayer)
            {
                return dir;
            }

            s_aways.Clear();
            foreach (Handle handle in s_handles)
            {
                if (!handle.Confirmed || !handle.Link)
                {
                    continue;
                }
                Vector3 away = player.transform.position - handle.Link.transform.position;
                // Only animals 12 m or more away constrain movement. Each away vector points from
                // the animal toward the player and has its height dropped, so the constraint works
                // in the horizontal plane.
                if (away.magnitude >= SoftLimit)
                {
                    away.y = 0f;
                    s_aways.Add(away.normalized);
                }
            }
            // A direction is allowed when it has no positive component along any away vector,
            // meaning it does not take the player further from any stretched leash.
            if (s_aways.Count == 0 || IsAllowed(dir, s_aways))
            {
                return dir;
            }

            Vector3 best = Vector3.zero;
            foreach (Vector3 away in s_aways)
            {
                // Each candidate removes the component along one away vector: dir (1,0,1) with
                // away (1,0,0) gives (0,0,1), which is allowed, while dir (1,0,0) gives zero. The
                // longest candidate that satisfies every constraint wins, and zero is returned
                // when none does.
                Vector3 alternative = dir - away * Vector3.Dot(dir, away);
                if (alternative.sqrMagnitude > best.sqrMagnitude && IsAllowed(alternative, s_aways))
                {
                    best = alternative;
                }
            }
            return best;
        }

        private static bool IsAllowed(Vector3 dir, List<Vector3> aways)
        {
            foreach (Vector3 away in aways)
            {
                // The 0.001 tolerance lets projected directions with rounding error pass.
                if (Vector3.Dot(dir, away) > 0.001f)
                {
                    return false;
                }
            }
            return true;
        }

        public static void Leash(LeashLink link, Player player)
        {
            Handle handle = Find(link);
            if (handle == null)
            {
                handle = new Handle { Link = link };
                s_handles.Add(handle);
            }
            handle.RequestedAt = Time.time;
            // Leashing again resets the timer and the confirmation; the handle becomes confirmed
            // only when Update sees this player as the holder.
            handle.Confirmed = false;
            link.RequestLeash(player);
        }

        public static void Release(LeashLink link)
        {
            link.RequestRelease();
            Handle handle = Find(link);
            if (handle != null)
            {
                // The sound plays only for an animal that was actually held; cancelling a pending
                // request is silent.
                if (handle.Confirmed)
                {
                    PlaySound(Player.m_localPlayer);
                }
                s_handles.Remove(handle);
            }
        }

        public static void ReleaseAll()
        {
            // Walks backwards because Release removes the current entry from s_handles. Entries
            // whose link object is gone are dropped without sending a request.
            for (int i = s_handles.Count - 1; i >= 0; i--)
            {
                LeashLink link = s_handles[i].Link;
                if (link)
                {
                    Release(link);
                }
                else
                {
                    s_handles.RemoveAt(i);
                }
            }
        }

        public static void ReleaseLost(LeashLink link)
        {
            Release(link);
            if (Player.m_localPlayer)
            {
                ShowLost(Player.m_localPlayer, link.Tameable.GetHoverName());
            }
        }

        // Confirmed-only excludes links whose request has not come back yet.
        public static void GetLinks(List<LeashLink> result, bool confirmedOnly)
        {
            result.Clear();
            foreach (Handle handle in s_handles)
            {
                if (handle.Link && handle.Link.Tameable.m_nview.IsValid())
                {
                    if (handle.Confirmed || !confirmedOnly)
                    {
                        result.Add(handle.Link);
                    }
                }
            }
        }

        public static void Adopt(LeashLink link)
        {
            Player player = Player.m_localPlayer;
            if (!player || Find(link) != null || LeashLink.GetHolder(link.Tameable) != player.GetZDOID())
            {
                return;
            }

            // Stale handles are pruned first. The adopted link goes in already confirmed, since
            // its holder is already this player.
            s_handles.RemoveAll(h => !h.Link || !h.Link.Tameable.m_nview.IsValid());
            s_handles.Add(new Handle { Link = link, RequestedAt = Time.time, Confirmed = true });
        }

        private static Handle Find(LeashLink link)
        {
            foreach (Handle handle in s_handles)
            {
                if (handle.Link == link)
                {
                    return handle;
                }
            }
            return null;
        }

        private static void ShowLost(Player player, string name)
        {
            // Losses within 4 s of the previous one add up. Three animals lost 1 s apart show the
            // count message with 3, while a single loss after a 5 s gap shows the animal's name.
            s_lostCount = Time.time - s_lostAt > LostMessageSeconds ? 1 : s_lostCount + 1;
            s_lostAt = Time.time;

            string text = s_lostCount == 1
                ? Localization.instance.Localize("$leashme_lost", name)
                : Localization.instance.Localize("$leashme_lost_many", s_lostCount.ToString());
            player.Message(MessageHud.MessageType.Center, text);
        }

        private static void PlaySound(Player player)
        {
            if (player)
            {
                player.m_pickupEffects.Create(player.transform.position, Quaternion.identity, null, 1f, -1, player.GetZDOID());
            }
        }

        public static void Update()
        {
            if (s_handles.Count == 0)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (!player)
            {
                // Without a local player, the list is emptied without sending any release
                // requests.
                s_handles.Clear();
                return;
            }

            bool anyConfirmed = false;
            for (int i = s_handles.Count - 1; i >= 0; i--)
            {
                Handle handle = s_handles[i];
                if (!handle.Link || !handle.Link.Tameable.m_nview.IsValid())
                {
                    s_handles.RemoveAt(i);
                    continue;
                }

                if (LeashLink.GetHolder(handle.Link.Tameable) == player.GetZDOID())
                {
                    if (!handle.Confirmed)
                    {
                        handle.Confirmed = true;
                        PlaySound(player);
                    }
                    anyConfirmed = true;
                }
                else if (handle.Confirmed)
                {
                    s_handles.RemoveAt(i);
                    // A confirmed animal that is no longer held gets the lost message unless it is
                    // tied; either way the sound plays.
                    if (!LeashLink.IsTied(handle.Link.Tameable.m_nview))
                    {
                        ShowLost(player, handle.Link.Tameable.GetHoverName());
                    }
                    PlaySound(player);
                }
                else if (Time.time - handle.RequestedAt > PendingTimeout)
                {
                    // A request not confirmed within 5 s is withdrawn, and Release also removes
                    // its handle. Because the loop runs backwards, removing index i does not skip
                    // entries.
                    Release(handle.Link);
                }
            }

            if (!anyConfirmed)
            {
                return;
            }

            // These checks run only while at least one animal is confirmed. If the leash is no
            // longer held or the player is dead, everything is released. A leash that is held but
            // not equipped is shown again once the player is not swimming, attached, crafting,
            // attacking or dodging and is taking input.
            if (!LeashItem.IsHeld(player) || player.IsDead())
            {
                ReleaseAll();
            }
            else if (!LeashItem.IsEquipped(player) && IsAutoHideOver(player))
            {
                player.ShowHandItems(false, true);
            }
        }

        private static bool IsAutoHideOver(Player player)
        {
            return !player.IsSwimming() && !player.IsAttached() && !player.GetCurrentCraftingStation() && player.TakeInput() && !player.InAttack() && !player.InDodge();
        }
    }
}
