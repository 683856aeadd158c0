using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace LeashMe.Nursery;

/// <summary>
/// Moves tamed young animals to nursery stations of their own kind. An animal requests a
/// place, roams around the station while its lease is confirmed and renewed, and drops it
/// when the station is gone or the lease is lost.
/// </summary>
[HarmonyPatch]
internal static class NurseryAnimals
{
    private const float SearchSeconds = 2f;
    private const float NoPathSeconds = 10f;
    private const float WayCheckSeconds = 10f;
    private const float SearchAfterDropSeconds = 0.5f;
    private const float RetrySeconds = 30f;
    private const float RequestTimeoutSeconds = 20f;
    private const float RenewSeconds = 10f;
    private const float PauseCheckSeconds = 30f;
    private const float RememberFirstSeconds = 1f;
    private const float RememberMinSeconds = 2f;
    private const float RememberMaxSeconds = 5f;
    private const float RememberGiveUpSeconds = 60f;
    private const float NoWayMinSeconds = 5f;
    private const float NoWayMaxSeconds = 60f;
    private const int PathChecksPerSearch = 2;
    private const float MaxCenterShift = 4f;
    private const float EdgeMargin = 0.3f;
    private const float MinCutLength = 1.5f;
    private const float GapMargin = 0.5f;
    private const float PickRetryMinSeconds = 0.5f;
    private const float PickRetryMaxSeconds = 1.5f;

    public static void ReleaseAll()
    {
        // Drops every held or requested lease; the animal's remembered membership stays.
        foreach (BaseAI animal in BaseAI.m_instances)
        {
            if (!animal) continue;
            if (!s_states.TryGetValue(animal, out State state)) continue;
            if (state.Phase != Phase.Free) Drop(animal, state);
        }
    }

    // -------- the animal's move --------

    /// <summary>
    /// Keeps the lease of a tamed young animal running; an animal that is no longer tamed or
    /// whose AI did not run drops its lease.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
    [HarmonyPostfix]
    private static void UpdateAIPostfix(BaseAI __instance, float dt, bool __result)
    {
        // Without any station, no state is created and nothing runs.
        if (NurseryStation.All.Count == 0) return;

        // Every animal gets a state once; Species is null for those that are not young of a known
        // kind, which then stay out.
        State state = s_states.GetValue(__instance, Create);
        if (state.Species == null) return;

        // A false result means the game's AI did not run this frame.
        if (!__result || !__instance.m_character.IsTamed())
        {
            if (state.Phase != Phase.Free) Drop(__instance, state);
            // Cleared, so that if the animal is tamed again, a lease it still holds is taken over
            // once more.
            state.Owned = false;
            return;
        }

        // Taken over once: a lease the animal already holds is picked up again.
        if (!state.Owned)
        {
            state.Owned = true;
            TakeOver(__instance, state);
        }

        Maintain(__instance, state, dt);
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IdleMovement))]
    [HarmonyPrefix]
    private static bool IdleMovementPrefix(BaseAI __instance, float dt)
    {
        if (NurseryStation.All.Count == 0) return true;
        if (!s_states.TryGetValue(__instance, out State state)) return true;
        if (state.Species == null || !state.Owned) return true;

        switch (state.Phase)
        {
            case Phase.Free:
                // Free animals search and keep the game's own idle movement.
                TickFree(__instance, state, dt);
                return true;
            case Phase.Requested:
                // Waiting for the answer keeps the game's own idle movement.
                return true;
            // Confirmed animals replace the game's idle movement with their own.
            default:
                Move(__instance, state, dt);
                return false;
        }
    }

    // -------- hover (live updates) --------

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    [HarmonyPostfix]
    private static void TameableHoverPostfix(Tameable __instance) { ShowStationConnection(__instance.m_nview); }

    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
    [HarmonyPostfix]
    private static void CharacterHoverPostfix(Character __instance)
    {
        // Tameable animals are already covered by the Tameable hover postfix, so this avoids
        // showing the connection twice.
        if (!__instance.GetComponent<Tameable>()) ShowStationConnection(__instance.m_nview);
    }

    private static void ShowStationConnection(ZNetView nview)
    {
        if (NurseryStation.All.Count == 0 || !nview || !nview.IsValid()) return;
        ZDOID id = nview.GetZDO().m_uid;
        NurseryStation station = NurseryStation.Of(id);
        if (station) station.ShowConnection(id);
    }

    // -------- per-animal state --------

    /// <summary>One state per animal; a ConditionalWeakTable holds it without keeping the animal alive.</summary>
    private static readonly ConditionalWeakTable<BaseAI, State> s_states = new();

    /// <summary>
    /// A shared scratch list, so that expiry can remove entries without allocating on each call.
    /// </summary>
    private static readonly List<NurseryStation> s_expired = new();

    private static State Create(BaseAI ai) => new()
    {
        Species = NurseryFood.FindYoung(ai.gameObject),
        SearchTimer = UnityEngine.Random.Range(0f, SearchSeconds),
        RememberTimer = UnityEngine.Random.Range(0f, RememberFirstSeconds)
    };

    /// <summary>A lease runs on: retried until answered, renewed while held, and dropped when the station is gone.</summary>
    private static void Maintain(BaseAI ai, State state, float dt)
    {
        if (state.Phase != Phase.Free)
        {
            // This drop falls through, so the switch below returns at Free.
            if (!state.Station || !state.Station.IsValid) Drop(ai, state);
        }

        switch (state.Phase)
        {
            case Phase.Free:
                return;
            case Phase.Requested:
                // The station reports back the lease under our request id. A matching id means the
                // request was granted.
                if (state.Station.LeaseOf(ai.m_nview.GetZDO().m_uid) == state.RequestId)
                {
                    Confirm(ai, state);
                    Remember(ai, state.Station);
                    break;
                }

                state.RequestTimer -= dt;
                if (state.RequestTimer <= 0f)
                {
                    // A full remembered station that is not in use forgets the membership.
                    if (Remembers(ai, state.Station) && !state.Station.InUse
                                                     && !state.Station.HasFreePlace)
                        Forget(ai);
                    // A timed-out request is dropped; the free search asks again later.
                    Drop(ai, state);
                }
                return;
        }

        // The lease is lost: drop it and look for the remembered station at once.
        if (state.Station.LeaseOf(ai.m_nview.GetZDO().m_uid) != state.RequestId)
        {
            Drop(ai, state);
            // A zero timer makes the next free tick look up the remembered station at once.
            state.RememberTimer = 0f;
            return;
        }

        state.RenewTimer -= dt;
        if (state.RenewTimer <= 0f)
        {
            state.RenewTimer = RenewSeconds;
            // Membership is renewed together with the lease, in case the station's number or
            // generation has changed.
            Invoke(ai, state, NurseryStation.RenewRpc);
            Remember(ai, state.Station);
        }

        state.SearchTimer -= dt;
        if (state.SearchTimer <= 0f)
        {
            state.SearchTimer = WayCheckSeconds;
            // Far from the centre without a path there: the way has failed.
            if (Utils.DistanceXZ(ai.transform.position, state.Center) > 2f * state.Species.MoveRadius
                && !ai.HavePath(state.Center))
                NoWay(ai, state);
        }
    }

    // -------- the animal's accessible point --------

    /// <summary>
    /// A confirmed animal walks to the station's centre and then roams around it on points of
    /// its own. While the station is in use before the animal has arrived, it waits where it
    /// stands and checks again now and then.
    /// </summary>
    private static void Move(BaseAI ai, State state, float dt)
    {
        if (!state.Paused && !state.Arrived && state.Station.InUse)
        {
            state.Paused = true;
            state.WaitPoint = ai.transform.position;
            state.PauseTimer = UnityEngine.Random.Range(0.5f, 1f) * PauseCheckSeconds;
            // Zero makes the game pick a new move target on its next update.
            ai.m_randomMoveUpdateTimer = 0f;
        }

        if (state.Paused)
        {
            state.PauseTimer -= dt;
            if (state.PauseTimer <= 0f)
            {
                state.PauseTimer = PauseCheckSeconds;
                if (!state.Station.InUse)
                {
                    state.Paused = false;
                    ai.m_randomMoveUpdateTimer = 0f;
                }
            }
        }

        if (state.Paused)
        {
            // The true flag lets the animal walk slowly around the point where it waits.
            ai.RandomMovement(dt, state.WaitPoint, true);
            return;
        }

        float radius = state.Species.MoveRadius;
        // Arrived counts until the animal is more than twice the radius away again.
        float distance = Utils.DistanceXZ(ai.transform.position, state.Center);
        // Hysteresis: it arrives within half the radius and leaves only beyond twice the radius,
        // so it does not flicker at the edge.
        if (state.Arrived && distance > 2f * radius) state.Arrived = false;

        if (!state.Arrived)
        {
            float arrival = radius / 2f;
            if (distance <= arrival)
            {
                state.Arrived = true;
                state.PickTimer = 0f;
                ai.m_randomMoveUpdateTimer = 0f;
            }
            else if (ai.MoveTo(dt, state.Center, arrival, distance > 2f * radius))
            {
                // The walk ended: close enough counts as arrived, anything else as no way.
                if (Utils.DistanceXZ(ai.transform.position, state.Center) <= arrival + 0.5f)
                {
                    state.Arrived = true;
                    state.PickTimer = 0f;
                    ai.m_randomMoveUpdateTimer = 0f;
                }
                else NoWay(ai, state);
            }

            if (!state.Arrived) return;
        }

        // A new point is picked whenever the game's move timer has run out.
        if (ai.m_randomMoveUpdateTimer <= 0f)
        {
            // Failed picks are retried only after a short wait.
            state.PickTimer -= dt;
            // While PickTimer is positive, the animal waits for the next try instead of trying
            // again now.
            if (state.PickTimer > 0f || !TryPickTarget(ai, state, radius))
            {
                // No usable point this time: stand still until the next try.
                if (state.PickTimer <= 0f)
                    state.PickTimer = UnityEngine.Random.Range(PickRetryMinSeconds, PickRetryMaxSeconds);
                ai.m_reachedRandomMoveTarget = true;
                ai.StopMoving();
                return;
            }
            state.PickTimer = 0f;
        }

        // The game's move range is swapped only for this call and restored even if it throws.
        float savedRange = ai.m_randomMoveRange;
        try
        {
            // Roam with the species' radius around the ground point.
            ai.m_randomMoveRange = radius;
            ai.RandomMovement(dt, state.Ground, false);
        }
        finally
        {
            ai.m_randomMoveRange = savedRange;
        }
    }

    /// <summary>
    /// Picks a point in a random direction, between 70% and 100% of the radius from the ground
    /// point, cuts it to the navmesh edge and sets it as the game's random move target.
    /// </summary>
    private static bool TryPickTarget(BaseAI ai, State state, float radius)
    {
        Pathfinding pathfinding = Pathfinding.instance;
        // The navmesh around the ground point must be built before points are checked.
        pathfinding.PokeArea(state.Ground, ai.m_pathAgentType);

        Vector3 step = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f) * Vector3.forward
                     * UnityEngine.Random.Range(0.7f * radius, radius);
        Vector3 point = state.Ground + step;

        if (!state.Station.TryGetGround(point, state.Center.y, out float level)
            || !TryCutToEdge(ai, state, new Vector3(point.x, level, point.z), out Vector3 target)
            || !ai.IsValidRandomMovePoint(target))
            return false;

        ai.m_randomMoveTarget = target;
        ai.m_reachedRandomMoveTarget = false;

        float interval = ai.m_randomMoveInterval;
        // Worked example: an interval of 10 gives a timer between 10 and 15 seconds.
        ai.m_randomMoveUpdateTimer = UnityEngine.Random.Range(interval, interval + interval / 2f);

        // Forces the game to search for a new path to the target at once.
        ai.m_lastFindPathTime = float.MinValue;
        return true;
    }

    /// <summary>
    /// Cuts the segment from a navmesh point near the centre to the picked point at the navmesh
    /// edge, so the target stays reachable in a straight line.
    /// </summary>
    private static bool TryCutToEdge(BaseAI ai, State state, Vector3 to, out Vector3 target)
    {
        target = to;

        // Points this close to the centre are not used.
        Vector3 delta = to - state.Ground;
        delta.y = 0f;
        float half = Utils.DistanceXZ(state.Center, state.Ground) + GapMargin;
        // Points within the centre's offset plus half a metre give a segment too short, or
        // pointing the wrong way, to test.
        if (delta.magnitude <= half) return false;

        Pathfinding.AgentSettings settings = Pathfinding.instance.GetSettings(ai.m_pathAgentType);
        var filter = new NavMeshQueryFilter { agentTypeID = settings.m_build.agentTypeID, areaMask = settings.m_areaMask };

        Vector3 inside = state.Ground + delta.normalized * half;
        inside.y = state.Center.y;
        // The raycast needs a start on the navmesh, so a point near the centre is sampled within
        // 1.5.
        if (!NavMesh.SamplePosition(inside, out NavMeshHit near, 1.5f, filter))
            return false;

        Vector3 from = near.position;
        if (!NavMesh.Raycast(from, to, out NavMeshHit hit, filter))
        {
            // No edge in the way: the whole segment is travel.
            return true;
        }

        Vector3 toward = hit.position - from;
        toward.y = 0f;
        // Stops 0.3 short of the edge. A cut shorter than 1.5 gives no usable point.
        float allowed = toward.magnitude - EdgeMargin;
        if (allowed < MinCutLength) return false;

        target = from + toward.normalized * allowed;
        target.y = hit.position.y;
        // The cut point must lie at the station's level.
        return state.Station.InTargetHeight(target.y);
    }

    /// <summary>
    /// The station's target point (`NurseryStation.TryGetTargetPoint`) snapped to the built
    /// navmesh. The snapped centre must stay close to the target point and at the station's level.
    /// </summary>
    private static bool TryGetCenter(BaseAI ai, NurseryStation station, out Vector3 center, out Vector3 ground)
    {
        center = ground = Vector3.zero;

        if (!Pathfinding.instance || !station.TryGetTargetPoint(out ground)) return false;

        Pathfinding.instance.PokeArea(ground, ai.m_pathAgentType);

        center = ground;
        // Fails when the snap moves the point more than 4 in either direction, or off the
        // station's height band.
        return Pathfinding.instance.SnapToNavMesh(ref center, true, Pathfinding.instance.GetSettings(ai.m_pathAgentType))
               && Utils.DistanceXZ(center, ground) <= MaxCenterShift
               && Mathf.Abs(center.y - ground.y) <= MaxCenterShift
               && station.InTargetHeight(center.y);
    }

    // -------- free: looking --------

    /// <summary>Free animals look; a remembered member goes back first, its requesting goes round.</summary>
    private static void TickFree(BaseAI ai, State state, float dt)
    {
        if (TickRemembered(ai, state, dt)) return;

        // A busy station kept from the search takes the place of the regular search until its
        // timer runs out.
        if (state.Retry)
        {
            state.RetryTimer -= dt;
            if (state.RetryTimer > 0f) return;

            NurseryStation retry = state.Retry;
            state.Retry = null;

            // Still in use: wait another round for it.
            if (retry.IsValid && retry.InUse)
            {
                state.Retry = retry;
                state.RetryTimer = RetrySeconds;
            }
            else if (retry.IsValid && Fits(ai, state, retry))
            {
                TryRequest(ai, state, retry);
            }

            return;
        }

        state.SearchTimer -= dt;
        if (state.SearchTimer > 0f) return;

        state.SearchTimer = SearchSeconds;
        Search(ai, state);
    }

    /// <summary>Returns true while a remembered station is found; an animal without one searches freely.</summary>
    private static bool TickRemembered(BaseAI ai, State state, float dt)
    {
        // Time spent not reaching a remembered station that is free.
        if (state.Remembered && state.Remembered.IsValid && !state.Remembered.InUse)
            state.RememberFailTime += dt;

        state.RememberTimer -= dt;
        if (state.RememberTimer <= 0f)
        {
            state.RememberTimer = UnityEngine.Random.Range(RememberMinSeconds, RememberMaxSeconds);
            state.Remembered = FindRemembered(ai);

            if (!state.Remembered || state.Remembered.InUse)
            {
                state.RememberFailTime = 0f;
            }
            else if (state.Remembered.Generation != ai.m_nview.GetZDO().GetInt(NurseryStation.MemberGenerationKey))
            {
                // A changed generation makes the membership stale.
                Forget(ai);
                state.Remembered = null;
            }
            else if (state.RememberFailTime >= RememberGiveUpSeconds)
            {
                // Never reached: the free search goes instead.
                Forget(ai);
                state.Remembered = null;
                state.RememberFailTime = 0f;
            }
            else if (state.Remembered.Species == state.Species) TryRequest(ai, state, state.Remembered);
        }

        // A valid remembered station blocks the free search even when this check did not request
        // it.
        return state.Remembered && state.Remembered.IsValid;
    }

    /// <summary>
    /// The way to the centre failed. A second failure within the window, with still no path,
    /// forgets the membership; the lease is dropped either way.
    /// </summary>
    private static void NoWay(BaseAI ai, State state)
    {
        float since = Time.time - state.NoWayAt;
        // A second failure between 5 and 60 seconds after the first counts as a repeat. Failures
        // closer together than 5 seconds are not counted again.
        if (state.NoWayAt >= 0f && since >= NoWayMinSeconds && since <= NoWayMaxSeconds
                                && !ai.HavePath(state.Center))
        {
            Forget(ai);
            state.NoWayAt = -1f;
        }
        else if (state.NoWayAt < 0f || since > NoWayMaxSeconds)
        {
            state.NoWayAt = Time.time;
        }

        Drop(ai, state);
    }

    private static NurseryStation FindRemembered(BaseAI ai)
    {
        int number = ai.m_nview.GetZDO().GetInt(NurseryStation.MemberKey);
        // Zero stands for no membership, so station numbers must be positive.
        if (number == 0) return null;

        foreach (NurseryStation station in NurseryStation.All)
            if (station.IsValid && station.Number == number) return station;
        return null;
    }

    private static bool Remembers(BaseAI ai, NurseryStation station)
    {
        int number = station.Number;
        return number > 0 && ai.m_nview.GetZDO().GetInt(NurseryStation.MemberKey) == number;
    }

    /// <summary>
    /// Membership is the station's number and generation, written only on change.
    /// </summary>
    private static void Remember(BaseAI ai, NurseryStation station)
    {
        int number = station.Number;
        int generation = station.Generation;
        ZDO zdo = ai.m_nview.GetZDO();

        // Writes only on change, so the network object is not marked dirty every time the lease is
        // renewed.
        if (number > 0
            && (zdo.GetInt(NurseryStation.MemberKey) != number
                || zdo.GetInt(NurseryStation.MemberGenerationKey) != generation))
        {
            zdo.Set(NurseryStation.MemberKey, number);
            zdo.Set(NurseryStation.MemberGenerationKey, generation);
        }
    }

    private static void Forget(BaseAI ai)
    {
        ZDO zdo = ai.m_nview.GetZDO();
        if (zdo.GetInt(NurseryStation.MemberKey) != 0)
        {
            zdo.Set(NurseryStation.MemberKey, 0);
            zdo.Set(NurseryStation.MemberGenerationKey, 0);
        }
    }

    /// <summary>
    /// Up to two requests per pass over the fitting stations, nearest first; the round is
    /// built again once it is done. A busy station is kept for a later retry; one without a
    /// path is skipped for a while afterwards.
    /// </summary>
    private static void Search(BaseAI ai, State state)
    {
        // A new round starts only after the last one has been fully walked through.
        if (state.Cursor >= state.Round.Count)
        {
            state.Round.Clear();
            state.Cursor = 0;

            foreach (NurseryStation station in NurseryStation.All)
                if (Fits(ai, state, station)) state.Round.Add(station);

            Vector3 position = ai.transform.position;
            // Horizontal distance only.
            state.Round.Sort((a, b) => Utils.DistanceXZ(position, a.transform.position)
                .CompareTo(Utils.DistanceXZ(position, b.transform.position)));
        }

        int tried = 0;
        while (state.Cursor < state.Round.Count && tried < PathChecksPerSearch)
        {
            NurseryStation station = state.Round[state.Cursor++];
            if (!station || !station.IsValid || !Fits(ai, state, station)) continue;
            // Stations skipped for no path, or held for a retry while busy, do not count toward
            // the two path checks.
            if (NoPath(state, station)) continue;

            if (station.InUse)
            {
                if (!state.Retry)
                {
                    state.Retry = station;
                    state.RetryTimer = UnityEngine.Random.Range(0.8f, 1.2f) * RetrySeconds;
                }
                continue;
            }

            tried++;
            if (TryRequest(ai, state, station))
            {
                state.Round.Clear();
                state.Cursor = 0;
                return;
            }

            // A failed request means no centre or no path; that station is skipped for 10 seconds.
            SetNoPath(state, station);
        }
    }

    private static bool NoPath(State state, NurseryStation station)
    {
        return state.NoPathUntil != null && state.NoPathUntil.TryGetValue(station, out float until)
               && Time.time < until;
    }

    private static void SetNoPath(State state, NurseryStation station)
    {
        if (state.NoPathUntil == null)
        {
            state.NoPathUntil = new Dictionary<NurseryStation, float>();
        }
        else
        {
            s_expired.Clear();
            foreach (KeyValuePair<NurseryStation, float> entry in state.NoPathUntil)
                if (!entry.Key || Time.time >= entry.Value) s_expired.Add(entry.Key);
            foreach (NurseryStation dead in s_expired) state.NoPathUntil.Remove(dead);
        }

        state.NoPathUntil[station] = Time.time + NoPathSeconds;
    }

    private static bool Fits(BaseAI ai, State state, NurseryStation station)
    {
        return station.Species == state.Species && station.HasFreePlace
               && Utils.DistanceXZ(ai.transform.position, station.transform.position) <= state.Species.PickupRadius;
    }

    /// <summary>
    /// Requests a place only when the station's centre can be found and a path leads there.
    /// </summary>
    private static bool TryRequest(BaseAI ai, State state, NurseryStation station)
    {
        if (!TryGetCenter(ai, station, out Vector3 center, out Vector3 ground)) return false;
        if (!ai.HavePath(center)) return false;

        state.Station = station;
        state.Center = center;
        state.Ground = ground;
        state.RequestId = NewRequestId();
        state.Phase = Phase.Requested;
        state.RequestTimer = RequestTimeoutSeconds;
        state.Retry = null;
        Invoke(ai, state, NurseryStation.RequestRpc);
        return true;
    }

    private static void TakeOver(BaseAI ai, State state)
    {
        ZDOID id = ai.m_nview.GetZDO().m_uid;

        NurseryStation station = null;
        long requestId = 0;
        // Of all the stations that hold a lease for this animal, the nearest wins.
        float distance = float.MaxValue;

        foreach (NurseryStation candidate in NurseryStation.All)
        {
            long lease = candidate.IsValid ? candidate.LeaseOf(id) : 0;
            float d = Utils.DistanceXZ(ai.transform.position, candidate.transform.position);
            // A lease of 0 means none, which is why request ids are never zero.
            if (lease != 0 && d < distance)
            {
                station = candidate;
                requestId = lease;
                distance = d;
            }
        }

        // When the centre cannot be found, the animal stays free, and the lease held by the
        // station is not renewed.
        if (!station || !TryGetCenter(ai, station, out Vector3 center, out Vector3 ground)) return;

        state.Station = station;
        state.Center = center;
        state.Ground = ground;
        state.RequestId = requestId;
        // Set to Requested first, because Confirm below moves it to Confirmed.
        state.Phase = Phase.Requested;
        Confirm(ai, state);
        Remember(ai, state.Station);
        Invoke(ai, state, NurseryStation.RenewRpc);
    }

    private static void Confirm(BaseAI ai, State state)
    {
        state.RememberFailTime = 0f;
        state.SearchTimer = WayCheckSeconds;
        state.Phase = Phase.Confirmed;
        state.Arrived = false;
        state.Paused = false;
        // A random first renewal spreads the traffic between animals on the same station.
        state.RenewTimer = UnityEngine.Random.Range(0.5f, 1f) * RenewSeconds;
        ai.m_randomMoveUpdateTimer = 0f;
    }

    private static void Drop(BaseAI ai, State state)
    {
        // A confirmed animal gets a fresh random move.
        if (state.Phase == Phase.Confirmed)
            ai.m_randomMoveUpdateTimer = 0f;

        state.Phase = Phase.Free;
        state.Station = null;
        state.SearchTimer = UnityEngine.Random.Range(0f, SearchAfterDropSeconds);
        state.RequestId = 0;
        state.Paused = false;
        state.Arrived = false;
    }

    /// <summary>
    /// Every call carries the animal's id, the request id and the station's generation.
    /// </summary>
    private static void Invoke(BaseAI ai, State state, string rpc)
    {
        // The station's generation lets it reject calls that relate to an older setup.
        state.Station.NetView.InvokeRPC(rpc, ai.m_nview.GetZDO().m_uid, state.RequestId, state.Station.Generation);
    }

    private static long NewRequestId()
    {
        long id;
        do
        {
            // Random.Range with int bounds excludes the upper bound; the two halves are combined
            // into 64 bits.
            id = ((long)UnityEngine.Random.Range(int.MinValue, int.MaxValue) << 32)
                 ^ (uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue);
        } while (id == 0);
        return id;
    }

    private enum Phase { Free, Requested, Confirmed }

    private sealed class State
    {
        public NurseryFood.Species Species;
        public bool Owned;       // set once the nursery has taken the animal over

        public Phase Phase;
        public NurseryStation Station;
        public long RequestId;
        public float NoWayAt = -1f;

        public Vector3 Center;
        public Vector3 Ground;
        public bool Arrived;
        public float PickTimer;

        /// <summary>Waiting in place while the station is in use.</summary>
        public bool Paused;
        public Vector3 WaitPoint;

        public float SearchTimer;
        public float RequestTimer;
        public float RenewTimer;
        public float PauseTimer;

        public NurseryStation Retry;
        public float RetryTimer;

        /// <summary>The station the animal remembers as its own.</summary>
        public NurseryStation Remembered;
        public float RememberTimer;
        public float RememberFailTime;

        /// <summary>Stations whose way failed: skipped by the search until their timeouts pass.</summary>
        public Dictionary<NurseryStation, float> NoPathUntil;

        /// <summary>The in-progress round's place; cleared at its end rather than compacted mid-loop.</summary>
        public int Cursor;

        /// <summary>The round, kept across passes and built again once done.</summary>
        public readonly List<NurseryStation> Round = new();
    }
}
