/*
 * Harmony patches that splice the leash, pack saddle, hitching post and paw map marker into
 * vanilla game methods. Most are prefixes that let the original run by returning true, or return
 * false after writing __result. The game's own logic is bypassed only when the local player has
 * the leash equipped, the animal carries a LeashLink, or a helper's Try method reports it handled
 * the call. Interaction and hover patches route to LocalLeash, movement and dodge patches clamp
 * the player against leashed animals, the teleport patches pass the portal to LeashPortal through
 * CurrentPortal, and AI patches stop bound animals from targeting and tighten how they follow.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace LeashMe
{
    internal static class LeashPatches
    {
        /// <summary>
        /// True only for the local player with the leash equipped; a null or remote humanoid gives
        /// false, so the leash patches do not act on other players' input.
        /// </summary>
        private static bool LocalHasLeash(Humanoid user)
        {
            return user && user == Player.m_localPlayer && LeashItem.IsEquipped(user);
        }

        /// <summary>
        /// Returns null for a saddle whose tameable has no LeashLink, which lets the saddle patches
        /// fall back to vanilla behavior.
        /// </summary>
        private static Tameable GetLinkedTameable(Sadle sadle)
        {
            Tameable tameable = sadle.GetTameable();
            return tameable && tameable.GetComponent<LeashLink>() ? tameable : null;
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
        private static class TameableAwake
        {
            private static void Postfix(Tameable __instance)
            {
                // Each tameable is handed to both helpers right after vanilla Awake; the later
                // patches skip animals that end up without a LeashLink component.
                LeashLink.Attach(__instance);
                PackSaddle.Attach(__instance);
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
        private static class TameableUseItem
        {
            private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                // With an invalid network view the vanilla method runs. Otherwise, a true
                // TryUseItem means the pack saddle took the item and already set __result, so the
                // original is skipped.
                return !__instance.m_nview.IsValid() || !PackSaddle.TryUseItem(__instance, user, item, ref __result);
            }
        }

        [HarmonyPatch(typeof(Tameable), "RPC_AddSaddle")]
        private static class TameableRpcAddSaddle
        {
            private static bool Prefix(Tameable __instance)
            {
                // Vanilla saddle adding proceeds only while the pack-saddle owner read from this
                // animal's network view is 0; any other owner blocks the RPC.
                return PackSaddle.GetOwner(__instance.m_nview) == 0L;
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.CheckAccess))]
        private static class ContainerCheckAccess
        {
            private static bool Prefix(Container __instance, long playerID, ref bool __result)
            {
                // Same convention as UseItem: when TryCheckAccess returns true it has already
                // decided access and written __result.
                return !PackSaddle.TryCheckAccess(__instance, playerID, ref __result);
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        private static class TameableInteract
        {
            private static bool Prefix(Tameable __instance, Humanoid user, bool hold, ref bool __result)
            {
                LeashLink link = __instance.GetComponent<LeashLink>();
                // The vanilla interaction (petting, commanding) runs unchanged when the leash is
                // not equipped, the animal is untamed, or it has no LeashLink.
                if (!LocalHasLeash(user) || !__instance.IsTamed() || !link)
                {
                    return true;
                }

                // From here on the original is skipped, so with the leash equipped the use key
                // only leashes or unleashes. A held key does nothing, so one long press cannot
                // toggle repeatedly.
                __result = false;
                if (hold)
                {
                    return false;
                }

                Player player = (Player)user;
                // Comparing the stored holder with this player's ZDOID turns a second press on an
                // animal the player already holds into a release.
                if (LeashLink.GetHolder(__instance) == player.GetZDOID())
                {
                    LocalLeash.Release(link);
                    __result = true;
                }
                else if (LeashLink.CanLeash(__instance, player) && LeashItem.IsStrongEnough(player, __instance))
                {
                    // The limit check comes after the strength check, so the limit message appears
                    // only for animals that could otherwise be leashed.
                    if (LocalLeash.IsAtLimit(link))
                    {
                        player.Message(MessageHud.MessageType.Center, "$leashme_limit");
                        return false;
                    }

                    LocalLeash.Leash(link, player);
                    __result = true;
                }
                // Animals held by someone else, or rejected by CanLeash or the strength check,
                // fall through here with __result false and no message.
                return false;
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static class TameableHoverText
        {
            private static bool Prefix(Tameable __instance, ref string __result)
            {
                if (!LocalHasLeash(Player.m_localPlayer) || !__instance.IsTamed() || !__instance.m_nview.IsValid() || !__instance.GetComponent<LeashLink>())
                {
                    return true;
                }

                // Rebuilds the vanilla hover header, which is the name plus the tame status when a
                // character is attached, then replaces the usual command prompts with the leash
                // action.
                string text = __instance.GetName();
                if (__instance.m_character)
                {
                    text += Localization.instance.Localize(" ( $hud_tame, " + __instance.GetStatusString() + " )");
                }

                Player player = Player.m_localPlayer;
                if (LeashLink.GetHolder(__instance) == player.GetZDOID())
                {
                    text += Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $leashme_detach");
                }
                else if (LeashLink.CanLeash(__instance, player))
                {
                    // An animal the equipped leash is too weak for shows the too-weak notice
                    // instead of a key prompt.
                    text += Localization.instance.Localize(LeashItem.IsStrongEnough(player, __instance) ? "\n[<color=yellow><b>$KEY_Use</b></color>] $leashme_attach" : "\n$leashme_too_weak");
                }
                __result = text;
                return false;
            }
        }

        [HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact))]
        private static class SadleInteract
        {
            private static bool Prefix(Sadle __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
            {
                Tameable tameable = GetLinkedTameable(__instance);
                // Because && binds tighter than ||, vanilla runs for alt presses (saddle removal)
                // and when the player has no leash and the animal is not tied. Otherwise, a use on
                // the saddle is forwarded to the animal's Interact, so the leash patch above
                // handles it.
                if (!tameable || alt || !LocalHasLeash(character) && !LeashLink.IsTied(tameable.m_nview))
                {
                    return true;
                }

                __result = tameable.Interact(character, repeat, alt);
                return false;
            }
        }

        [HarmonyPatch(typeof(Sadle), nameof(Sadle.GetHoverText))]
        private static class SadleHoverText
        {
            private static bool Prefix(Sadle __instance, ref string __result)
            {
                Tameable tameable = GetLinkedTameable(__instance);
                if (!tameable)
                {
                    return true;
                }

                // Holding the leash shows the animal's patched hover text, and a tied animal
                // within use distance shows the saddle text with a pet prompt. Any other case
                // keeps vanilla.
                bool holding = LocalHasLeash(Player.m_localPlayer);
                if (!holding && !(LeashLink.IsTied(tameable.m_nview) && __instance.InUseDistance(Player.m_localPlayer)))
                {
                    return true;
                }

                string text = holding ? tameable.GetHoverText() : Localization.instance.Localize(__instance.m_hoverText + "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet");
                if (__instance.InUseDistance(Player.m_localPlayer))
                {
                    // The removal hint shows the gamepad binding when non-classic input and a
                    // gamepad are both active, and the keyboard alt-place binding otherwise.
                    text += Localization.instance.Localize(ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "\n[<color=yellow><b>$KEY_AltKeys + $KEY_Use</b></color>] $hud_saddle_remove" : "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_saddle_remove");
                }
                __result = text;
                return false;
            }
        }

        [HarmonyPatch(typeof(Tameable), "RPC_Command")]
        private static class TameableRpcCommand
        {
            private static bool Prefix(Tameable __instance, ZDOID characterID)
            {
                // Tied animals ignore follow and stay commands entirely.
                if (LeashLink.IsTied(__instance.m_nview))
                {
                    return false;
                }

                ZDOID holder = LeashLink.GetHolder(__instance);
                // An animal with no holder behaves as in vanilla. A held one accepts a command
                // only from its holder and only while it has no follow target, so the holder can
                // make it follow but cannot make it stay.
                return holder.IsNone() || holder == characterID && !__instance.m_monsterAI.GetFollowTarget();
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems))]
        private static class HumanoidHideHandItems
        {
            private static void Prefix(Humanoid __instance, bool onlyRightHand)
            {
                // All animals are released only when both hands are hidden by a hide input from
                // the player, not when the game hides hand items for other reasons.
                if (!onlyRightHand && LocalHasLeash(__instance) && IsManualHideInput(__instance))
                {
                    LocalLeash.ReleaseAll();
                }
            }

            private static bool IsManualHideInput(Humanoid player)
            {
                // A gamepad hide counts as a tap when JoyHide is released within 0.33 s of being
                // pressed, with no radial menu open, no alt modifier held and the player not in
                // place mode.
                bool tap = !Hud.InRadial() && ZInput.GetButtonUp("JoyHide") && ZInput.GetButtonLastPressedTimer("JoyHide") < 0.33f && !ZInput.GetButton("JoyAltKeys") && !player.InPlaceMode();
                // On a non-default gamepad layout only that tap counts; otherwise a keyboard Hide
                // press also counts.
                if (ZInput.InputLayout != InputLayout.Default && ZInput.IsGamepadActive())
                {
                    return tap;
                }
                return ZInput.GetButtonDown("Hide") || tap;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetCurrentBlocker))]
        private static class HumanoidCurrentBlocker
        {
            private static bool Prefix(Humanoid __instance, ref ItemDrop.ItemData __result)
            {
                if (!LeashItem.IsEquipped(__instance))
                {
                    return true;
                }

                // With the leash equipped, the current weapon is reported as the blocker, so the
                // leash itself is not used to block.
                __result = __instance.GetCurrentWeapon();
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "SetupAnimationState")]
        private static class HumanoidSetupAnimationState
        {
            private static bool Prefix(Humanoid __instance)
            {
                if (!LeashItem.IsEquipped(__instance))
                {
                    return true;
                }

                // The animation follows the right-hand item, or the unarmed weapon when the right
                // hand is empty, and ignores the leash. If both are missing, the state is left as
                // it was and the original is still skipped.
                ItemDrop.ItemData item = __instance.m_rightItem ?? (__instance.m_unarmedWeapon ? __instance.m_unarmedWeapon.m_itemData : null);
                if (item != null)
                {
                    __instance.SetAnimationState(item.m_shared.m_animationState);
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class PlayerSetControls
        {
            private static Player s_player;
            private static Vector3 s_unlimited;

            private static void Prefix(Player __instance)
            {
                // When the previous call clamped this player, the raw direction saved then is put
                // back before the original runs. Anything in SetControls that reads m_moveDir
                // therefore starts from the player's input rather than last frame's clamped value.
                if (__instance == s_player)
                {
                    __instance.m_moveDir = s_unlimited;
                }
            }

            private static void Postfix(Player __instance)
            {
                Vector3 dir = __instance.m_moveDir;
                Vector3 limited = LocalLeash.LimitMove(__instance, dir);
                // s_player is set only when clamping changed the direction, which confines the
                // restore in the prefix to that case.
                s_player = limited != dir ? __instance : null;
                s_unlimited = dir;
                __instance.m_moveDir = limited;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Dodge))]
        private static class PlayerDodge
        {
            private static bool Prefix(Player __instance, ref Vector3 dodgeDir)
            {
                Vector3 limited = LocalLeash.LimitMove(__instance, dodgeDir);
                if (limited == dodgeDir)
                {
                    return true;
                }

                // A clamped direction shorter than 0.1 (squared length under 0.01) cancels the
                // dodge. A longer one is rescaled to unit length, so the dodge runs along the
                // allowed direction.
                if (limited.sqrMagnitude < 0.01f)
                {
                    return false;
                }

                dodgeDir = limited.normalized;
                return true;
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
        private static class TeleportWorldTeleport
        {
            private static void Prefix(TeleportWorld __instance)
            {
                LeashPortal.CurrentPortal = __instance;
            }

            private static void Finalizer()
            {
                // A Harmony finalizer runs even if Teleport throws, so CurrentPortal does not stay
                // set after the portal call ends.
                LeashPortal.CurrentPortal = null;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
        private static class PlayerTeleportTo
        {
            private static bool Prefix(Player __instance, ref bool __result)
            {
                TeleportWorld portal = LeashPortal.CurrentPortal;
                // Only the local player entering a portal while not already teleporting is
                // checked; every other teleport runs unchanged.
                if (!portal || __instance != Player.m_localPlayer || __instance.IsTeleporting() || !LeashPortal.IsBlocked(portal))
                {
                    return true;
                }

                __instance.Message(MessageHud.MessageType.Center, "$leashme_portal_too_big");
                __result = false;
                return false;
            }

            private static void Postfix(Player __instance, bool __result)
            {
                if (__result && __instance == Player.m_localPlayer)
                {
                    // CurrentPortal converts to bool through Unity's object test, so a teleport
                    // made outside a portal call starts with false and carries no animals.
                    LeashPortal.OnTeleportStarted(LeashPortal.CurrentPortal);
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
        private static class PlayerUpdateTeleport
        {
            private static void Postfix(Player __instance)
            {
                // Runs for every player; LeashPortal ignores all but the local one.
                LeashPortal.OnUpdateTeleport(__instance);
            }
        }

        [HarmonyPatch(typeof(ArmorStand), nameof(ArmorStand.CanAttach))]
        private static class ArmorStandCanAttach
        {
            private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
            {
                // Neither the leash nor the pack saddle can be placed on an armor stand.
                if (!LeashItem.IsLeash(item) && !PackSaddleItem.IsPackSaddle(item))
                {
                    return true;
                }

                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.CanAttach))]
        private static class ItemStandCanAttach
        {
            private static bool Prefix(ItemStand __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // The pack saddle is refused only on stands that IsWallStand matches; other items
                // and other stands follow vanilla rules.
                if (!PackSaddleItem.IsPackSaddle(item) || !LeashItem.IsWallStand(__instance))
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemStand), "SetVisualItem")]
        private static class ItemStandSetVisualItem
        {
            private static void Prefix(ItemStand __instance, out GameObject __state)
            {
                // The visual object before the call reaches the postfix through __state, so
                // OnStandVisual runs only when SetVisualItem actually swapped the model.
                __state = __instance.m_visualItem;
            }

            private static void Postfix(ItemStand __instance, int itemHash, GameObject __state)
            {
                if (__instance.m_visualItem != __state)
                {
                    LeashItem.OnStandVisual(__instance, itemHash);
                }
            }
        }

        [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
        private static class RequirementGetAmount
        {
            private static bool Prefix(Piece.Requirement __instance, int qualityLevel, ref int __result)
            {
                // When TryGetAmount returns true it has already written the amount, and the
                // vanilla calculation is skipped.
                return !LeashItem.TryGetAmount(__instance, qualityLevel, out __result);
            }
        }

        [HarmonyPatch(typeof(Minimap), "Start")]
        private static class MinimapStart
        {
            private static void Postfix(Minimap __instance)
            {
                // The paw pin type is registered once the minimap has started, and the player
                // marker order is applied in the same step.
                PawMarker.Register(__instance);
                PlayerMarkerOrder.Apply(__instance);
            }
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetSprite))]
        private static class MinimapGetSprite
        {
            private static bool Prefix(Minimap.PinType type, ref Sprite __result)
            {
                // Only the paw pin type is served here; every other type uses the vanilla sprite
                // lookup.
                if (type != PawMarker.PawType)
                {
                    return true;
                }

                __result = PawMarker.GetIcon();
                return false;
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static class MonsterAIUpdateTarget
        {
            private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
            {
                ClearTarget(__instance, ref canHearTarget, ref canSeeTarget);
            }

            private static void ClearTarget(MonsterAI ai, ref bool canHearTarget, ref bool canSeeTarget)
            {
                // For bound animals, this runs after vanilla targeting. It drops both targets,
                // resets the attack timer and clears the hear and see flags, so these animals do
                // not acquire or chase enemies.
                if (!LeashLink.IsBound(ai.m_nview))
                {
                    return;
                }

                ai.m_targetCreature = null;
                ai.m_targetStatic = null;
                ai.m_timeSinceAttacking = 0f;
                canHearTarget = false;
                canSeeTarget = false;
            }
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Follow))]
        private static class BaseAIFollow
        {
            // Replaces the follow base's fixed 3m stop and 10m run distance.
            private const float VanillaStopDistance = 3f;
            private const float VanillaRunDistance = 10f;
            /// <summary>
            /// A bound animal starts running once it is more than 3 m beyond its stop distance,
            /// with the run distance capped at the vanilla 10 m.
            /// </summary>
            private const float RunMargin = 3f;

            private static bool Prefix(BaseAI __instance, GameObject go, float dt)
            {
                return Limit(__instance, go, dt);
            }

            private static bool Limit(BaseAI ai, GameObject go, float dt)
            {
                if (!LeashLink.IsBound(ai.m_nview))
                {
                    return true;
                }

                // The stop distance grows with the creature's radius. For radius 2 it is 5 m and
                // the run distance is min(10, 5 + 3) = 8 m, so the animal runs at 9 m, walks at 6
                // m and stops inside 5 m.
                float stopDist = VanillaStopDistance + ai.m_character.GetRadius();
                float dist = Vector3.Distance(go.transform.position, ai.transform.position);
                if (dist < stopDist)
                {
                    ai.StopMoving();
                    return false;
                }

                // Bound animals that are not leashed only get the tighter stop distance and
                // otherwise follow as in vanilla.
                if (!LeashLink.IsLeashed(ai.m_nview))
                {
                    return true;
                }

                float runDist = Mathf.Min(VanillaRunDistance, stopDist + RunMargin);
                ai.MoveTo(dt, go.transform.position, 0f, dist > runDist);
                return false;
            }
        }
    }
}
