// Stand-in for the game's characters (not the real game): creatures with health, level and taming,
// humanoids with an inventory, their hits and attacks, and the game's interfaces for what a player
// can use, hover over, drive, take down or damage.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Gives characters health, level, taming and melee or projectile attacks that damage whatever
/// IDestructible their ray meets. All of it is far simpler than the game's classes: no networking,
/// resistances, stamina or animation drives any of it.
/// </summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}

public interface IDoodadController
{
    void OnUseStop(Player player);

    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);

    bool IsValid();
}

public interface IRemoved
{
    void OnRemoved();
}

public enum DestructibleType
{
    Default,
    Character
}

public interface IDestructible
{
    DestructibleType GetDestructibleType();

    void Damage(HitData hit);
}

public class HitData
{
    private Character m_attacker;
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public short m_toolTier;
    public float m_pushForce;

    public struct DamageTypes
    {
        public float m_blunt;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_poison;
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker;

    public Character GetAttacker() => m_attacker;

    /// <summary>
    /// Sums only six damage types; the game's HitData also carries others, such as pierce and
    /// slash.
    /// </summary>
    public float GetTotalDamage() => m_damage.m_blunt + m_damage.m_chop + m_damage.m_pickaxe + m_damage.m_fire + m_damage.m_frost + m_damage.m_poison;
}

public class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public readonly HashSet<int> m_effects = new();

    /// <summary>
    /// Only records the hash: no status effect is created, timed or applied here, and resetTime is
    /// ignored.
    /// </summary>
    public void AddStatusEffect(int nameHash, bool resetTime) => m_effects.Add(nameHash);
}

public class MonsterAI : MonoBehaviour
{
    public List<ItemDrop> m_consumeItems = new();
}

public class Tameable : MonoBehaviour
{
    private string m_text = "";

    public string GetText() => m_text;

    public void SetText(string text) => m_text = text;
}

public class Character : MonoBehaviour, IDestructible
{
    private static readonly List<Character> s_characters = new();
    private int m_level = 1;
    private float m_maxHealth;
    private float m_currentHealth;
    private bool m_tamed;
    public string m_name = "";
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 6f;
    // The prefab's health.
    public float m_health = 10f;
    public EffectList m_waterEffects = new();
    public ZNetView m_nview;
    public Rigidbody m_body;
    public SEMan m_seman;
    public Vector3 m_moveDir;
    // What the host's side says the character stands on.
    public Rigidbody m_lastGroundBody;
    public bool m_groundContact;
    public bool m_staggering;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan();
        m_maxHealth = m_currentHealth = m_health;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters) =>
        characters.AddRange(s_characters.Where(c => Vector3.Distance(c.transform.position, point) <= radius));

    // Starts, moves or stops the instances of a lasting effect, such as a swimmer's wake.
    public static void SetupContinuousEffect(Transform parent, Vector3 point, bool enabledEffect, EffectList effects, ref GameObject[] instances, Quaternion? rotation)
    {
        if (!enabledEffect)
        {
            foreach (GameObject instance in instances ?? new GameObject[0])
            {
                Destroy(instance);
            }
            instances = null;
            return;
        }
        instances ??= effects.Create(point, rotation ?? Quaternion.identity, parent);
        foreach (GameObject instance in instances)
        {
            instance.transform.position = point;
        }
    }

    public virtual bool IsPlayer() => false;

    public virtual bool IsAttached() => false;

    public bool IsDead() => m_currentHealth <= 0f;

    public bool IsTamed() => m_tamed;

    public void SetTamed(bool tamed) => m_tamed = tamed;

    public int GetLevel() => m_level;

    public void SetLevel(int level) => m_level = level;

    public float GetHealth() => m_currentHealth;

    public void SetHealth(float health) => m_currentHealth = health;

    public float GetMaxHealth() => m_maxHealth;

    public void SetMaxHealth(float health) => m_maxHealth = health;

    public bool IsStaggering() => m_staggering;

    public bool IsOnGround() => m_groundContact;

    // Sitting or riding keeps a character from moving (and attacking).
    public bool CanMove() => !IsAttached() && !IsStaggering();

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public SEMan GetSEMan() => m_seman;

    public Vector3 GetCenterPoint() => GetComponentInChildren<Collider>() is Collider body ? body.bounds.center : transform.position;

    // The nearest thing along the ray that is not part of this character.
    public bool RaycastPastSelf(Vector3 origin, Vector3 direction, float range, out RaycastHit hit)
    {
        var hits = new RaycastHit[16];
        int count = Physics.RaycastNonAlloc(origin, direction, hits, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        hit = hits.Take(count).FirstOrDefault(h => !h.collider.transform.IsChildOf(transform));
        return hit.collider != null;
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    /// <summary>
    /// Subtracts the raw total at once, with none of the game's resistances, blocking, network call
    /// or death handling.
    /// </summary>
    public void Damage(HitData hit) => m_currentHealth -= hit.GetTotalDamage();
}

public class Humanoid : Character
{
    public Inventory m_inventory;
    public Attack m_currentAttack;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory(8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    public bool InAttack() => m_currentAttack != null;
}

public class Attack
{
    public Humanoid m_character;
    public float m_attackRange = 2f;
    public float m_damage = 10f;
    // Degrees of spread at full draw and at none.
    public float m_projectileAccuracy = 2f;
    public float m_projectileAccuracyMin = 20f;
    public float m_projectileVel = 30f;
    // The spread the last shot was fired with.
    public float m_lastProjectileAccuracy;

    // Fires one projectile along the look, off by up to the spread.
    public void FireProjectileBurst()
    {
        // Always uses the full-draw spread and fires one projectile, without the game's draw-time
        // blend or projectile count.
        m_lastProjectileAccuracy = m_projectileAccuracy;
        Vector3 look = m_character is Player player ? player.GetLookDir() : m_character.transform.forward;
        Vector3 dir = Quaternion.AngleAxis(Random.insideUnitSphere.x * m_projectileAccuracy, Vector3.up) * look;
        var projectile = new GameObject("projectile").AddComponent<Projectile>();
        projectile.transform.position = m_character.GetCenterPoint();
        projectile.m_owner = m_character;
        projectile.m_damage = m_damage;
        projectile.m_vel = dir * m_projectileVel;
    }

    // Hits the first thing along the look within reach, past the attacker's own colliders.
    public void DoMeleeAttack()
    {
        Vector3 look = m_character is Player player ? player.GetLookDir() : m_character.transform.forward;
        if (m_character.RaycastPastSelf(m_character.GetCenterPoint(), look, m_attackRange, out RaycastHit hit))
        {
            var data = new HitData { m_point = hit.point, m_dir = look };
            data.m_damage.m_blunt = m_damage;
            data.SetAttacker(m_character);
            hit.collider.GetComponentInParent<IDestructible>()?.Damage(data);
        }
    }
}

public class Projectile : MonoBehaviour
{
    public Vector3 m_vel;
    public Character m_owner;
    public float m_damage;
    public float m_ttl = 4f;

    // Flies on, hitting the first thing in its way that isn't its owner.
    private void FixedUpdate()
    {
        Vector3 step = m_vel * Time.fixedDeltaTime;
        if (Physics.Raycast(transform.position, m_vel, out RaycastHit hit, step.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
            && !hit.collider.transform.IsChildOf(m_owner.transform))
        {
            var data = new HitData { m_point = hit.point, m_dir = m_vel.normalized };
            data.m_damage.m_blunt = m_damage;
            data.SetAttacker(m_owner);
            hit.collider.GetComponentInParent<IDestructible>()?.Damage(data);
            Destroy(gameObject);
            return;
        }
        transform.position += step;
    }

    private void Update()
    {
        if ((m_ttl -= Time.deltaTime) <= 0f)
        {
            Destroy(gameObject);
        }
    }
}
