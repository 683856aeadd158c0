/*
 * Carries the local player's leashed animals through portals. IsBlocked refuses the small wood
 * portal while any large creature is leashed, and OnTeleportStarted requests ownership of
 * confirmed animals. OnUpdateTeleport then moves owned animals to the destination once the
 * teleport timer passes JumpTime, and places them at the player when the teleport ends. The two
 * pending flags order those phases, and s_links is a scratch list that each step refills through
 * LocalLeash.GetLinks.
 */
using System.Collections.Generic;
using Jotunn.Utils;

namespace LeashMe
{
    internal static class LeashPortal
    {
        private const string SmallPortal = "portal_wood";
        private const float JumpTime = 2f;

        private static readonly HashSet<string> LargeCreatures = new HashSet<string> { "Lox", "Asksvin", "Moose" };
        private static readonly List<LeashLink> s_links = new List<LeashLink>();

        public static TeleportWorld CurrentPortal;
        private static bool s_transportPending;
        private static bool s_arrivalPending;

        public static bool IsBlocked(TeleportWorld portal)
        {
            if (Utils.GetPrefabName(portal.gameObject) != SmallPortal)
            {
                return false;
            }

            // Pending requests count as well, so an animal that is still being leashed also blocks
            // the small portal.
            LocalLeash.GetLinks(s_links, false);
            foreach (LeashLink link in s_links)
            {
                if (LargeCreatures.Contains(Utils.GetPrefabName(link.gameObject)))
                {
                    return true;
                }
            }
            return false;
        }

        public static void OnTeleportStarted(bool viaPortal)
        {
            s_transportPending = viaPortal;
            s_arrivalPending = false;

            if (!viaPortal)
            {
                return;
            }

            LocalLeash.GetLinks(s_links, true);
            foreach (LeashLink link in s_links)
            {
                // Ownership is requested at the start so the animals can be moved later in the
                // teleport; any not owned by then are released as lost.
                link.RequestOwnership();
            }
        }

        public static bool IsLanding(Player holder)
        {
            // True only between moving the animals and the end of the local player's teleport.
            return s_arrivalPending && holder == Player.m_localPlayer && holder.m_teleporting;
        }

        public static void OnUpdateTeleport(Player player)
        {
            if (player != Player.m_localPlayer)
            {
                return;
            }

            // The arrival step always runs on a later call than the transport step, because the
            // transport sets s_arrivalPending only while the player is still teleporting.
            if (s_arrivalPending && !player.m_teleporting)
            {
                s_arrivalPending = false;
                LocalLeash.GetLinks(s_links, true);
                foreach (LeashLink link in s_links)
                {
                    if (link.Tameable.m_nview.IsOwner())
                    {
                        link.PlaceAt(player.transform.position, player.transform.rotation);
                    }
                }
            }

            // Animals are moved only once the teleport has run for more than 2 s.
            if (!s_transportPending || !player.m_teleporting || player.m_teleportTimer <= JumpTime)
            {
                return;
            }

            s_transportPending = false;
            s_arrivalPending = true;
            LocalLeash.GetLinks(s_links, true);
            foreach (LeashLink link in s_links)
            {
                if (link.Tameable.m_nview.IsOwner())
                {
                    link.MoveTo(player.m_teleportTargetPos, player.m_teleportTargetRot);
                }
                else
                {
                    LocalLeash.ReleaseLost(link);
                }
            }
        }
    }
}
