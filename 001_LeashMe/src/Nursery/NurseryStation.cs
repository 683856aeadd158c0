using System.Collections.Generic;
using UnityEngine;

namespace LeashMe.Nursery
{
  // The nursery station: one food chest for young animals. The chest decides
  // how many animals fit, one lease is issued per animal, and leases are renewed
  // while the animals are there.
  internal class NurseryStation : MonoBehaviour
  {
    // RPCs on the station's own view
    public const string RequestRpc = "LeashMe_NurseryRequest";
    public const string RenewRpc = "LeashMe_NurseryRenew";
    public const string NumberRpc = "LeashMe_NurseryNumber";
    private const float NumberRetrySeconds = 10f;
    public const float LeaseSeconds = 30f;
    private const float RenewWriteSeconds = 5f; // renewals are gathered this long per ZDO write

    // Word-of-mouth window: for this long after the pen is first seen stocked,
    // animals that do not remember this pen may only take the places not
    // reserved for those already holding one.
    private const float PriorityWindowSeconds = 60f;
    private const float MaxTargetDrop = 6f; // animal and pen floor must be within this, else stop

    public static readonly List<NurseryStation> All = new();
    private static readonly int LeasesKey = "LeashMe_nurseryLeases".GetStableHashCode();
    private static readonly int GenerationKey = "LeashMe_nurseryGen".GetStableHashCode();
    public static readonly int MemberKey = "LeashMe_nurseryMember".GetStableHashCode();       // on the animal: the pen number it remembers
    public static readonly int MemberGenerationKey = "LeashMe_nurseryMemberGen".GetStableHashCode(); // on the animal: that station's generation then

    private ZNetView m_nview;
    private Container m_container;
    private Transform m_anchor;

    private double m_cacheValidUntil;
    private uint m_cacheRevision = uint.MaxValue;
    private readonly List<Lease> m_leases = new();
    private int m_generation;
    private bool m_inUse;
    private NurseryFood.Species m_species;
    private int m_capacity;

    private readonly Dictionary<ZDOID, long> m_renewals = new();
    private float m_renewWriteTimer;

    private float m_numberTimer;

    private float m_windowStart = -1f; // local clock of the stocking, -1 before it
    private readonly HashSet<ZDOID> m_freeShare = new();
    private bool m_windowChecked;
    private int m_reserved;
    private int m_windowGeneration;

    private void Awake()
    {
      m_nview = GetComponent<ZNetView>();
      if (!m_nview || m_nview.GetZDO() == null)
      {
        return;
      }
      m_container = GetComponent<Container>();
      m_anchor = transform.Find(NurseryPiece.FoodAnchorName);
      m_nview.Register<ZDOID, long, int>(RequestRpc, RPC_Request);
      m_nview.Register<ZDOID, long, int>(RenewRpc, RPC_Renew);
      m_nview.Register<int>(NumberRpc, RPC_SetNumber);
      All.Add(this);
    }

    // Per-station pen number; 0 until the owner assigns it.
    public int Number => IsValid ? m_nview.GetZDO().GetInt(NurseryNumbers.NumberKey, 0) : 0;

    // The stocked species' station name, or the generic one
    public string DisplayName
    {
      get
      {
        NurseryFood.Species species = Species;
        return Localization.instance.Localize(species != null ? species.StationName : NurseryPiece.ContainerName);
      }
    }

    // The nursery station whose pen the animal currently holds, if any
    public static NurseryStation Of(ZDOID animal)
    {
      foreach (NurseryStation station in All)
      {
        if (station.IsValid && station.LeaseOf(animal) != 0)
        {
          return station;
        }
      }
      return null;
    }

    // The owner asks the server for a number every few seconds until one is set.
    private void UpdateNumber()
    {
      if (!m_nview.IsValid() || !m_nview.IsOwner() || Number != 0)
      {
        return;
      }
      m_numberTimer -= Time.deltaTime;
      if (m_numberTimer <= 0f)
      {
        m_numberTimer = NumberRetrySeconds;
        NurseryNumbers.Request(m_nview.GetZDO().m_uid);
      }
    }

    // Only the owner writes it, and only while none is set.
    private void RPC_SetNumber(long sender, int number)
    {
      if (m_nview.IsValid() && m_nview.IsOwner() && Number == 0 && number > 0)
      {
        m_nview.GetZDO().Set(NurseryNumbers.NumberKey, number);
      }
    }

    private void Start()
    {
      Inventory chestInventory = m_container ? m_container.GetInventory() : null;
      if (chestInventory != null)
      {
        chestInventory.m_onChanged += OnInventoryChanged;
      }
    }

    private void OnDestroy()
    {
      // The last station gone releases every animal's hold.
      if (All.Remove(this) && All.Count == 0)
      {
        NurseryAnimals.ReleaseAll();
      }
      Inventory chestInventory = m_container ? m_container.GetInventory() : null;
      if (chestInventory != null)
      {
        chestInventory.m_onChanged -= OnInventoryChanged;
      }
      foreach (GameObject beam in m_beams.Values)
      {
        Object.Destroy(beam);
      }
    }

    // Stamp a generation the first time the owner sees none. Random and nonzero,
    // so a new stocking is unlikely to reuse an old one.
    private void UpdateGeneration()
    {
      if (m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetInt(GenerationKey, 0) == 0)
      {
        m_nview.GetZDO().Set(GenerationKey, NewGeneration(0));
      }
    }

    private static int NewGeneration(int current)
    {
      int generation;
      do
      {
        // The range starts at 1, because 0 means no generation has been stamped yet.
        generation = Random.Range(1, int.MaxValue);
      }
      while (generation == current);
      return generation;
    }

    private void Update()
    {
      UpdateNumber();
      UpdateGeneration();
      ClearStaleInUse();
      if (m_beams.Count > 0 || m_connectionsUntil > 0f || m_hoverUntil.Count > 0)
      {
        UpdateBeams();
      }
      // The word-of-mouth window opens once, on the first tick with a session,
      // if the pen already holds animals of this stocking.
      if (!m_windowChecked && SessionId() != 0)
      {
        m_windowChecked = true;
        // The reserved share is the lease count stored for this stocking, read before any request
        // is served. It is zero until the pen has a number, so an unnumbered pen opens no window.
        m_reserved = Number > 0 && m_nview.IsValid() ? StoredCount() : 0;
        if (m_reserved > 0)
        {
          m_windowStart = Time.time;
          // The generation is recorded so that restocking during the window closes it. An emptied
          // and refilled chest must not keep protecting holders of the old food.
          m_windowGeneration = m_nview.GetZDO().GetInt(GenerationKey, 0);
        }
      }

      // Renewals accumulated this window go back in one ZDO write
      if (m_renewals.Count == 0)
      {
        return;
      }
      if (!m_nview.IsValid() || !m_nview.IsOwner())
      {
        m_renewals.Clear();
        return;
      }
      m_renewWriteTimer -= Time.deltaTime;
      if (m_renewWriteTimer > 0f)
      {
        return;
      }
      // Each renewal is matched against the lease's current RequestId. A renewal gathered before a
      // newer request replaced the id is dropped rather than extending the newer lease.
      List<Lease> leases = ReadValid();
      double expiry = Now() + LeaseSeconds;
      for (int i = 0; i < leases.Count; i++)
      {
        Lease lease = leases[i];
        if (m_renewals.TryGetValue(lease.Animal, out long requestId) && requestId == lease.RequestId)
        {
          lease.Expiry = expiry;
          leases[i] = lease;
        }
      }
      m_renewals.Clear();
      // The grant counter is carried over unchanged, because renewals never issue places.
      Write(leases, ReadNextGrant());
    }

    public bool IsValid => m_nview && m_nview.IsValid();

    public ZNetView NetView => m_nview;

    public NurseryFood.Species Species
    {
      get
      {
        Refresh();
        return m_species;
      }
    }

    public bool InUse
    {
      get
      {
        Refresh();
        return m_inUse;
      }
    }

    public int Generation
    {
      get
      {
        Refresh();
        return m_generation;
      }
    }

    public int Occupied
    {
      get
      {
        Refresh();
        return m_leases.Count;
      }
    }

    public int Capacity
    {
      get
      {
        Refresh();
        return m_capacity;
      }
    }

    public bool HasFreePlace => Capacity > Occupied;

    // Non-zero while this animal holds one of this pen's places
    public long LeaseOf(ZDOID animal)
    {
      Refresh();
      foreach (Lease lease in m_leases)
      {
        if (lease.Animal == animal)
        {
          return lease.RequestId;
        }
      }
      return 0;
    }

    // ----- ground following -----
    // Ground is found by raycasting colliders, skipping the station's own.

    private static readonly RaycastHit[] s_hits = new RaycastHit[16];
    private static int s_groundMask;

    // The nearest ground straight below the pen floor, at most MaxTargetDrop down
    public bool TryGetTargetPoint(out Vector3 point)
    {
      // The 0.05 offset is added to the ray length too, so the full MaxTargetDrop below the floor
      // is still searched.
      Vector3 top = Floor + Vector3.up * 0.05f; // start just above, so ground at the floor's level is hit
      int count = Physics.RaycastNonAlloc(top, Vector3.down, s_hits, MaxTargetDrop + 0.05f,
        GroundMask(), QueryTriggerInteraction.Ignore);
      float best = float.MaxValue;
      point = Vector3.zero;
      for (int i = 0; i < count; i++)
      {
        // Hits on the station's own colliders are skipped, or the pen floor itself would count as
        // ground.
        if (s_hits[i].distance < best && !s_hits[i].collider.transform.IsChildOf(transform))
        {
          best = s_hits[i].distance;
          point = s_hits[i].point;
        }
      }
      return best < float.MaxValue;
    }

    // Height of the ground under a horizontal position that lies nearest to the
    // given height
    public bool TryGetGround(Vector3 position, float centerHeight, out float height)
    {
      float pinHeight = Floor.y;
      // The ray starts 6 above the floor and runs 12, covering floor ±6. This is the same band as
      // MaxTargetDrop, and the hit nearest centerHeight is chosen among stacked surfaces.
      int count = Physics.RaycastNonAlloc(new Vector3(position.x, pinHeight + 6f, position.z), Vector3.down,
        s_hits, 12f, GroundMask(), QueryTriggerInteraction.Ignore);
      float best = float.MaxValue;
      height = 0f;
      for (int i = 0; i < count; i++)
      {
        float distance = Mathf.Abs(s_hits[i].point.y - centerHeight);
        if (distance < best && !s_hits[i].collider.transform.IsChildOf(transform))
        {
          best = distance;
          height = s_hits[i].point.y;
        }
      }
      return best < float.MaxValue;
    }

    // Within MaxTargetDrop up or down of the pen floor
    public bool InTargetHeight(float y) => Mathf.Abs(y - Floor.y) <= MaxTargetDrop;

    private Vector3 Floor => m_anchor ? m_anchor.position : transform.position;

    // Layers that count as ground, looked up once
    private static int GroundMask()
    {
      if (s_groundMask == 0)
      {
        s_groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
      }
      return s_groundMask;
    }

    // ----- the pickup, breed-free and move areas of the station -----
    // Three circles copied from the workbench's area marker.
    private const string AreaSourcePrefab = "piece_workbench";
    public const float AreaHoverSeconds = 0.5f;
    public const float AreaKeySeconds = 15f;

    private float m_areasUntil;

    private CircleProjector m_pickupArea;
    private CircleProjector m_breedArea;
    private CircleProjector m_moveArea;
    private static bool s_areaSourceMissing;

    public void ShowAreas(float seconds)
    {
      if (Species == null)
      {
        HideAreas();
        return;
      }
      m_areasUntil = Mathf.Max(m_areasUntil, Time.time + seconds);
      UpdateAreas();
    }

    // Also called when the stock changes while shown, as the food decides the radii.
    private void UpdateAreas()
    {
      NurseryFood.Species species = Species;
      if (species == null || !CreateAreas())
      {
        HideAreas();
        return;
      }
      SetArea(m_pickupArea, species.PickupRadius);
      float breedRadius = species.BreedFreeRadius;
      if (breedRadius > 0f)
      {
        SetArea(m_breedArea, breedRadius);
      }
      else
      {
        m_breedArea.gameObject.SetActive(false); // Breed Free off: nothing protected to show
      }
      SetArea(m_moveArea, species.MoveRadius);
      // hidden again when the shown time is over
      CancelInvoke(nameof(HideAreas));
      // The hide call is rescheduled on each update, so the latest end time in m_areasUntil is the
      // one that applies.
      Invoke(nameof(HideAreas), m_areasUntil - Time.time);
    }

    private void HideAreas()
    {
      m_areasUntil = 0f;
      CancelInvoke(nameof(HideAreas));
      if (m_pickupArea)
      {
        m_pickupArea.gameObject.SetActive(false);
        // All three areas are created together in CreateAreas, so checking one of them covers the
        // others.
        m_breedArea.gameObject.SetActive(false);
        m_moveArea.gameObject.SetActive(false);
      }
    }

    private bool CreateAreas()
    {
      if (m_pickupArea)
      {
        return true;
      }
      // The marker through the workbench's CraftingStation
      GameObject workbench = !s_areaSourceMissing && ZNetScene.instance
        ? ZNetScene.instance.GetPrefab(AreaSourcePrefab) : null;
      CircleProjector marker = workbench && workbench.TryGetComponent(out CraftingStation station)
        && station.m_areaMarker ? station.m_areaMarker.GetComponent<CircleProjector>() : null;
      if (!marker)
      {
        if (!s_areaSourceMissing)
        {
          // The warning is logged once per run, and the lookup is not retried.
          s_areaSourceMissing = true;
          Jotunn.Logger.LogWarning($"Nursery area circle: no area marker at {AreaSourcePrefab}; areas are not shown.");
        }
        return false;
      }
      m_pickupArea = CreateArea(marker);
      m_breedArea = CreateArea(marker);
      m_moveArea = CreateArea(marker);
      return true;
    }

    private CircleProjector CreateArea(CircleProjector source)
    {
      CircleProjector area = Object.Instantiate(source.gameObject, transform.position,
        Quaternion.identity, transform).GetComponent<CircleProjector>();
      area.gameObject.SetActive(false);
      // Only the circle is wanted: the marker's particle children go.
      foreach (ParticleSystem particles in area.GetComponentsInChildren<ParticleSystem>(true))
      {
        if (particles.gameObject != area.gameObject)
        {
          Object.Destroy(particles.gameObject);
        }
      }
      return area;
    }

    // Keeps the segment spacing of the copied marker when the radius changes.
    private static void SetArea(CircleProjector area, float radius)
    {
      if (area.m_radius != radius)
      {
        // Spacing is radius per segment. A 10 radius with 40 segments gives 0.25, so a radius of 5
        // gets 20 segments, with never fewer than 8.
        float oldSpacing = area.m_radius / area.m_nrOfSegments;
        area.m_radius = radius;
        area.m_nrOfSegments = Mathf.Max(8, Mathf.RoundToInt(radius / oldSpacing));
      }
      area.gameObject.SetActive(true);
    }

    // ----- connection beams to the animals holding places -----
    private const float ConnectionsSeconds = 10f;
    private const float ConnectionHoverSeconds = 0.5f;

    public void ShowConnections()
    {
      if (BeamPrefab())
      {
        m_connectionsUntil = Time.time + ConnectionsSeconds;
      }
    }
    public void ShowConnection(ZDOID animal)
    {
      if (BeamPrefab())
      {
        m_hoverUntil[animal] = Time.time + ConnectionHoverSeconds;
      }
    }

    // The connection beam of the first station extension that has one, found once.
    private static GameObject s_beamPrefab;
    private static bool s_beamSearched;
    private float m_connectionsUntil;
    private readonly Dictionary<ZDOID, float> m_hoverUntil = new();

    private static bool BeamPrefab()
    {
      if (!s_beamSearched && ZNetScene.instance)
      {
        s_beamSearched = true;
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
          if (prefab && prefab.TryGetComponent(out StationExtension extension) && extension.m_connectionPrefab)
          {
            s_beamPrefab = extension.m_connectionPrefab;
            break;
          }
        }
        if (!s_beamPrefab)
        {
          Jotunn.Logger.LogWarning("Nursery connection beam: no station extension with a connection prefab; beams are not shown.");
        }
      }
      return s_beamPrefab;
    }

    private readonly Dictionary<ZDOID, GameObject> m_beams = new();
    private static readonly Dictionary<ZDOID, Character> s_wanted = new();
    private static readonly List<ZDOID> s_removed = new();

    private void UpdateBeams()
    {
      float now = Time.time;
      bool shown = now < m_connectionsUntil;
      if (!shown)
      {
        m_connectionsUntil = 0f;
      }
      s_removed.Clear();
      foreach (KeyValuePair<ZDOID, float> hover in m_hoverUntil)
      {
        if (hover.Value <= now)
        {
          s_removed.Add(hover.Key);
        }
      }
      foreach (ZDOID expired in s_removed)
      {
        m_hoverUntil.Remove(expired);
      }
      Refresh();

      // Beams to holders whose instance is loaded, while shown or hovered
      s_wanted.Clear();
      if (ZNetScene.instance)
      {
        foreach (Lease lease in m_leases)
        {
          // Instances are looked up only while beams are shown or that animal is hovered, so idle
          // stations do no scene search.
          GameObject instance = shown || m_hoverUntil.ContainsKey(lease.Animal) ? ZNetScene.instance.FindInstance(lease.Animal) : null;
          if (instance && instance.TryGetComponent(out Character character))
          {
            s_wanted[lease.Animal] = character;
          }
        }
      }
      s_removed.Clear();
      foreach (KeyValuePair<ZDOID, GameObject> beam in m_beams)
      {
        if (!s_wanted.ContainsKey(beam.Key))
        {
          s_removed.Add(beam.Key);
        }
      }
      foreach (ZDOID animal in s_removed)
      {
        Object.Destroy(m_beams[animal]);
        m_beams.Remove(animal);
      }

      Vector3 from = transform.position;
      foreach (KeyValuePair<ZDOID, Character> pair in s_wanted)
      {
        if (!m_beams.TryGetValue(pair.Key, out GameObject beam))
        {
          beam = Object.Instantiate(s_beamPrefab, from, Quaternion.identity);
          m_beams[pair.Key] = beam;
        }
        Vector3 to = pair.Value.GetCenterPoint() - from;
        beam.transform.SetPositionAndRotation(from, to.sqrMagnitude > 0f ? Quaternion.LookRotation(to) : Quaternion.identity);
        // The beam is stretched along its local z to reach the animal's centre.
        beam.transform.localScale = new Vector3(1f, 1f, to.magnitude);
      }
    }

    // ----- server side, the station's owner -----

    private void RPC_Request(long sender, ZDOID animal, long requestId, int generation)
    {
      // While the chest is open, no places are granted. Contents being edited could change
      // capacity just after the grant.
      if (!CheckRequest(sender, animal, generation, out ZDO zdo) || m_container.IsInUse())
      {
        return;
      }

      // Leases are rebuilt from the stored data on every request, so expired, other-session and
      // other-stocking entries drop out before the count is compared with capacity.
      List<Lease> leases = ReadValid();
      int requestGrant = ReadNextGrant();
      for (int i = 0; i < leases.Count; i++)
      {
        if (leases[i].Animal == animal)
        {
          // An earlier response was lost; answer with the place already held.
          Lease refreshed = leases[i];
          refreshed.RequestId = requestId;
          leases[i] = refreshed;
          Write(leases, requestGrant);
          return;
        }
      }
      int capacity = CurrentCapacity();
      bool priority = InPriorityWindow() && (m_freeShare.Contains(animal) || !Remembers(zdo));
      // A priority animal, one in the free share or one that does not remember this pen, may only
      // take places beyond the reserved ones. With capacity 10 and 6 reserved, at most 4 such
      // animals get in during the window.
      if (leases.Count >= capacity || (priority && FreeShareHeld(leases) >= (capacity - m_reserved)))
      {
        return;
      }
      if (priority)
      {
        // Remembered, so it keeps counting against the free share.
        m_freeShare.Add(animal);
      }
      leases.Add(new Lease
      {
        Animal = animal,
        RequestId = requestId,
        Expiry = Now() + LeaseSeconds,
        Grant = requestGrant
      });
      // The grant counter only grows when a new lease is added. A repeat request keeps the old
      // Grant and the order used when places are lost.
      Write(leases, requestGrant + 1);
    }

    private void RPC_Renew(long sender, ZDOID animal, long requestId, int generation)
    {
      if (!CheckRequest(sender, animal, generation, out _))
      {
        return;
      }
      foreach (Lease lease in ReadValid())
      {
        if (lease.Animal == animal && lease.RequestId == requestId)
        {
          // Held in memory and written every RenewWriteSeconds, not once per request.
          if (m_renewals.Count == 0)
          {
            // The timer starts with the first renewal of a batch only. Later renewals join the
            // same write rather than pushing it back, so a steady stream cannot postpone the write
            // forever.
            m_renewWriteTimer = RenewWriteSeconds;
          }
          m_renewals[animal] = requestId;
          return;
        }
      }
    }

    private bool CheckRequest(long sender, ZDOID animal, int generation, out ZDO zdo)
    {
      zdo = null;
      // Without a session the lease data could not be tagged or read back, so requests are
      // ignored.
      if (!m_nview.IsOwner() || SessionId() == 0)
      {
        return false;
      }
      if (generation != m_nview.GetZDO().GetInt(GenerationKey, 0))
      {
        return false;
      }
      zdo = ZDOMan.instance.GetZDO(animal);
      // The sender has to own the animal's ZDO, and the animal has to be tamed. A client cannot
      // request a place for an animal it does not control.
      if (zdo == null || zdo.GetOwner() != sender || !zdo.GetBool(ZDOVars.s_tamed, false))
      {
        return false;
      }
      GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
      NurseryFood.Species storedSpecies = StoredSpecies();
      // The food in the first slot decides the species. A request from a young animal of any other
      // species is ignored.
      return storedSpecies != null && NurseryFood.FindYoung(prefab) == storedSpecies;
    }

    // Open for a minute after the window started, and only for the same stocking.
    private bool InPriorityWindow()
    {
      return m_windowStart >= 0f && (Time.time - m_windowStart) < PriorityWindowSeconds
        && m_nview.GetZDO().GetInt(GenerationKey, 0) == m_windowGeneration;
    }

    private int FreeShareHeld(List<Lease> leases)
    {
      int held = 0;
      foreach (Lease lease in leases)
      {
        if (m_freeShare.Contains(lease.Animal))
        {
          held++;
        }
      }
      return held;
    }

    private int StoredCount()
    {
      byte[] data = m_nview.GetZDO().GetByteArray(LeasesKey, null);
      if (data == null)
      {
        return 0;
      }
      ZPackage package = new(data);
      package.ReadLong();
      if (package.ReadInt() != m_nview.GetZDO().GetInt(GenerationKey, 0))
      {
        return 0; // leases of an earlier stocking
      }
      package.ReadInt();
      return package.ReadInt();
    }

    private bool Remembers(ZDO animal)
    {
      return animal.GetInt(MemberKey, 0) == Number
        && animal.GetInt(MemberGenerationKey, 0) == m_nview.GetZDO().GetInt(GenerationKey, 0);
    }

    private void OnInventoryChanged()
    {
      // uint.MaxValue forces the next Refresh to reread, as chest contents are not part of the ZDO
      // data revision checked there.
      m_cacheRevision = uint.MaxValue;
      if (m_areasUntil > Time.time)
      {
        UpdateAreas(); // the food decides which species the areas show
      }

      if (!m_nview.IsValid() || !m_nview.IsOwner() || SessionId() == 0)
      {
        return;
      }

      ZDO zdo = m_nview.GetZDO();

      // The chest emptied: the leases go and a new generation starts.
      if (m_container.GetInventory().m_inventory.Count == 0)
      {
        if (zdo.GetByteArray(LeasesKey, null) != null)
        {
          zdo.RemoveByteArray(LeasesKey);
          // The new value is chosen to differ from the current one, so every lease and every
          // remembered membership of the old stocking stops matching at once.
          zdo.Set(GenerationKey, NewGeneration(zdo.GetInt(GenerationKey, 0)));
          m_renewals.Clear();
        }
        return;
      }

      List<Lease> leases = ReadValid();
      int capacity = CurrentCapacity();
      if (leases.Count <= capacity)
      {
        return;
      }

      // The chest shrank under the animals already in it: the newest holders go,
      // because the ones the pen has known longest should not be the ones it loses.
      int lost = leases.Count - capacity;
      // Sorting by Grant puts the oldest holders first, so RemoveRange drops the most recent
      // grants. With capacity 3 and grants 0,1,2,4,5, the ones with 4 and 5 go.
      leases.Sort((a, b) => a.Grant.CompareTo(b.Grant));
      leases.RemoveRange(capacity, lost);
      Write(leases, ReadNextGrant());

      NurseryFood.Species species = StoredSpecies();
      if (Player.m_localPlayer && species != null)
      {
        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
          Localization.instance.Localize("$leashme_nursery_lost", lost.ToString(), Localization.instance.Localize(species.YoungName)));
      }
    }

    // ----- chest in-use flag -----

    private bool IsChestOpen()
    {
      return m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
    }

    // If this client is the owner and thinks the chest is open but its UI is not
    // actually shown, the station is stuck; clear s_inUse.
    private void ClearStaleInUse()
    {
      // This runs only on the owner, which is the only one allowed to reset the shared flag.
      if (m_nview.IsValid() && m_nview.IsOwner() && !m_container.IsInUse() && IsChestOpen())
      {
        m_nview.GetZDO().Set(ZDOVars.s_inUse, 0);
      }
    }

    // ----- cached view of the chest and the leases -----

    private NurseryFood.Species StoredSpecies()
    {
      Inventory inventory = m_container ? m_container.GetInventory() : null;
      if (inventory == null || inventory.m_inventory.Count <= 0)
      {
        return null;
      }
      return NurseryFood.Find(inventory.m_inventory[0]);
    }

    // Animals the food that is stored covers: its whole stack, up to the limit
    // of one species.
    private int CurrentCapacity()
    {
      Inventory inventory = m_container ? m_container.GetInventory() : null;
      NurseryFood.Species species = StoredSpecies();
      // Capacity is the first slot's stack, capped by the species limit. A stack of 12 with a
      // limit of 8 gives 8, and other slots do not count.
      return species != null ? Mathf.Min(inventory.m_inventory[0].m_stack, species.Limit) : 0;
    }

    private void Refresh()
    {
      if (!IsValid)
      {
        m_leases.Clear();
        m_species = null;
        m_capacity = 0;
        return;
      }
      ZDO zdo = m_nview.GetZDO();
      // The cache is dropped when the ZDO changes or when its soonest lease expires. Occupied then
      // falls at expiry even if nothing is written.
      if (zdo.DataRevision == m_cacheRevision && Now() < m_cacheValidUntil)
      {
        return;
      }
      m_cacheRevision = zdo.DataRevision;
      m_generation = zdo.GetInt(GenerationKey, 0);
      m_inUse = IsChestOpen();
      m_species = StoredSpecies();
      m_capacity = CurrentCapacity();
      m_leases.Clear();
      m_leases.AddRange(ReadValid());
      // With no leases the cache stays valid until the ZDO data revision changes.
      m_cacheValidUntil = double.MaxValue;
      foreach (Lease lease in m_leases)
      {
        m_cacheValidUntil = System.Math.Min(m_cacheValidUntil, lease.Expiry);
      }
    }

    // The held leases, minus anything expired, from another session, or left
    // over from a different stocking of the chest (one generation per stock, so
    // an old lease cannot outlive the food it was issued for)
    private List<Lease> ReadValid()
    {
      List<Lease> leases = new();
      byte[] data = m_nview.GetZDO().GetByteArray(LeasesKey, null);
      long session = SessionId();
      if (data == null || session == 0)
      {
        return leases;
      }
      ZPackage package = new(data);
      // Leases written under another server session or another generation count as none. A restart
      // or a restock frees every place without rewriting the data.
      if (package.ReadLong() != session || package.ReadInt() != m_nview.GetZDO().GetInt(GenerationKey, 0))
      {
        return leases;
      }
      package.ReadInt(); // the next issued number, read by the server in ReadNextGrant
      double now = Now();
      int count = package.ReadInt();
      for (int i = 0; i < count; i++)
      {
        Lease lease = new()
        {
          Animal = package.ReadZDOID(),
          RequestId = package.ReadLong(),
          Expiry = package.ReadDouble(),
          Grant = package.ReadInt()
        };
        if (lease.Expiry > now)
        {
          leases.Add(lease);
        }
      }
      return leases;
    }

    private int ReadNextGrant()
    {
      byte[] data = m_nview.GetZDO().GetByteArray(LeasesKey, null);
      if (data == null)
      {
        return 0;
      }
      ZPackage package = new(data);
      package.ReadLong();
      package.ReadInt();
      return package.ReadInt();
    }

    private void Write(List<Lease> leases, int nextGrant)
    {
      ZDO zdo = m_nview.GetZDO();
      ZPackage package = new();
      package.Write(SessionId());
      package.Write(zdo.GetInt(GenerationKey, 0));
      package.Write(nextGrant);
      package.Write(leases.Count);
      foreach (Lease lease in leases)
      {
        package.Write(lease.Animal);
        package.Write(lease.RequestId);
        package.Write(lease.Expiry);
        package.Write(lease.Grant);
      }
      zdo.Set(LeasesKey, package.GetArray());
    }

    private static long SessionId()
    {
      if (!ZNet.instance)
      {
        return 0;
      }
      if (ZNet.instance.IsServer())
      {
        return ZNet.GetUID();
      }
      ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
      return serverPeer != null ? serverPeer.m_uid : 0;
    }

    public static double Now()
    {
      return ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0;
    }

    internal struct Lease
    {
      public ZDOID Animal;
      public long RequestId;
      public double Expiry;
      public int Grant;
    }
  }
}
