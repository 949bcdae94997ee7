/*
 * Keeps a team of up to two pulling animals as plain fields in the sled's networked ZDO, and
 * derives the sled's speed, strength and acceleration from the animals that still have health.
 * Damage, regeneration while standing still (applied by the owner) and feeding (sent through an
 * RPC that the owner applies) change the stored health. Hitching copies a nearby creature's stats
 * and destroys the creature; unhitching spawns it again from its prefab. Every Set raises a
 * revision counter, and each client's Update compares that counter with the last one it saw, then
 * rebuilds stripped visual copies of the animals under the slot transforms. Update animates those
 * copies, LateUpdate places them on the ground or water, and FixedUpdate moves one shared
 * kinematic collider after them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyreRa;

public class HoverSled : MonoBehaviour
{
    public const int Slots = 2;
    /// <summary>
    /// Revision counter in the ZDO. Set raises it on every team change, so every client notices
    /// that it has to rebuild its animal models.
    /// </summary>
    private static readonly int s_revKey = "SoldaFen_rev".GetStableHashCode();

    /// Snapshot of one stored animal.
    public struct Animal
    {
        /// <summary>
        /// An empty prefab string in the ZDO marks an empty slot, and Get reports that slot as
        /// null.
        /// </summary>
        public string Prefab;
        public int Level;
        public float Health;
        public float MaxHealth;
        public string Name;

        /// <summary>
        /// Level 1 gives zero stars and level 3 gives two; a level below 1 is clamped to zero
        /// stars.
        /// </summary>
        public int Stars => Mathf.Max(0, Level - 1);

        /// <summary>
        /// An animal at zero health is exhausted. It stays on the sled and is shown, but it adds
        /// nothing to speed or strength.
        /// </summary>
        public bool Pulling => Health > 0f;
    }

    /// The two pulling slots.
    public Transform[] m_slots = new Transform[Slots];
    public Transform m_passengerSeat;
    /// <summary>
    /// Cargo container; CargoWeight reads its inventory and OnRemoved empties it onto the ground.
    /// </summary>
    public Container m_storage;

    private ZNetView m_nview;
    /// <summary>
    /// Sibling component that supplies rider state, current speed, the frame transform and the
    /// frame yaw.
    /// </summary>
    private HoverLog m_log;

    /// <summary>
    /// Collects fixed time until it reaches at least 2 s; the whole collected interval is then
    /// applied as one regeneration step.
    /// </summary>
    private float m_regenTimer;
    /// <summary>
    /// Starts at -1, which a stored revision never equals (it reads as 0 or more), so the first
    /// valid Update always builds the models.
    /// </summary>
    private int m_shownRev = -1;
    /// <summary>
    /// Position from the previous Update, used to measure visible speed on every client, whether or
    /// not it owns the object.
    /// </summary>
    private Vector3 m_lastPos;

    // locally rebuilt animal models
    private readonly Animator[] m_animators = new Animator[Slots];
    private readonly Transform[] m_visuals = new Transform[Slots];
    /// <summary>
    /// Per-slot countdown between stagger triggers for exhausted animals.
    /// </summary>
    private readonly float[] m_staggerTimer = new float[Slots];
    /// <summary>
    /// The creature's own water effect, with its live instances passed by ref to
    /// SetupContinuousEffect so they can be created, moved and turned off.
    /// </summary>
    private readonly EffectList[] m_wake = new EffectList[Slots];
    private readonly GameObject[][] m_wakeInstances = new GameObject[Slots][];
    /// <summary>
    /// Maps each animator parameter name to its type, so SetParam only sets parameters that the
    /// creature's controller really has.
    /// </summary>
    private readonly Dictionary<string, AnimatorControllerParameterType>[] m_params =
        new Dictionary<string, AnimatorControllerParameterType>[Slots];
    /// <summary>
    /// Shared inactive parent for instantiating creature prefabs. It is created once and kept
    /// across scene loads.
    /// </summary>
    private static GameObject s_scratch;
    /// <summary>
    /// Layer mask for the ground raycast, filled lazily; zero means it has not been computed yet.
    /// </summary>
    private static int s_footMask;

    /// <summary>
    /// Builds the hashed ZDO key for one field of one slot, e.g. slot 1 and "hp". The same slot and
    /// field give the same key on every client.
    /// </summary>
    private static int Key(int slot, string field) => $"SoldaFen_{slot}_{field}".GetStableHashCode();

    /// Solid stand-in for the whole team, one kinematic body that follows the animals.
    private GameObject m_teamBody;
    private Rigidbody m_teamRigidbody;

    /// <summary>
    /// Without a ZDO the component disables itself, so Update and the physics callbacks never run.
    /// Otherwise it registers the heal RPC, which TryFeed invokes and only the owner applies.
    /// </summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_log = GetComponent<HoverLog>();
        if (m_nview.GetZDO() == null)
        {
            enabled = false;
            return;
        }
        m_nview.Register<int, float>("SoldaFen_Heal", RPC_Heal);
    }

    /// <summary>
    /// Reads all five fields for a slot. It returns null when the view is invalid or the slot's
    /// prefab is empty, and missing fields default to level 1 and 1 health.
    /// </summary>
    public Animal? Get(int slot)
    {
        if (!m_nview.IsValid())
        {
            return null;
        }
        ZDO zdo = m_nview.GetZDO();
        string prefab = zdo.GetString(Key(slot, "prefab"), "");
        if (prefab.Length == 0)
        {
            return null;
        }
        return new Animal
        {
            Prefab = prefab,
            Level = zdo.GetInt(Key(slot, "level"), 1),
            Health = zdo.GetFloat(Key(slot, "hp"), 1f),
            MaxHealth = zdo.GetFloat(Key(slot, "max"), 1f),
            Name = zdo.GetString(Key(slot, "name"), "")
        };
    }

    /// <summary>
    /// Yields filled slots in slot order and skips empty ones, so a single animal may come from
    /// slot 1.
    /// </summary>
    public IEnumerable<Animal> Team()
    {
        for (int i = 0; i < Slots; i++)
        {
            if (Get(i) is { } animal)
            {
                yield return animal;
            }
        }
    }

    /// <summary>
    /// Writes every field, and a null animal clears the slot by writing an empty prefab. The
    /// revision bump at the end makes every client rebuild its models. Hitch and Unhitch claim
    /// ownership before calling this.
    /// </summary>
    private void Set(int slot, Animal? animal)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(Key(slot, "prefab"), animal?.Prefab ?? "");
        zdo.Set(Key(slot, "level"), animal?.Level ?? 0, false);
        zdo.Set(Key(slot, "hp"), animal?.Health ?? 0f);
        zdo.Set(Key(slot, "max"), animal?.MaxHealth ?? 0f);
        zdo.Set(Key(slot, "name"), animal?.Name ?? "");
        zdo.Set(s_revKey, zdo.GetInt(s_revKey, 0) + 1, false);
    }

    /// <summary>
    /// Clamps health to between 0 and the animal's max and does not touch the revision, so health
    /// changes never rebuild models; Update reads Pulling every frame instead. An empty slot is
    /// ignored.
    /// </summary>
    private void SetHealth(int slot, float health)
    {
        if (Get(slot) is { } animal)
        {
            m_nview.GetZDO().Set(Key(slot, "hp"), Mathf.Clamp(health, 0f, animal.MaxHealth));
        }
    }

    private static SledSpecies Species(string prefab) => SledSpecies.Get(prefab);

    // stats from animals that are healthy enough to pull

    public bool CanPull => Team().Any(a => a.Pulling);

    /// Top speed in m/s. Average of the pulling team, reduced when only one animal pulls.
    public float TopSpeed(bool onWater = false)
    {
        // Per-animal speed is species speed times the land or water factor times the star bonus.
        // Example: speed 8, factor 1, two stars, bonus 0.1 gives 8 × 1 × 1.2 = 9.6. An unknown
        // species counts as 6.
        List<float> speeds = Team().Where(a => a.Pulling).Select(a =>
        {
            SledSpecies species = Species(a.Prefab);
            if (species == null)
            {
                return 6f;
            }
            return species.Speed * (onWater ? species.Water : species.Land) *
                   (1f + CyreRaPlugin.StarSpeedBonus.Value * a.Stars);
        }).ToList();
        if (speeds.Count == 0)
        {
            return 0f;
        }
        // The speeds are averaged, and a lone puller is cut to 80%: a single 9.6 gives 7.68, while
        // 9.6 and 8 give 8.8.
        return speeds.Average() * (speeds.Count < 2 ? 0.8f : 1f);
    }

    public float Strength()
    {
        // Strength is summed rather than averaged, so a second animal always adds pull. An unknown
        // species counts as 50 before its star bonus.
        return Team().Where(a => a.Pulling)
            .Sum(a => (Species(a.Prefab)?.Strength ?? 50f) * (1f + CyreRaPlugin.StarStrengthBonus.Value * a.Stars));
    }

    /// <summary>
    /// Example: a total strength of 90 gives 3 + 90 / 30 = 6.
    /// </summary>
    public float Acceleration() => 3f + Strength() / 30f;

    /// Weight of the cargo.
    public float CargoWeight()
    {
        if (m_storage == null || m_storage.GetInventory() == null)
        {
            return 0f;
        }
        return m_storage.GetInventory().GetTotalWeight();
    }

    // ------------------------------------------------------------------ health

    /// Damage is split evenly over the animals that are still pulling.
    public void Hurt(float amount)
    {
        // The config multiplier is applied before the check below, so a multiplier of zero blocks
        // all damage.
        amount *= CyreRaPlugin.TeamDamage.Value;
        List<int> live = Enumerable.Range(0, Slots).Where(i => Get(i) is { Pulling: true }).ToList();
        if (amount <= 0f || live.Count == 0)
        {
            return;
        }
        foreach (int slot in live)
        {
            Animal animal = Get(slot)!.Value;
            // Example: 30 damage over two pulling animals takes 15 from each. Health may go below
            // zero here; SetHealth clamps it to 0, and the unclamped value decides the message.
            float health = animal.Health - amount / live.Count;
            SetHealth(slot, health);
            if (health <= 0f)
            {
                // The message goes only to the local player on the peer that called Hurt.
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize(DisplayName(animal) + " is exhausted! Feed it to get it pulling again"));
            }
        }
    }

    private void FixedUpdate()
    {
        // Runs on every client before the ownership check, so the team collider follows the
        // animals everywhere.
        MoveTeamBody();
        if (!m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        m_regenTimer += Time.fixedDeltaTime;
        if (m_regenTimer < 2f)
        {
            return;
        }
        float interval = m_regenTimer;
        m_regenTimer = 0f;
        // The timer is reset even when regeneration is skipped, so time spent moving is never
        // credited afterwards.
        if (m_log.Speed > 0.5f || CyreRaPlugin.TeamRegen.Value <= 0f)
        {
            return; // no regeneration while moving
        }
        for (int i = 0; i < Slots; i++)
        {
            if (Get(i) is { } animal && animal.Health < animal.MaxHealth)
            {
                // TeamRegen is a percent of max health per minute. Example: TeamRegen 5, max 100
                // and an interval of 2 s give 5 × 2 / 60 ≈ 0.17 health.
                SetHealth(i, animal.Health + animal.MaxHealth * CyreRaPlugin.TeamRegen.Value / 100f * interval / 60f);
            }
        }
    }

    /// Feeds every hurt animal one item of its food from the player's inventory.
    public bool TryFeed(Player player)
    {
        // Returns true if at least one animal was fed. Each hurt animal of a known species costs
        // one item per call.
        bool fed = false;
        for (int i = 0; i < Slots; i++)
        {
            if (Get(i) is not { } animal || animal.Health >= animal.MaxHealth)
            {
                continue; // nothing to feed
            }
            SledSpecies species = Species(animal.Prefab);
            if (species == null)
            {
                continue;
            }
            // The first food in the species list that the player carries is the one used.
            foreach (ItemDrop food in species.Food())
            {
                string name = food.m_itemData.m_shared.m_name;
                if (player.GetInventory().CountItems(name) > 0)
                {
                    player.GetInventory().RemoveItem(name, 1);
                    // The heal is a fraction of max health. It goes through the RPC so that the
                    // owner writes the ZDO, while the item is removed right away on the calling
                    // client.
                    m_nview.InvokeRPC("SoldaFen_Heal", i, animal.MaxHealth * CyreRaPlugin.FeedHeal.Value);
                    player.Message(MessageHud.MessageType.Center,
                        Localization.instance.Localize("Fed " + DisplayName(animal) + " " + name));
                    fed = true;
                    break;
                }
            }
        }
        return fed;
    }

    /// Whether any hurt animal has food for it in the player's inventory.
    public bool AnyHungry(Player player)
    {
        // Same conditions as TryFeed, but nothing is consumed; the result is only whether feeding
        // would succeed.
        return Team().Any(animal =>
            animal.Health < animal.MaxHealth &&
            Species(animal.Prefab) is { } species &&
            species.Food().Any(food => player.GetInventory().CountItems(food.m_itemData.m_shared.m_name) > 0));
    }

    private void RPC_Heal(long sender, int slot, float amount)
    {
        // Only the owner applies the heal; other peers that receive the call ignore it.
        if (m_nview.IsOwner() && Get(slot) is { } animal)
        {
            SetHealth(slot, animal.Health + amount);
        }
    }

    // ------------------------------------------------------------------ hitching

    /// Hitches the closest suitable animal into the first free slot. The
    /// creature does not have to be looked at.
    public void Hitch(Player player)
    {
        // Hitching and unhitching are refused while anyone rides the sled.
        if (m_log.HasRider)
        {
            player.Message(MessageHud.MessageType.Center, "Get everyone off the sled first");
            return;
        }
        // Lowest empty slot, or -1 when both slots are taken.
        int slot = Enumerable.Range(0, Slots).Where(i => !Get(i).HasValue).DefaultIfEmpty(-1).First();
        if (slot < 0)
        {
            player.Message(MessageHud.MessageType.Center, $"The team is full ([{CyreRaPlugin.UnhitchKey.Value}] to unhitch one)");
            return;
        }
        Character candidate = FindCandidate();
        if (candidate == null)
        {
            player.Message(MessageHud.MessageType.Center, "Bring a tamed wolf close, or harpoon a hare and drag it right up to the sled");
            return;
        }
        // Ownership is claimed before Set writes the ZDO.
        m_nview.ClaimOwnership();
        Hitch(slot, candidate, player);
    }

    /// Takes the most recently hitched animal off.
    public void Unhitch(Player player)
    {
        if (m_log.HasRider)
        {
            player.Message(MessageHud.MessageType.Center, "Get everyone off the sled first");
            return;
        }
        // Highest filled slot, so animals come off in reverse slot order.
        int slot = Enumerable.Range(0, Slots).Where(i => Get(i).HasValue).DefaultIfEmpty(-1).Last();
        if (slot < 0)
        {
            player.Message(MessageHud.MessageType.Center, "Nothing is hitched");
            return;
        }
        m_nview.ClaimOwnership();
        Unhitch(slot, player);
    }

    /// Tameable animals must be tamed and within range. Any other known species
    /// has to be brought within 3 m of the sled.
    private Character FindCandidate()
    {
        // Searches 6 m around the sled, leaving out players, dead creatures and species without a
        // sled definition. Tameable species must be tamed, and any other species must be within 3
        // m. The nearest match wins.
        List<Character> characters = new List<Character>();
        Character.GetCharactersInRange(transform.position, 6f, characters);
        return characters
            .Where(c => !c.IsPlayer() && !c.IsDead() && Species(Utils.GetPrefabName(c.gameObject)) != null)
            .Where(c => c.GetComponent<Tameable>() != null ? c.IsTamed() : Vector3.Distance(c.transform.position, transform.position) <= 3f)
            .OrderBy(c => Vector3.Distance(c.transform.position, transform.position))
            .FirstOrDefault();
    }

    private void Hitch(int slot, Character creature, Player player)
    {
        // Snapshots the creature's level and health; the name comes from its Tameable text, or
        // stays empty when it has none.
        Animal animal = new Animal
        {
            Prefab = Utils.GetPrefabName(creature.gameObject),
            Level = creature.GetLevel(),
            Health = creature.GetHealth(),
            MaxHealth = creature.GetMaxHealth(),
            Name = creature.GetComponent<Tameable>()?.GetText() ?? ""
        };
        Set(slot, animal);
        ZNetView creatureNview = creature.GetComponent<ZNetView>();
        if (creatureNview != null && creatureNview.IsValid())
        {
            // Takes ownership of the creature so the scene destroy removes it for every peer.
            creatureNview.ClaimOwnership();
            ZNetScene.instance.Destroy(creature.gameObject);
        }
        player.Message(MessageHud.MessageType.Center,
            Localization.instance.Localize(DisplayName(animal) + " is hitched to the sled"));
    }

    private void Unhitch(int slot, Player player)
    {
        // Callers pass only filled slots, so Value is always present here.
        Animal animal = Get(slot).Value;
        // The slot is cleared before the prefab lookup. If the prefab is not found, the slot stays
        // empty and no creature spawns.
        Set(slot, null);
        GameObject prefab = ZNetScene.instance.GetPrefab(animal.Prefab);
        if (prefab == null)
        {
            return;
        }
        // Spawns 0.3 m above the slot, facing the sled's forward direction.
        Vector3 position = m_slots[slot].position + Vector3.up * 0.3f;
        GameObject creature = Instantiate(prefab, position, Quaternion.LookRotation(transform.forward));
        Character character = creature.GetComponent<Character>();
        if (character != null)
        {
            character.SetLevel(animal.Level);
            character.SetMaxHealth(animal.MaxHealth);
            // At least 1 health, so an exhausted animal comes back alive.
            character.SetHealth(Mathf.Max(1f, animal.Health));
            Tameable tameable = creature.GetComponent<Tameable>();
            if (tameable != null)
            {
                // Only tameable species are re-tamed and get their name back; the others return
                // wild.
                character.SetTamed(true);
                if (animal.Name.Length > 0)
                {
                    tameable.SetText(animal.Name);
                }
            }
        }
        player.Message(MessageHud.MessageType.Center,
            Localization.instance.Localize(DisplayName(animal) + " is unhitched"));
    }

    /// <summary>
    /// Uses the stored name if there is one, then the prefab's Character name, and finally the raw
    /// prefab string.
    /// </summary>
    public static string DisplayName(Animal animal)
    {
        if (animal.Name.Length > 0)
        {
            return animal.Name;
        }
        GameObject prefab = ZNetScene.instance?.GetPrefab(animal.Prefab);
        return prefab?.GetComponent<Character>()?.m_name ?? animal.Prefab;
    }

    /// <summary>
    /// One line per animal, each starting with a newline: name, stars, then rounded health or a red
    /// "exhausted". A grey hint replaces the list when the team is empty, and the key hints always
    /// follow.
    /// </summary>
    public string TeamText()
    {
        string text = "";
        foreach (Animal animal in Team())
        {
            string stars = animal.Stars > 0 ? " " + new string('★', animal.Stars) : "";
            string health = animal.Pulling ? $"{animal.Health:0}/{animal.MaxHealth:0}" : "<color=red>exhausted</color>";
            text += $"\n{DisplayName(animal)}{stars}: {health}";
        }
        if (text.Length == 0)
        {
            text = "\n<color=#888888>No team: hitch tamed wolves or harpooned hares</color>";
        }
        return text + $"\n[<color=yellow><b>{CyreRaPlugin.HitchKey.Value}</b></color>] Hitch  " +
               $"[<color=yellow><b>{CyreRaPlugin.UnhitchKey.Value}</b></color>] Unhitch";
    }

    // ------------------------------------------------------------------ visuals

    private void Update()
    {
        if (!m_nview.IsValid())
        {
            return;
        }
        // The models are rebuilt only when the ZDO revision differs from the last one built here.
        int rev = m_nview.GetZDO().GetInt(s_revKey, 0);
        if (rev != m_shownRev)
        {
            m_shownRev = rev;
            RebuildTeam();
        }
        // speed of the sled since the last frame drives the run animation
        float speed = Time.deltaTime > 0f
            ? Vector3.Distance(transform.position, m_lastPos) / Time.deltaTime
            : 0f;
        m_lastPos = transform.position;
        for (int i = 0; i < Slots; i++)
        {
            Animator animator = m_animators[i];
            // The second test also catches animators whose Unity objects were destroyed but not
            // yet nulled.
            if (animator == null || !animator)
            {
                continue;
            }
            if (Get(i) is not { } animal)
            {
                continue;
            }
            // check the water at the animal's own model and set both flags
            Transform visual = m_visuals[i];
            bool inWater = visual != null && InWater(visual.position + Vector3.up * 0.3f);
            // The run speed is capped at 12 for pulling animals and 1.5 for exhausted ones, so
            // exhausted animals only walk.
            SetParam(i, "forward_speed", animal.Pulling ? Mathf.Min(speed, 12f) : Mathf.Min(speed, 1.5f));
            SetParam(i, "onGround", !inWater);
            SetParam(i, "inWater", inWater);
            if (!animal.Pulling)
            {
                // While an animal is exhausted, the stagger trigger fires every 2.5 s.
                m_staggerTimer[i] -= Time.deltaTime;
                if (m_staggerTimer[i] <= 0f)
                {
                    // exhausted animals stagger every few seconds
                    m_staggerTimer[i] = 2.5f;
                    SetParam(i, "stagger");
                }
            }
        }
    }

    private void LateUpdate()
    {
        if (s_footMask == 0)
        {
            // Computed once, on first use.
            s_footMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        }
        // Each animal follows the ground under its own slot.
        Quaternion heading = Heading();
        for (int i = 0; i < Slots; i++)
        {
            Transform visual = m_visuals[i];
            if (visual == null || !visual)
            {
                continue;
            }
            Vector3 slot = SlotPosition(i);
            // Casts down from 3 m above the higher of the slot and the sled, over 20 m and
            // ignoring triggers. If nothing is hit, it uses the terrain height, or the slot height
            // when there is no ZoneSystem.
            float ground = Physics.Raycast(
                new Vector3(slot.x, Mathf.Max(slot.y, transform.position.y) + 3f, slot.z),
                Vector3.down, out RaycastHit hit, 20f, s_footMask, QueryTriggerInteraction.Ignore)
                ? hit.point.y
                : ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(slot) : slot.y;
            float water = Floating.GetLiquidLevel(slot, 1f, LiquidType.All);
            // Example: ground at 10 and water at 11 means the model floats at 10.5. Water only 0.3
            // above the ground is waded, and the model stays on the ground.
            if (water > ground + 0.5f)
            {
                // swimmers are held a fixed offset below the surface
                ground = water - 0.5f;
            }
            // The model always takes the slot's horizontal position; only its height eases. The
            // lerp factor is 12 × deltaTime, about 0.2 per frame at 60 fps.
            Vector3 position = visual.position;
            position.x = slot.x;
            position.z = slot.z;

            // Snap on large height differences, otherwise ease toward the ground.
            position.y = Mathf.Abs(position.y - ground) > 2f
                ? ground
                : Mathf.Lerp(position.y, ground, Mathf.Min(1f, 12f * Time.deltaTime));
            // The rotation is yaw-only heading, so the frame's roll and pitch never tilt the
            // animals.
            visual.SetPositionAndRotation(position, heading);

            // the creature's own swim effect, placed on the water surface
            EffectList wake = m_wake[i];
            if (wake != null)
            {
                // The wake is on only while the water is above the ground height, and it sits at
                // the water surface.
                Character.SetupContinuousEffect(visual,
                    new Vector3(position.x, water, position.z), water > ground,
                    wake, ref m_wakeInstances[i], default);
            }
        }
    }

    /// Position of a pulling slot with the frame's roll and pitch taken out, so the
    /// animals stay level and only follow the frame's yaw.
    private Vector3 SlotPosition(int slot)
    {
        // Turns the slot into frame-local coordinates, scales it back to metres, then rotates it
        // by the frame yaw alone around the frame position.
        Transform frame = m_log.m_frame;
        Vector3 local = Vector3.Scale(frame.InverseTransformPoint(m_slots[slot].position), frame.lossyScale);
        return frame.position + Heading() * local;
    }

    private Quaternion Heading() => Quaternion.Euler(0f, m_log.FrameYaw(), 0f);

    /// <summary>
    /// True when the liquid level at the point is above the point itself.
    /// </summary>
    private static bool InWater(Vector3 point) => Floating.GetLiquidLevel(point, 1f, LiquidType.All) > point.y;

    /// <summary>
    /// The value's type must match the parameter's type: float for Float, bool for Bool, and null
    /// for Trigger. A missing parameter or a mismatch does nothing.
    /// </summary>
    private void SetParam(int slot, string name, object value = null)
    {
        Animator animator = m_animators[slot];
        if (animator == null ||
            m_params[slot] is not { } dict ||
            !dict.TryGetValue(name, out AnimatorControllerParameterType type))
        {
            return;
        }
        switch (value)
        {
            case float f when type == AnimatorControllerParameterType.Float:
                animator.SetFloat(name, f);
                break;
            case bool b when type == AnimatorControllerParameterType.Bool:
                animator.SetBool(name, b);
                break;
            case null when type == AnimatorControllerParameterType.Trigger:
                animator.SetTrigger(name);
                break;
        }
    }

    // ------------------------------------------------------------------ collision

    private void UpdateTeamBody()
    {
        // The body exists whenever any model does, exhausted animals included.
        bool pulling = m_visuals.Any(v => v != null);
        if (pulling && m_teamBody == null)
        {
            // Placed on the sled's layer and kinematic, so it is moved rather than simulated.
            m_teamBody = new GameObject("SoldaFen_TeamBody") { layer = gameObject.layer };
            m_teamBody.transform.SetPositionAndRotation(transform.position, transform.rotation);
            m_teamRigidbody = m_teamBody.AddComponent<Rigidbody>();
            m_teamRigidbody.isKinematic = true;
            m_teamRigidbody.interpolation = RigidbodyInterpolation.Interpolate;
            BoxCollider box = m_teamBody.AddComponent<BoxCollider>();
            box.size = new Vector3(1.9f, 1f, 1.8f);
            box.center = new Vector3(0f, 0.6f, 0f);
            // Ignores the sled's own colliders, so the box never pushes against its own sled.
            foreach (Collider existing in GetComponentsInChildren<Collider>(true))
            {
                Physics.IgnoreCollision(box, existing);
            }
            // The hitbox receives the log reference from this sled.
            m_teamBody.AddComponent<SledTeamHitbox>().m_log = m_log;
        }
        if (m_teamBody != null)
        {
            // Deactivated when no models exist; MoveTeamBody then skips it.
            m_teamBody.SetActive(pulling);
        }
    }

    private void MoveTeamBody()
    {
        if (m_teamRigidbody == null || !m_teamBody.activeSelf)
        {
            return;
        }
        // centre of the slots, at the height of the animal models where they exist
        Vector3 centre = Vector3.zero;
        for (int i = 0; i < Slots; i++)
        {
            Vector3 slot = SlotPosition(i);
            Transform visual = m_visuals[i];
            if (visual != null && visual)
            {
                slot.y = visual.position.y;
            }
            centre += slot;
        }
        // MovePosition and MoveRotation on a kinematic, interpolated body move it smoothly within
        // physics steps.
        m_teamRigidbody.MovePosition(centre / Slots);
        m_teamRigidbody.MoveRotation(Heading());
    }

    private void OnDestroy()
    {
        // Wake instances and the team body are not children of the sled, so they are destroyed
        // here.
        foreach (GameObject[] instances in m_wakeInstances)
        {
            foreach (GameObject instance in instances ?? System.Array.Empty<GameObject>())
            {
                if (instance != null)
                {
                    Destroy(instance);
                }
            }
        }
        if (m_teamBody != null)
        {
            Destroy(m_teamBody);
        }
    }

    private void RebuildTeam()
    {
        // Clears every slot fully, then recreates the models from the current ZDO.
        for (int i = 0; i < Slots; i++)
        {
            foreach (Transform child in m_slots[i].Cast<Transform>().ToList())
            {
                Destroy(child.gameObject);
            }
            m_animators[i] = null;
            EffectList previousWake = m_wake[i];
            // Turns off the old wake through its own effect list before the references are
            // dropped, so its instances are not left running.
            if (previousWake != null && m_visuals[i] is { } previous && previous)
            {
                Character.SetupContinuousEffect(previous, previous.position, false, previousWake,
                    ref m_wakeInstances[i], default);
            }
            m_wake[i] = null;
            m_wakeInstances[i] = null;
            m_visuals[i] = null;
            m_params[i] = null;
            if (Get(i) is not { } animal)
            {
                continue;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(animal.Prefab);
            if (prefab == null)
            {
                continue;
            }
            // instantiate under an inactive parent and strip it before parenting to the slot
            if (s_scratch == null)
            {
                s_scratch = new GameObject("SoldaFen_Scratch");
                s_scratch.SetActive(false);
                DontDestroyOnLoad(s_scratch);
            }
            // Keeps the water effect only when the creature's list has entries.
            m_wake[i] = prefab.GetComponent<Character>()?.m_waterEffects is { } wake && wake.HasEffects() ? wake : null;
            // Instantiating under an inactive parent stops the copy's components from waking
            // before StripToVisual removes them.
            GameObject creature = Instantiate(prefab, s_scratch.transform, false);
            HoverLogPrefabs.StripToVisual(creature);
            creature.transform.SetParent(m_slots[i], false);
            creature.transform.localPosition = Vector3.zero;
            creature.transform.localRotation = Quaternion.identity;
            // Grows 6% per star: two stars gives a scale of 1.12.
            creature.transform.localScale = Vector3.one * (1f + 0.06f * animal.Stars);
            m_visuals[i] = creature.transform;
            foreach (Transform t in creature.GetComponentsInChildren<Transform>(true))
            {
                // Moves every child onto the sled's layer.
                t.gameObject.layer = gameObject.layer;
            }
            if (creature.GetComponentInChildren<Animator>(true) is { } animator)
            {
                // Animation events are turned off so they do not call into components removed by
                // StripToVisual.
                animator.fireEvents = false;
                m_animators[i] = animator;
                m_params[i] = animator.parameters.ToDictionary(p => p.name, p => p.type);
            }
        }
        // Runs after every slot is rebuilt, so the collider matches the final set of models.
        UpdateTeamBody();
    }

    public void OnRemoved()
    {
        // Drops every stack 0.8 m above the sled, then empties the inventory.
        if (m_storage != null && m_storage.GetInventory() is { } inventory)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
            {
                ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up * 0.8f, Quaternion.identity);
            }
            inventory.RemoveAll();
        }
        Player player = Player.m_localPlayer;
        for (int i = 0; i < Slots; i++)
        {
            // Animals are respawned only when there is a local player to receive the messages.
            if (Get(i) != null && player != null)
            {
                Unhitch(i, player);
            }
        }
    }

    public void SeatPassenger(Player player)
    {
        // Seats the player at the passenger seat with the chair attach animation.
        player.AttachStart(m_passengerSeat, gameObject, false, false, true, "attach_chair",
            new Vector3(0.9f, 0.5f, 0f));
    }
}
