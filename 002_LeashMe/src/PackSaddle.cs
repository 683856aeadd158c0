/*
 * Adds a second saddle slot to tamed lox, recorded in one ZDO value: the id of the player who
 * strapped it, or 0 for none. Attach puts the component on each valid lox. Init registers two RPCs
 * that act only on the ZDO owner, so TryUseItem and RequestRemove on any client just send
 * requests. Every client follows the stored value through Update, which shows or hides the visual
 * when it changes. The visual comes once from an asset bundle and is parented to the vanilla
 * saddle's mount bone. The cargo container is built on first show from the chest prefab's size and
 * effects. TryCheckAccess limits that chest to the owner, and death drops both the cargo and the
 * item.
 */
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace LeashMe
{
    /// <summary>
    /// Lox pack saddle: a separate saddle slot on every tamed lox with its own owner, cargo chest
    /// and visual. It excludes the vanilla saddle: neither can be strapped on while the other is.
    /// The cargo copies the reinforced chest's layout and effects.
    /// </summary>
    internal class PackSaddle : MonoBehaviour
    {
        /// <summary>
        /// GetStableHashCode yields the same key on every machine, so all peers read the same ZDO
        /// field.
        /// </summary>
        private static readonly int OwnerKey = "LeashMe_packOwner".GetStableHashCode();
        private const string LoxPrefabName = "Lox";
        private const string BundleName = "leashme";
        private const string VisualName = "LoxPackVisual";
        private const string RpcAdd = "LeashMe_AddPack";
        private const string RpcRemove = "LeashMe_RemovePack";
        private const string MountBoneName = "Mount";
        private const string ChestPrefabName = "piece_chest";

        /// <summary>How far the visual sits below the mount point.</summary>
        private const float SinkDepth = 0.1f;

        /// <summary>
        /// Child names in the visual. The top bags are only checked for presence, while the bottom
        /// bags and bedroll toggle with fill level.
        /// </summary>
        private const string LeftTop = "Cargo_Left_Top";
        private const string RightTop = "Cargo_Right_Top";
        private const string LeftBottom = "Cargo_Left_Bottom";
        private const string RightBottom = "Cargo_Right_Bottom";
        private const string Bedroll = "Cargo_Bedroll";

        /// <summary>
        /// Shared by all lox, so the bundle loads at most once; s_visualMissing stops retries after
        /// a failed load.
        /// </summary>
        private static GameObject s_visualPrefab;
        private static bool s_visualMissing;

        private Tameable m_tameable;
        private Container m_container;
        private GameObject m_holder;
        private GameObject m_bottomLeft;
        private GameObject m_bottomRight;
        private GameObject m_bedroll;
        /// <summary>
        /// Last applied strapped state. It starts false, so a lox that loads already strapped
        /// builds its visual on the first UpdateShown.
        /// </summary>
        private bool m_shown;

        public Tameable Tameable => m_tameable;

        /// <summary>
        /// Requires a valid net view, the lox prefab name and no existing component, so repeated
        /// calls for one lox add only one component.
        /// </summary>
        public static void Attach(Tameable tameable)
        {
            if (tameable.m_nview.IsValid() && Utils.GetPrefabName(tameable.gameObject) == LoxPrefabName &&
                !tameable.GetComponent<PackSaddle>())
            {
                tameable.gameObject.AddComponent<PackSaddle>().Init(tameable);
            }
        }

        /// <summary>Zdo-backed owner id; reads identically on every machine, 0 when empty.</summary>
        public static long GetOwner(ZNetView nview)
        {
            // A missing or invalid view reads as 0, the same as no saddle.
            return nview && nview.IsValid() ? nview.GetZDO().GetLong(OwnerKey) : 0L;
        }

        /// <summary>The local player's profile id, 0 outside a game.</summary>
        public static long LocalPlayerId => Game.instance ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;

        /// <summary>
        /// Outside a game LocalPlayerId is 0, so this is then true exactly when no saddle is
        /// strapped.
        /// </summary>
        public bool IsLocalOwner => GetOwner(m_tameable.m_nview) == LocalPlayerId;

        /// <summary>
        /// A lox whose container was never built counts as empty.
        /// </summary>
        public bool IsCargoEmpty => !m_container || m_container.GetInventory().NrOfItems() == 0;

        public string GetCargoHoverText()
        {
            return m_container ? m_container.GetHoverText() : Localization.instance.Localize("$leashme_packsaddle");
        }

        public bool OpenCargo(Humanoid user)
        {
            // False when no container has been built yet.
            return m_container && m_container.Interact(user, false, false);
        }

        /// <summary>
        /// Access check for pack saddle chests: only the player who strapped the saddle may open the
        /// cargo. Returns false for any other container.
        /// </summary>
        public static bool TryCheckAccess(Container container, long playerId, ref bool result)
        {
            // The container uses the lox's net view (see BuildContainer), so the component is
            // found through it; comparing m_container rejects any other container on that view.
            var saddle = container.m_nview ? container.m_nview.GetComponent<PackSaddle>() : null;
            if (!saddle || saddle.m_container != container)
            {
                return false;
            }

            // Id 0 never gets access, even though an unstrapped lox also stores 0.
            result = playerId != 0L && GetOwner(container.m_nview) == playerId;
            return true;
        }

        /// <summary>
        /// Straps the pack saddle item onto a tamed lox with no saddle, and refuses the vanilla saddle
        /// while a pack saddle is strapped. Returns false with no output when the interaction is not
        /// this system's.
        /// </summary>
        public static bool TryUseItem(Tameable tameable, Humanoid user, ItemDrop.ItemData item, ref bool result)
        {
            // result is the interaction outcome for the caller; the return value says whether this
            // method decided it.
            var saddle = tameable.GetComponent<PackSaddle>();
            if (PackSaddleItem.IsPackSaddle(item))
            {
                // Returns false so the item falls through to the normal handling.
                if (!saddle || !tameable.IsTamed())
                {
                    return false;
                }

                result = true;
                // Refused while either saddle is on; the item stays in the inventory.
                if (tameable.HaveSaddle() || GetOwner(tameable.m_nview) != 0L)
                {
                    user.Message(MessageHud.MessageType.Center, tameable.GetHoverName() + " $hud_saddle_already");
                    return true;
                }

                // Sends the local id to the ZDO owner, which stores it in RPC_Add; the item is
                // removed here at once.
                tameable.m_nview.InvokeRPC(RpcAdd, LocalPlayerId);
                user.GetInventory().RemoveOneItem(item);
                user.Message(MessageHud.MessageType.Center, tameable.GetHoverName() + " $leashme_packsaddle_ready");
                return true;
            }

            // Blocks the vanilla saddle while the pack saddle is on; the opposite case is the
            // HaveSaddle check above.
            if (saddle && IsVanillaSaddle(tameable, item) && GetOwner(tameable.m_nview) != 0L)
            {
                result = true;
                user.Message(MessageHud.MessageType.Center, tameable.GetHoverName() + " $hud_saddle_already");
                return true;
            }

            return false;
        }

        public static bool IsVanillaSaddle(Tameable tameable, ItemDrop.ItemData item)
        {
            // Compared by the shared name of the lox's configured saddle item.
            return item != null && tameable.m_saddleItem &&
                   item.m_shared.m_name == tameable.m_saddleItem.m_itemData.m_shared.m_name;
        }

        public void RequestRemove(Humanoid user)
        {
            // The user's position lets the returned item fly toward them.
            m_tameable.m_nview.InvokeRPC(RpcRemove, LocalPlayerId, user.transform.position);
        }

        private void Init(Tameable tameable)
        {
            m_tameable = tameable;
            // Registered on every peer; the handlers do nothing unless this peer owns the ZDO.
            m_tameable.m_nview.Register<long>(RpcAdd, RPC_Add);
            m_tameable.m_nview.Register<long, Vector3>(RpcRemove, RPC_Remove);

            // Cargo spills when the lox dies, at the vanilla saddle offset.
            var character = GetComponent<Character>();
            if (character)
            {
                character.m_onDeath += OnDeath;
            }

            // Applies the stored state at once, before the first Update.
            UpdateShown();
        }

        private void RPC_Add(long sender, long playerId)
        {
            // The same checks as TryUseItem, repeated on the owner because the state may have
            // changed since the request was sent.
            if (!m_tameable.m_nview.IsOwner() || m_tameable.HaveSaddle() || GetOwner(m_tameable.m_nview) != 0L)
            {
                return;
            }

            m_tameable.m_nview.GetZDO().Set(OwnerKey, playerId);
        }

        private void RPC_Remove(long sender, long playerId, Vector3 userPoint)
        {
            // Only the player who strapped it can remove it, and only while the item prefab exists
            // to give back.
            if (!m_tameable.m_nview.IsOwner() || playerId == 0L || GetOwner(m_tameable.m_nview) != playerId ||
                !PackSaddleItem.Prefab)
            {
                return;
            }

            if (m_container)
            {
                // Load refreshes the inventory before the empty check.
                m_container.Load();
            }

            // Cargo keeps the saddle on, and nothing is sent back to the requester.
            if (!IsCargoEmpty)
            {
                return;
            }

            m_tameable.m_nview.GetZDO().Set(OwnerKey, 0L);
            // The direction from lox to user, which SpawnItem flattens to aim the item.
            SpawnItem(userPoint - transform.position);
        }

        private void OnDeath()
        {
            // Runs only on the ZDO owner and only while a pack saddle is strapped.
            if (!m_tameable.m_nview.IsValid() || !m_tameable.m_nview.IsOwner() ||
                GetOwner(m_tameable.m_nview) == 0L)
            {
                return;
            }

            if (m_container)
            {
                // Moved to the saddle drop offset first, so the cargo drops there and not at the
                // lox origin where the holder sits.
                m_container.transform.position = transform.TransformPoint(m_tameable.m_dropSaddleOffset);
                m_container.Load();
                if (PackSaddleCrate.Prefab)
                {
                    // With the crate prefab the items are dropped into it; otherwise they drop
                    // loose.
                    m_container.DropAllItems(PackSaddleCrate.Prefab);
                }
                else
                {
                    m_container.DropAllItems();
                }
            }

            if (PackSaddleItem.Prefab)
            {
                SpawnItem(Vector3.zero);
            }
        }

        /// <summary>Launches the item upward, and toward the given direction when it is long enough.</summary>
        private void SpawnItem(Vector3 flyDirection)
        {
            // SinkDepth also serves as the minimum direction length. A user 3 m away sideways
            // gives up plus a unit horizontal vector, about 1.41 long before scaling by
            // m_dropItemVel. OnDeath's zero vector gives straight up.
            var drop = Instantiate(PackSaddleItem.Prefab, transform.TransformPoint(m_tameable.m_dropSaddleOffset),
                Quaternion.identity).GetComponent<Rigidbody>();
            if (drop)
            {
                var velocity = Vector3.up;
                if (flyDirection.magnitude > SinkDepth)
                {
                    flyDirection.y = 0;
                    velocity += flyDirection.normalized;
                }

                drop.AddForce(velocity * m_tameable.m_dropItemVel, ForceMode.VelocityChange);
            }
        }

        private void Update()
        {
            // Polling is how peers other than the ZDO owner learn of strapping and removal;
            // UpdateShown returns at once when nothing changed.
            UpdateShown();
        }

        private void UpdateShown()
        {
            var strapped = GetOwner(m_tameable.m_nview) != 0L;
            if (strapped == m_shown)
            {
                return;
            }

            if (strapped && !m_holder)
            {
                BuildVisual();
            }

            // When no visual could be built, m_shown stays unchanged and the next frame tries
            // again; once the bundle is marked missing, that retry is only the cached check.
            if (!m_holder)
            {
                return;
            }

            // Only the visual is hidden; the container holder hangs off the lox and is reused when
            // the saddle is strapped again.
            m_shown = strapped;
            m_holder.SetActive(strapped);
            if (strapped)
            {
                if (!m_container)
                {
                    BuildContainer();
                }

                UpdateCargo();
            }
        }

        /// <summary>Shows more cargo as the chest fills: the bedroll with any item, the lower bags past half and three quarters.</summary>
        private void UpdateCargo()
        {
            // Capacity falls back to 1 so the thresholds still work without a container. For a
            // 24-slot chest the bedroll shows from 1 item, the bottom left from 13 and the bottom
            // right from 19.
            var items = m_container ? m_container.GetInventory().NrOfItems() : 0;
            var capacity = m_container ? m_container.m_width * m_container.m_height : 1;
            if (m_bedroll)
            {
                m_bedroll.SetActive(items > 0);
            }

            if (m_bottomLeft)
            {
                m_bottomLeft.SetActive(items * 2 > capacity);
            }

            if (m_bottomRight)
            {
                m_bottomRight.SetActive(items * 4 > capacity * 3);
            }
        }

        private void BuildContainer()
        {
            var prefab = PrefabManager.Instance.GetPrefab(ChestPrefabName);
            var source = prefab ? prefab.GetComponent<Container>() : null;
            if (!source)
            {
                Jotunn.Logger.LogError("Reinforced chest not found; pack saddle has no cargo.");
                return;
            }

            // Configured while inactive so Awake sees the final settings.
            var holder = new GameObject("LeashMe_PackSaddleCargo");
            holder.SetActive(false);
            holder.transform.SetParent(transform, false);
            m_container = holder.AddComponent<Container>();
            m_container.m_name = "$leashme_packsaddle";
            m_container.m_bkg = source.m_bkg;
            m_container.m_width = source.m_width;
            m_container.m_height = source.m_height;
            m_container.m_openEffects = source.m_openEffects;
            m_container.m_closeEffects = source.m_closeEffects;

            // Private, with no guard stone check and no self-destruction when empty, since an
            // empty chest is its normal state.
            m_container.m_privacy = Container.PrivacySetting.Private;
            m_container.m_checkGuardStone = false;
            m_container.m_autoDestroyEmpty = false;
            // Uses the lox's net view, so the inventory lives in the lox's ZDO and TryCheckAccess
            // finds this component through it.
            m_container.m_rootObjectOverride = m_tameable.m_nview;
            holder.SetActive(true);
            // Every inventory change refreshes the bag visuals.
            m_container.GetInventory().m_onChanged += UpdateCargo;
        }

        private void BuildVisual()
        {
            var prefab = GetVisualPrefab();
            if (!prefab)
            {
                return;
            }

            // Left inactive; UpdateShown activates it right after the build.
            m_holder = new GameObject("LeashMe_PackSaddle");
            m_holder.SetActive(false);
            var mountBone = GetSaddleBone();
            var restBone = mountBone ? FindRestBone(mountBone) : null;
            if (restBone)
            {
                // Maps the prefab root's space, lowered by SinkDepth, into the rest bone's space.
                // The visual therefore sits where the creature root is in the rest pose but
                // follows the live bone as it animates.
                var pose = restBone.worldToLocalMatrix * restBone.root.localToWorldMatrix *
                            Matrix4x4.Translate(Vector3.down * SinkDepth);
                m_holder.transform.SetParent(mountBone, false);
                m_holder.transform.localPosition = pose.GetColumn(3);
                m_holder.transform.localRotation = pose.rotation;
                m_holder.transform.localScale = pose.lossyScale;
            }
            else
            {
                m_holder.transform.SetParent(transform, false);
                m_holder.transform.localPosition = Vector3.down * SinkDepth;
            }

            var visual = Instantiate(prefab, m_holder.transform, false);
            var parts = visual.GetComponentsInChildren<Transform>(true);
            // Searches inactive children too; missing parts stay null and UpdateCargo skips them.
            GameObject Part(string name) => parts.FirstOrDefault(t => t.name == name)?.gameObject;
            m_bottomLeft = Part(LeftBottom);
            m_bottomRight = Part(RightBottom);
            m_bedroll = Part(Bedroll);
            if (!Part(LeftTop) || !Part(RightTop) || !m_bottomLeft || !m_bottomRight || !m_bedroll)
            {
                Jotunn.Logger.LogWarning("Pack saddle visual: cargo parts missing.");
            }

            // Added after the visual, so every mesh in it gets a box.
            AddHoverColliders(visual);
        }

        /// <summary>
        /// Adds a trigger box per mesh on the vanilla saddle collider's layer (the creature's layer
        /// without one), so the pack parts can be hovered. The mesh's scale signs are carried over
        /// for mirrored parts.
        /// </summary>
        private void AddHoverColliders(GameObject visual)
        {
            // Takes the vanilla saddle collider's layer, falling back to the creature's own layer.
            var vanilla = m_tameable.m_saddle ? m_tameable.m_saddle.GetComponentInChildren<Collider>(true) : null;
            if (!vanilla)
            {
                Jotunn.Logger.LogWarning("Vanilla saddle collider not found; pack saddle uses the creature layer.");
            }

            foreach (var filter in visual.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = filter.sharedMesh;
                if (!mesh)
                {
                    continue;
                }

                var scale = filter.transform.lossyScale;
                // For a part mirrored on x this is (-1,1,1). Scaling the holder by it makes the
                // holder's lossy scale positive on every axis. Pre-scaling the centre cancels, so
                // the box still lands on the mesh bounds.
                var mirror = new Vector3(Mathf.Sign(scale.x), Mathf.Sign(scale.y), Mathf.Sign(scale.z));
                var holder = new GameObject("LeashMe_Hover")
                {
                    layer = vanilla ? vanilla.gameObject.layer : gameObject.layer
                };
                holder.transform.SetParent(filter.transform, false);
                holder.transform.localScale = mirror;
                var box = holder.AddComponent<BoxCollider>();
                box.center = Vector3.Scale(mesh.bounds.center, mirror);
                box.size = mesh.bounds.size;
                // Triggers add no physical collision with the lox or players.
                box.isTrigger = true;
                holder.AddComponent<PackSaddleHover>().Init(this);
            }
        }

        /// <summary>
        /// Finds the bone with the same path below the creature in the lox prefab; its rest pose
        /// places the visual.
        /// </summary>
        private Transform FindRestBone(Transform bone)
        {
            // Builds the bone's path relative to this lox, such as A/B/Mount. A bone outside this
            // lox leaves parent null and skips the prefab search.
            var path = bone.name;
            var parent = bone.parent;
            for (; parent && parent != transform; parent = parent.parent)
            {
                path = parent.name + "/" + path;
            }

            var loxPrefab = parent ? PrefabManager.Instance.GetPrefab(LoxPrefabName) : null;
            var rest = loxPrefab ? loxPrefab.transform.Find(path) : null;
            if (!rest)
            {
                Jotunn.Logger.LogWarning("Lox mount bone not found in the prefab; pack saddle sits on the creature root.");
            }

            return rest;
        }

        private Transform GetSaddleBone()
        {
            // Includes inactive children, so the bound Mount bone is found even while the vanilla
            // saddle is hidden.
            var renderer = m_tameable.m_saddle ? m_tameable.m_saddle.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            var bone = renderer ? renderer.bones.FirstOrDefault(b => b && b.name == MountBoneName) : null;
            if (!bone)
            {
                Jotunn.Logger.LogWarning("Lox mount bone not found; pack saddle sits on the creature root.");
            }

            return bone;
        }

        private static GameObject GetVisualPrefab()
        {
            // After a failed load this keeps returning null without reloading.
            if (s_visualPrefab || s_visualMissing)
            {
                return s_visualPrefab;
            }

            var bundle = AssetUtils.LoadAssetBundleFromResources(BundleName, typeof(PackSaddle).Assembly);
            s_visualPrefab = bundle ? bundle.LoadAsset<GameObject>(VisualName) : null;
            if (bundle)
            {
                // Unload(false) releases the bundle but keeps the loaded assets, so the prefab
                // stays usable.
                bundle.Unload(false);
            }

            if (!s_visualPrefab)
            {
                s_visualMissing = true;
                Jotunn.Logger.LogError("Pack saddle visual not found in asset bundle.");
            }
            else
            {
                // Runs once on the cached prefab, so every instance is built from the replaced
                // materials.
                VanillaMaterials.ReplacePlaceholders(s_visualPrefab);
            }

            return s_visualPrefab;
        }
    }
}
