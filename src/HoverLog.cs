using System.Collections.Generic;
using UnityEngine;

namespace CyreRa;

public class HoverLog : MonoBehaviour, Interactable, Hoverable, IDoodadController, IRemoved, IDestructible
{
  public string m_variant = "";

  private const float FreeFallMargin = 1.5f, RamCooldown = 0.6f;
  private static readonly int s_fuelKey = "CyreRa_fuel".GetStableHashCode();
  private static readonly int s_coreKey = "CyreRa_core".GetStableHashCode();
  private static readonly int s_wearKey = "CyreRa_wear".GetStableHashCode();
  private static readonly int s_wreckedKey = "CyreRa_wrecked".GetStableHashCode();
  private static readonly RaycastHit[] s_hits = new RaycastHit[16];
  private static int s_groundMask;
  private static int s_terrainMask;
  private static int s_passThroughLayer = -1;

  private Quaternion m_disguiseOffset = Quaternion.identity;
  public Vector3 m_detachOffset = new(0f, 0.6f, -1f);
  public float m_maxUseRange = 4f;
  public Transform m_attachPoint;
  public Transform m_frame;

  private ZNetView m_nview;
  private Rigidbody m_body;
  private ZSyncTransform m_sync;
  private HoverSled m_sled;
  private HoverLogVariant m_v;

  // driver input, as applied by the controls
  private Vector3 m_moveInput;
  private Vector3 m_lookDir;
  private bool m_boost;
  private bool m_brake;
  private bool m_crouchHeld;
  private bool m_hopQueued;
  private bool m_freeLook;
  private bool m_exhausted;

  // flight state
  private float m_yaw;
  private float m_pitch;
  private float m_roll;
  private float m_swimPhase;
  private bool m_airborne;
  private bool m_wasInAir;
  private float m_cushion;
  private float m_cushionLength = 1f;
  private Vector3 m_driveVelocity;
  private Vector3 m_smoothUp = Vector3.up;
  private int m_airHopsUsed;
  private float m_validUserTimer;
  private bool m_haveValidUser;
  private int m_solidLayer = -1;

  // poison trail: recent points and when they were laid
  private readonly List<(Vector3, float)> m_cloud = new();
  private float m_cloudTimer;

  // the variant's own small lift over the top-of-carriage seat
  public float m_seatLift;
  private float m_offsetCheckTimer;

  // rebuild the collider to suit a disguise's look and size
  private int m_sizedFor;

  public Transform Frame => m_frame;

  internal void SetDisguiseOffset(Quaternion offset)
  {
    m_disguiseOffset = offset;
    // The frame is counter-rotated so the visible log keeps pointing along the heading while the
    // body carries the disguise offset.
    m_frame.localRotation = Quaternion.Inverse(offset);
    MatchDisguiseSize();
  }

  // fit the frame and its colliders to the physical twin this log copies
  private void MatchDisguiseSize()
  {
    // The disguise is read from the zdo's prefab, so without a valid view or a known variant there
    // is nothing to size against.
    if (m_v == null || !m_nview.IsValid())
      return;
    int prefab = m_nview.GetZDO().GetPrefab();
    // Resizing only when the prefab changes; Update calls this every second on non-owners through
    // SetDisguiseOffset.
    if (prefab == m_sizedFor)
      return;
    m_sizedFor = prefab;
    (float length, float width)? size = HoverLogDisguise.SizeOf(prefab);
    if (size == null)
    {
      m_frame.localScale = Vector3.one; // homemade: the prefabs own size
      return;
    }
    // Example: a twin 4 m long over a 2 m log gives 4 * 0.9 / 2 = 1.8 along the length; scales
    // below 1 are raised to 1, so a disguise never shrinks the log.
    const float share = 0.9f; // keep a little body past the wheels
    float lengthScale = Mathf.Max(1f, size.Value.length * share / m_v.Length);
    float widthScale = Mathf.Max(1f, size.Value.width * share / (0.45f * m_v.Thickness));
    m_frame.localScale = new Vector3(widthScale, widthScale, lengthScale);
    if (m_frame.GetComponent<CapsuleCollider>() is CapsuleCollider capsule)
    {
      // The frame scale multiplies the collider, so dividing by it keeps the capsule's world size
      // at the variant's own thickness and 0.9 of its length.
      capsule.radius = 0.225f * m_v.Thickness / widthScale;
      capsule.height = 0.9f * m_v.Length / lengthScale;
    }
    if (m_frame.Find("deck")?.GetComponent<BoxCollider>() is BoxCollider deck)
    {
      Vector3 deckSize = deck.size;
      // Only the deck's length is rescaled; its width and height stay as authored and grow with
      // the frame scale.
      deckSize.z = 0.8f * m_v.Length / lengthScale;
      deck.size = deckSize;
    }
  }

  // true when a player is actually aboard
  internal bool HasRider
  {
    get
    {
      CalculateHaveValidUser();
      return m_haveValidUser;
    }
  }

  // at rest the log hovers lower, reaching full height at half its top speed
  private float MovingHeightFactor(Vector3 vel)
  {
    // Example: with a top speed of 10, moving at 5 m/s or faster gives 1 and full height; standing
    // still gives the configured rest height.
    float moving = Mathf.Clamp01(new Vector3(vel.x, 0f, vel.z).magnitude / Mathf.Max(1f, 0.5f * TopSpeedAt(false)));
    return Mathf.Lerp(CyreRaPlugin.RestHoverHeight.Value, 1f, moving);
  }

  /// <summary>
  /// Sleds report their own top speed, which may differ on water; plain logs use the variant's
  /// configured maximum.
  /// </summary>
  private float TopSpeedAt(bool onWater) => m_sled != null ? m_sled.TopSpeed(onWater) : m_v.MaxSpeedCfg.Value;

  private void Awake()
  {
    m_nview = GetComponent<ZNetView>();
    m_body = GetComponent<Rigidbody>();
    m_sync = GetComponent<ZSyncTransform>();
    m_sled = GetComponent<HoverSled>();
    HoverLogVariant v = HoverLogVariant.Get(m_variant);
    // no zdo or an unknown variant: go inert
    if (m_nview.GetZDO() == null || v == null)
    {
      // Disabling the component stops Update and FixedUpdate, and a kinematic body keeps the inert
      // log from falling.
      m_frame.localRotation = Quaternion.identity;
      m_body.isKinematic = true;
      enabled = false;
      return;
    }
    m_v = v;
    // The seat height is read once at wake, so a changed seat height or lift only applies to logs
    // spawned afterwards.
    m_attachPoint.localPosition = m_v.Sled
      ? new Vector3(0f, 0.25f, 0.55f)
      : new Vector3(0f, CyreRaPlugin.SeatHeight.Value + m_seatLift, -0.2f * m_v.Length);
    // the owner picks the disguise; other peers read the stored offset
    if (m_nview.IsOwner())
      HoverLogDisguise.Apply(this, m_nview.GetZDO());
    else
      SetDisguiseOffset(HoverLogDisguise.StoredOffset(m_nview.GetZDO()));
    // The steering yaw starts from where the frame visibly points, not the transform, so the
    // disguise offset does not skew it.
    m_yaw = FrameYaw();
    // The mask is shared by all logs and built once; a zero value means it has not been built yet.
    if (s_groundMask == 0)
      s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    HoverLogFx.Attach(this, m_v);
    // Every RPC must be registered on each peer before any other peer invokes it on this view.
    m_nview.Register<long>("CyreRa_RequestControl", RPC_RequestControl);
    m_nview.Register<long>("CyreRa_ReleaseControl", RPC_ReleaseControl);
    m_nview.Register<bool>("CyreRa_RequestResponse", RPC_RequestResponse);
    m_nview.Register<int>("CyreRa_AddFuel", RPC_AddFuel);
    m_nview.Register<float>("CyreRa_Repair", RPC_Repair);
    m_nview.Register<Vector3, bool>("CyreRa_Hit", RPC_Hit);
    m_nview.Register("CyreRa_AddCore", RPC_AddCore);
    m_nview.Register<float, Vector3>("CyreRa_Damage", RPC_Damage);
  }

  public HoverLogVariant Variant => m_v;

  // --- stats (reconfiguration updates behaviour without a rebuild) ---

  private static bool FuelEnabled => CyreRaPlugin.FuelPerMinute.Value > 0f;

  private float GetFuel() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_fuelKey, 0f) : 0f;

  private static ItemDrop.ItemData FuelItemData() =>
    ObjectDB.instance?.GetItemPrefab(CyreRaPlugin.FuelItem.Value)
      ?.GetComponent<ItemDrop>()?.m_itemData;

  private static string FuelName() => FuelItemData()?.m_shared.m_name ?? CyreRaPlugin.FuelItem.Value;

  private bool HasCore() => m_nview.IsValid() && m_nview.GetZDO().GetBool(s_coreKey, false);

  private bool NeedsFuel => FuelEnabled && !HasCore();

  // fuel still wanted: fuelling is on, no core yet, and this variant takes them
  private bool TakesCore => FuelEnabled && m_v.CoreFuelCfg.Value && !HasCore();

  private static ItemDrop.ItemData CoreItemData() =>
    ObjectDB.instance?.GetItemPrefab(CyreRaPlugin.CoreFuelItem.Value)
      ?.GetComponent<ItemDrop>()?.m_itemData;

  private static string CoreName() => CoreItemData()?.m_shared.m_name ?? CyreRaPlugin.CoreFuelItem.Value;

  // fits a core from the inventory so the log never needs fuel again
  private bool AddCoreFrom(Player player)
  {
    string name = CoreName();
    // TakesCore is false once a core is fitted, so a second core is never consumed.
    if (!TakesCore || player.GetInventory().CountItems(name, -1, true) <= 0)
      return false;
    player.GetInventory().RemoveItem(name, 1, -1, true);
    m_nview.InvokeRPC("CyreRa_AddCore");
    player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("Fitted a " + name + ": it never needs fuel again"));
    return true;
  }

  private void RPC_AddCore(long sender)
  {
    // Only the owner writes the flag; other peers read it through the zdo.
    if (m_nview.IsOwner())
      m_nview.GetZDO().Set(s_coreKey, true);
  }

  // what Shift+E does next, in order of priority
  private enum ShiftAction { None, Feed, Repair, Core, Fuel }

  private ShiftAction NextShiftAction(Player player)
  {
    Inventory inventory = player?.GetInventory();
    bool Has(string name) => inventory != null && inventory.CountItems(name, -1, true) > 0;
    // No wear means nothing to repair, so Repair is only offered when there is damage.
    bool wearEnabled = WearEnabled && GetWear() > 0f;
    if (m_sled != null && player != null && m_sled.AnyHungry(player))
      return ShiftAction.Feed;
    if (wearEnabled && Has(RepairName()))
      return ShiftAction.Repair;
    if (TakesCore && Has(CoreName()))
      return ShiftAction.Core;
    // fuel needed?
    bool hungry = GetFuel() < CyreRaPlugin.FuelCapacity.Value - 0.5f;
    if (NeedsFuel && hungry && Has(FuelName()))
      return ShiftAction.Fuel;
    // nothing at hand: point at what it still needs
    if (!wearEnabled)
      return NeedsFuel ? ShiftAction.Fuel : ShiftAction.None;
    return ShiftAction.Repair;
  }

  // uses however much fuel is missing (up to max), so a stack tops it up without waste
  private bool AddFuelFrom(Player player, int max)
  {
    string name = FuelName();
    // Example: capacity 10 with 3.2 fuel gives 10 - 4 = 6 whole items of space; rounding up avoids
    // overfilling past capacity.
    int space = CyreRaPlugin.FuelCapacity.Value - Mathf.CeilToInt(GetFuel());
    // The smallest of the caller's limit, the free space and what the player carries; UseItem
    // passes 1, Shift+E passes no limit.
    int amount = Mathf.Min(new[] { max, space, player.GetInventory().CountItems(name, -1, true) });
    if (space <= 0)
    {
      player.Message(MessageHud.MessageType.Center, "It's full");
      return false;
    }
    if (amount <= 0)
    {
      player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("You have no " + name));
      return false;
    }
    player.GetInventory().RemoveItem(name, amount, -1, true);
    m_nview.InvokeRPC("CyreRa_AddFuel", amount);
    player.Message(MessageHud.MessageType.Center, Localization.instance.Localize($"Added {amount} {name}"));
    return true;
  }

  private void RPC_AddFuel(long sender, int amount)
  {
    // Clamped so negative amounts from TakeFuelOut never push the tank below zero and excess never
    // passes capacity.
    if (m_nview.IsOwner())
      m_nview.GetZDO().Set(s_fuelKey, Mathf.Clamp(GetFuel() + amount, 0f, CyreRaPlugin.FuelCapacity.Value));
  }

  // hands back the whole fuel items; the fractional charge stays in
  private void TakeFuelOut(Player player)
  {
    // Only whole items come out; 3.7 fuel gives 3 items and 0.7 stays in the tank.
    int items = Mathf.FloorToInt(GetFuel());
    ItemDrop.ItemData data = FuelItemData();
    if (items <= 0 || data == null)
    {
      player.Message(MessageHud.MessageType.Center,
        Localization.instance.Localize("There's no whole " + FuelName() + " left in it"));
      return;
    }
    // Sent before the item is handed over; if the inventory is full the items are dropped at the
    // player's feet instead of lost.
    m_nview.InvokeRPC("CyreRa_AddFuel", -items);
    ItemDrop.ItemData clone = data.Clone();
    clone.m_stack = items;
    if (!player.GetInventory().AddItem(clone))
      ItemDrop.DropItem(data, items,
        player.transform.position + player.transform.forward * 0.5f + Vector3.up * 0.5f, Quaternion.identity);
    player.Message(MessageHud.MessageType.Center,
      Localization.instance.Localize($"Took out {items} {FuelName()}"));
  }

  // the piece is torn down: give back what's inside
  public void OnRemoved()
  {
    if (m_nview != null && m_nview.IsValid())
    {
      DropFuel();
      GetComponent<HoverSled>()?.OnRemoved();
    }
  }

  // drops both the remaining fuel and, if still fitted, the core
  private void DropFuel()
  {
    if (HasCore() && ObjectDB.instance?.GetItemPrefab(CyreRaPlugin.CoreFuelItem.Value)?.GetComponent<ItemDrop>() is ItemDrop core)
    {
      // The core flag is cleared before dropping so the same core cannot be dropped twice.
      m_nview.GetZDO().Set(s_coreKey, false);
      ItemDrop.DropItem(core.m_itemData, 1, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
    int items = Mathf.FloorToInt(GetFuel());
    ItemDrop.ItemData data = FuelItemData();
    if (items <= 0 || data == null)
      return;
    // The tank is zeroed before the drop for the same reason; any fraction below one item is lost
    // with the piece.
    m_nview.GetZDO().Set(s_fuelKey, 0f);
    ItemDrop.DropItem(data, items, transform.position + Vector3.up * 0.5f, Quaternion.identity);
  }

  // --- durability: collisions and hits wear it down; wrecked logs won't rise ---

  private static bool WearEnabled => CyreRaPlugin.WearEnabled.Value;

  private float GetWear() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_wearKey, 0f) : 0f;

  private float Condition() => Mathf.Clamp01(1f - GetWear() / Mathf.Max(1f, m_v.DurabilityCfg.Value));

  private string RepairName() =>
    ObjectDB.instance?.GetItemPrefab(m_v.RepairItemCfg.Value)
      ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? m_v.RepairItemCfg.Value;

  public DestructibleType GetDestructibleType() => DestructibleType.Default;

  public void Damage(HitData hit)
  {
    // only creatures wear it down; players' swings leave it alone
    if (!m_nview.IsValid() || hit.GetAttacker() is not Character attacker || attacker.IsPlayer())
      return;
    // Damage can land on any peer; the RPC routes it to the owner, the only one that writes wear.
    m_nview.InvokeRPC("CyreRa_Damage", hit.GetTotalDamage(), hit.m_point);
  }

  private void RPC_Damage(long sender, float amount, Vector3 point) => AddWear(amount, point);

  private void AddWear(float amount, Vector3? point = null)
  {
    // sleds take the hurt themselves: no wrecked state
    if (m_sled != null)
    {
      // Sled hurt is applied by the owner only, and hits below 1 are ignored so grazes make no
      // effect.
      if (amount >= 1f && m_nview.IsValid() && m_nview.IsOwner())
      {
        m_sled.Hurt(amount);
        m_nview.InvokeRPC(ZNetView.Everybody, "CyreRa_Hit", point ?? transform.position, false);
      }
      return;
    }
    if (!WearEnabled || amount <= 0f || !m_nview.IsValid() || !m_nview.IsOwner())
      return;
    if (IsWrecked())
      return; // already shattered
    // Wear is capped at the durability value, so repair never needs more items than a fully
    // wrecked log.
    float wear = Mathf.Min(m_v.DurabilityCfg.Value, GetWear() + amount);
    m_nview.GetZDO().Set(s_wearKey, wear);
    bool broken = wear >= m_v.DurabilityCfg.Value;
    // everyone gets the knock and the clang, not just whoever owns the zdo
    if (amount >= 1f || broken)
      m_nview.InvokeRPC(ZNetView.Everybody, "CyreRa_Hit", point ?? transform.position, broken);
    if (!broken)
      return;
    // The wrecked flag stays set until RPC_Repair brings wear back to zero, so partial repairs
    // leave it grounded.
    m_nview.GetZDO().Set(s_wreckedKey, true);
    ThrowRider($"Your log is wrecked! Bring {RepairsNeeded()} {RepairName()} to repair it");
  }

  private bool RepairFrom(Player player)
  {
    string name = RepairName();
    // Example: wear 25 with 10 repaired per item needs 3 items; taking fewer leaves the log partly
    // repaired.
    int needed = Mathf.CeilToInt(GetWear() / CyreRaPlugin.RepairPerItem.Value);
    int amount = Mathf.Min(needed, player.GetInventory().CountItems(name, -1, true));
    if (amount <= 0)
    {
      player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("You have no " + name + " to repair it"));
      return false;
    }
    player.GetInventory().RemoveItem(name, amount, -1, true);
    m_nview.InvokeRPC("CyreRa_Repair", amount * CyreRaPlugin.RepairPerItem.Value);
    int left = needed - amount;
    player.Message(MessageHud.MessageType.Center,
      Localization.instance.Localize(
        left > 0 && IsWrecked() ? $"Repaired with {amount} {name}. {left} more to get it flying" : $"Repaired with {amount} {name}"));
    return true;
  }

  private void RPC_Repair(long sender, float amount)
  {
    if (!m_nview.IsOwner())
      return;
    // A repair bigger than the wear is clamped to zero rather than going negative.
    float wear = Mathf.Max(0f, GetWear() - amount);
    m_nview.GetZDO().Set(s_wearKey, wear);
    if (wear <= 0f)
      m_nview.GetZDO().Set(s_wreckedKey, false);
  }

  /// <summary>
  /// Turning wear off in the config lifts the wreck at once, even though the stored flag is kept.
  /// </summary>
  private bool IsWrecked() => WearEnabled && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_wreckedKey, false);

  private int RepairsNeeded() => Mathf.CeilToInt(GetWear() / CyreRaPlugin.RepairPerItem.Value);

  private bool m_wreckSettled;

  // a wrecked log doesn't tumble on the ground: it is set down once and left alone
  private void HoldWreck()
  {
    // The wreck is placed only once per wreck; FixedUpdate resets the flag once the log is no
    // longer wrecked.
    if (m_wreckSettled)
      return;
    m_wreckSettled = true;
    Vector3 spot = m_body.position;
    float y = GetSurface(spot, out _, out _, out _);
    if (!float.IsNegativeInfinity(y))
      // rest it on the surface
      spot.y = y + 0.2f * m_v.Thickness * m_frame.localScale.x;
    m_body.linearVelocity = Vector3.zero;
    m_body.angularVelocity = Vector3.zero;
    // Kinematic so physics cannot roll the wreck; FixedUpdate makes the body dynamic again once
    // repaired.
    m_body.isKinematic = true;
    // wrecks lean over on their side, keeping the disguise framing
    Quaternion heading = Quaternion.Euler(0f, m_yaw, 0f) * Quaternion.Euler(-6f, 0f, 28f) * m_disguiseOffset;
    m_body.position = spot;
    m_body.rotation = heading;
    transform.SetPositionAndRotation(spot, heading);
  }

  // a wrecked log is cold, dark and smouldering: light, trail fire and spin all go out
  private bool m_showingWreck;
  private float m_wreckCheckTimer;

  private void UpdateWreckLook()
  {
    // Checked twice a second, and the child search below runs only when the wrecked state changes.
    if ((m_wreckCheckTimer -= Time.deltaTime) > 0f)
      return;
    m_wreckCheckTimer = 0.5f;
    bool wrecked = IsWrecked();
    if (wrecked == m_showingWreck)
      return;
    m_showingWreck = wrecked;
    foreach (Light light in m_frame.GetComponentsInChildren<Light>(true))
      light.enabled = !wrecked;
    foreach (ParticleSystem ps in m_frame.GetComponentsInChildren<ParticleSystem>(true))
    {
      if (wrecked)
        ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
      else
        ps.Play();
    }
    s_block ??= new MaterialPropertyBlock();
    foreach (Renderer r in m_frame.GetComponentsInChildren<Renderer>(true))
    {
      if (r is ParticleSystemRenderer)
        continue;
      if (!wrecked)
      {
        // Clearing the block restores the shared material's own colour.
        r.SetPropertyBlock(null);
        continue;
      }
      Material mat = r.sharedMaterial;
      if (mat == null || !mat.HasProperty("_Color"))
        continue;
      // The existing block is read first so other per-renderer properties survive; only the colour
      // is darkened.
      r.GetPropertyBlock(s_block);
      s_block.SetColor("_Color", mat.color * new Color(0.35f, 0.32f, 0.3f, 1f));
      r.SetPropertyBlock(s_block);
    }
  }
  private static MaterialPropertyBlock s_block;

  // --- load: the cargo carried by players and sleds sums against capacity; a
  // log past 100% sinks lower and slows down ---

  private float m_load;
  private float m_loadTimer;

  private float LoadOf(Player player) =>
    (player.GetInventory().GetTotalWeight() +
      (m_sled != null ? m_sled.CargoWeight() : 0f)) / LoadCapacity;

  // sleds draw their strength from their crew
  private float LoadCapacity =>
    Mathf.Max(1f, m_sled != null ? m_sled.Strength() : m_v.LoadCapacityCfg.Value);

  // past capacity performance falls off quickly, floored at 8% so every log can still limp home
  private static float Performance(float load)
  {
    float atCap = CyreRaPlugin.LoadAtCapacity.Value;
    // Example: with 0.8 at capacity and a falloff of 1, load 0.5 gives 0.9, load 1 gives 0.8, load
    // 1.5 gives 0.3.
    float value = load <= 1f
      ? 1f - (1f - atCap) * load
      : atCap - CyreRaPlugin.OverloadFalloff.Value * (load - 1f);
    return Mathf.Clamp(value, 0.08f, 1f);
  }

  // ore and metal keep it grounded, as at a portal
  private static bool CarriesMetal(Player player) =>
    CyreRaPlugin.NoMetal.Value && !player.GetInventory().IsTeleportable();

  // when this client last asked the owner for control
  private float m_controlRequestedAt;

  private bool UpdateLoad(float dt)
  {
    Player player = Player.m_localPlayer;
    // Runs every half second; between checks the last load stands and riding continues.
    if (player == null || (m_loadTimer -= dt) > 0f)
      return true;
    m_loadTimer = 0.5f;
    if (CarriesMetal(player))
    {
      // forced off rather than sinking
      ThrowRider("The log won't carry ore or metal");
      return false;
    }
    // The overload message is shown only when crossing into overload, not every check.
    bool wasOver = m_load > 1f;
    m_load = LoadOf(player);
    if (m_load > 1f && !wasOver)
      player.Message(MessageHud.MessageType.Center, "Overloaded! The log is sinking and sluggish");
    return true;
  }

  private bool BurnFuel(float dt)
  {
    // A fitted core or fuel turned off means it flies without burning anything.
    if (!NeedsFuel)
      return true;
    float fuel = GetFuel();
    if (fuel <= 0f)
      return false;
    // Example: 6 per minute over a 0.02 s step burns 6 / 60 * 0.02 = 0.002.
    fuel = Mathf.Max(0f, fuel - CyreRaPlugin.FuelPerMinute.Value / 60f * dt);
    m_nview.GetZDO().Set(s_fuelKey, fuel);
    if (fuel <= 0f)
      Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
        Localization.instance.Localize("Out of " + FuelName() + "! The log sputters"));
    return fuel > 0f;
  }

  public float Speed => m_body.linearVelocity.magnitude;

  internal static HoverLog BeginRiderPassThrough()
  {
    Player player = Player.m_localPlayer;
    // Only the log the local player controls is switched, so others' logs stay solid.
    if (player == null || player.GetDoodadController() is not HoverLog log)
      return null;
    // move the colliders to the Ignore Raycast layer while the rider boards
    if (s_passThroughLayer < 0)
      s_passThroughLayer = LayerMask.NameToLayer("Ignore Raycast");
    // The current layer is remembered so EndRiderPassThrough can restore it.
    log.m_solidLayer = log.gameObject.layer;
    log.SetColliderLayer(s_passThroughLayer);
    return log;
  }

  internal ZDOID Id => m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

  // puts the log under the rider and seats them on it
  internal void ArriveUnder(Player rider)
  {
    if (!m_nview.IsValid())
      return;
    // The arriving player takes ownership first so the pose and user writes below are the owner's.
    m_nview.ClaimOwnership();
    m_nview.GetZDO().Set(ZDOVars.s_user, rider.GetZDOID().UserID);
    float yaw = rider.transform.eulerAngles.y;
    Quaternion heading = Quaternion.Euler(0f, yaw, 0f);
    // The spot is placed so the seat lands under the rider: forward by the seat's offset along the
    // scaled length, down by the seat height.
    Vector3 spot = rider.transform.position
      + heading * new Vector3(0f, 0f, 0.2f * m_v.Length * m_frame.localScale.z)
      - Vector3.up * (CyreRaPlugin.SeatHeight.Value + m_seatLift);
    Quaternion pose = heading * m_disguiseOffset;
    m_body.linearVelocity = Vector3.zero;
    m_body.angularVelocity = Vector3.zero;
    m_body.position = spot;
    m_body.rotation = pose;
    transform.SetPositionAndRotation(spot, pose);
    m_nview.GetZDO().SetPosition(spot);
    m_nview.GetZDO().SetRotation(pose);
    m_yaw = yaw;
    m_pitch = 0f;
    m_roll = 0f;
    // let it pass through whatever it arrived inside for a moment
    m_unstickUntil = Time.time + 3f;
    // Already riding this log: only the repositioning was needed.
    if (rider.GetDoodadController() == (IDoodadController)this)
      return;
    rider.m_doodadController = null;
    rider.AttachStop(); // the rider may still be attached to something else
    ResetControls();
    RidingControlsPatch.ResetStance();
    rider.StartDoodadControl(this);
    rider.AttachStart(m_attachPoint, gameObject, false, false, false,
      CyreRaPlugin.AttachAnimation, m_detachOffset);
  }

  // let the mounted portal know this log is loaded
  private void Start()
  {
    if (m_nview != null && m_nview.IsValid() && Player.m_localPlayer != null)
      MountedPortal.OnLogLoaded(this, Player.m_localPlayer);
  }

  internal void EndRiderPassThrough()
  {
    if (m_solidLayer >= 0)
      SetColliderLayer(m_solidLayer); // collidable again once you're actually in
  }

  private void SetColliderLayer(int layer)
  {
    foreach (Collider col in GetComponentsInChildren<Collider>())
      col.gameObject.layer = layer;
  }

  // --- Hoverable / Interactable ---

  public string GetHoverName() => m_v?.Name ?? "";

  public string GetHoverText()
  {
    if (!m_nview.IsValid() || m_v == null || Player.m_localPlayer == null)
      return "";
    // sleds lead with who pulls and feeds
    string text = m_sled != null ? m_sled.TeamText() : "";
    if (WearEnabled && m_sled == null)
      text += IsWrecked()
        ? $"\n<color=red>Wrecked</color>: needs {RepairsNeeded()} {RepairName()} to fly again"
        : $"\nCondition: {Condition() * 100f:0}%";
    if (HasCore())
      text += "\nFuelled for good (" + CoreName() + ")";
    else if (FuelEnabled)
    {
      text += $"\n{FuelName()}: {Mathf.CeilToInt(GetFuel())}/{CyreRaPlugin.FuelCapacity.Value}";
      if (TakesCore)
        text += " <color=#aaaaaa>(or a " + CoreName() + " for good)</color>";
    }
    string shift = NextShiftAction(Player.m_localPlayer) switch
    {
      ShiftAction.Feed => "Feed the team",
      ShiftAction.Repair => "Repair (" + RepairName() + ")",
      ShiftAction.Core => "Fit " + CoreName() + " (fuel for good)",
      ShiftAction.Fuel => "Add " + FuelName(),
      _ => "",
    };
    if (shift.Length > 0)
      text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + shift;
    if (FuelEnabled && GetFuel() >= 1f)
      text += $"\n[<color=yellow><b>{CyreRaPlugin.TakeFuelKey.Value}</b></color>] Take out {FuelName()}";
    if (IsLocalUser())
      return Localization.instance.Localize(m_v.Name + text + "\n[<color=yellow><b>$KEY_Use</b></color>] Get off");
    if (!InUseDistance(Player.m_localPlayer))
      return Localization.instance.Localize("<color=#888888>$piece_toofar</color>");
    // a sled someone pulls isn't unridable: using it sits you beside the driver
    bool seatChoice = m_sled != null && GetUser() != 0 && HasRider;
    string verb = seatChoice ? "Sit as passenger" : "Ride";
    return Localization.instance.Localize(
      m_v.Name + text + "\n[<color=yellow><b>$KEY_Use</b></color>] " + verb);
  }

  public bool Interact(Humanoid character, bool hold, bool alt)
  {
    if (hold || !m_nview.IsValid() || character is not Player player)
      return false;
    // Shift+E: feed the team, repair, fit a core or add fuel
    if (alt)
      switch (NextShiftAction(player))
      {
        case ShiftAction.Feed:
          m_sled.TryFeed(player);
          return false;
        case ShiftAction.Repair:
          RepairFrom(player);
          return false;
        case ShiftAction.Core:
          AddCoreFrom(player);
          return false;
        case ShiftAction.Fuel:
          AddFuelFrom(player, int.MaxValue);
          return false;
      }
    // Using the log while riding it gets off.
    if (player.GetDoodadController() == (IDoodadController)this)
    {
      player.StopDoodadControl();
      return false;
    }
    if (!InUseDistance(player) || player.IsAttached() || player.GetDoodadController() != null)
      return false;
    if (m_sled != null)
    {
      if (GetUser() != 0 && HasRider)
      {
        m_sled.SeatPassenger(player);
        return false;
      }
      if (!m_sled.CanPull)
      {
        player.Message(MessageHud.MessageType.Center, "The sled needs a team that can pull: hitch animals (or feed exhausted ones)");
        return false;
      }
    }
    if (NeedsFuel && GetFuel() <= 0f)
    {
      player.Message(MessageHud.MessageType.Center,
        Localization.instance.Localize("It needs " + FuelName() + " to fly (Shift+E to add)"));
      return false;
    }
    if (IsWrecked())
    {
      player.Message(MessageHud.MessageType.Center,
        Localization.instance.Localize($"It's wrecked. Repair it with {RepairsNeeded()} {RepairName()} (Shift+E)"));
      return false;
    }
    if (CarriesMetal(player))
    {
      player.Message(MessageHud.MessageType.Center, "It won't carry ore or metal");
      return false;
    }
    // overloading is allowed: just warn
    if (LoadOf(player) > 1f)
      player.Message(MessageHud.MessageType.Center,
        $"Overloaded: this {(m_sled != null ? "sled" : "log")} struggles past {LoadCapacity:0} weight");
    // ask the owner for control; a silent owner is overruled after a moment
    m_controlRequestedAt = Time.time;
    m_nview.InvokeRPC("CyreRa_RequestControl", player.GetZDOID().UserID);
    return false;
  }

  private void CheckUnansweredRequest()
  {
    // After 1.5 s with no answer this client takes ownership and grants itself control.
    if (m_controlRequestedAt <= 0f || Time.time - m_controlRequestedAt < 1.5f)
      return;
    m_controlRequestedAt = 0f;
    Player player = Player.m_localPlayer;
    if (player == null || player.GetDoodadController() != null || !m_nview.IsValid())
      return;
    // Claiming ownership first makes the local RPC_RequestControl pass its owner check.
    m_nview.ClaimOwnership();
    RPC_RequestControl(ZNet.GetUID(), player.GetZDOID().UserID);
  }

  // using a core or fuel item on it fits it
  public bool UseItem(Humanoid user, ItemDrop.ItemData item)
  {
    if (user is not Player player)
      return false;
    if (item.m_shared.m_name == CoreName())
      return AddCoreFrom(player);
    // A fuel item is taken one at a time and only while fuel is still needed.
    return NeedsFuel && item.m_shared.m_name == FuelName() && AddFuelFrom(player, 1);
  }

  public float GetHoverOffset() => 0f;

  private bool InUseDistance(Humanoid human) =>
    Vector3.Distance(human.transform.position, transform.position) < m_maxUseRange;

  // owner side: grant control when the seat is free or already the asker's
  private void RPC_RequestControl(long sender, long userID)
  {
    if (!m_nview.IsOwner())
      return; // a peer asked before owner-handoff completed
    CalculateHaveValidUser();
    // The seat is granted when it is free, its user has gone over 10 m away or left, or it is
    // already the asker's.
    if (GetUser() == userID || !m_haveValidUser)
    {
      m_nview.GetZDO().Set(ZDOVars.s_user, userID);
      m_nview.InvokeRPC(sender, "CyreRa_RequestResponse", true);
      // Ownership moves to the driver so their client runs the physics.
      m_nview.GetZDO().SetOwner(sender);
      return;
    }
    m_nview.InvokeRPC(sender, "CyreRa_RequestResponse", false);
  }

  private void RPC_ReleaseControl(long sender, long userID)
  {
    // Only the current user can free the seat, so a stale release cannot kick a new driver.
    if (m_nview.IsOwner() && GetUser() == userID)
      m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
  }

  private void RPC_RequestResponse(long sender, bool granted)
  {
    m_controlRequestedAt = 0f;
    Player player = Player.m_localPlayer;
    if (player == null)
      return;
    if (!granted)
    {
      player.Message(MessageHud.MessageType.Center, "$msg_inuse");
      return;
    }
    ResetControls();
    RidingControlsPatch.ResetStance();
    // the log's own heading, not the player's
    m_yaw = FrameYaw();
    // and the load the player already carries
    m_load = LoadOf(player);
    m_loadTimer = 0.5f;
    player.StartDoodadControl(this);
    player.AttachStart(m_attachPoint, gameObject, false, false, false,
      CyreRaPlugin.AttachAnimation, m_detachOffset);
  }

  // --- driving ---

  public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
  {
    m_moveInput = moveDir;
    m_lookDir = lookDir;
    m_boost = run;
    // With mounted combat on, the block button stays free for blocking and never brakes.
    m_brake = block && !CyreRaPlugin.MountedCombat.Value;
  }

  private void Update()
  {
    // the owner never answered? take control ourselves
    CheckUnansweredRequest();
    // non-owners pick up disguise changes once a second
    if (m_nview.IsValid() && !m_nview.IsOwner() && (m_offsetCheckTimer -= Time.deltaTime) <= 0f)
    {
      m_offsetCheckTimer = 1f;
      SetDisguiseOffset(HoverLogDisguise.StoredOffset(m_nview.GetZDO()));
    }
    m_crouchHeld = IsLocallyDriven() &&
      (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"));
    m_freeLook = IsLocallyDriven() && CyreRaPlugin.FreeLookKey.Value.IsPressed();
    CheckTakeFuelKey();
    CheckHitchKey();
    CheckUnhitchKey();
    UpdateWreckLook();
    UpdateShake();
    UpdateCombatFacing();
    // cosmetic: fish swim whether or not anyone rides them
    UpdateFishSwim();
    LogSync();
  }

  // fish swim: their own speed drives a sinusoidal wiggle, scaled by the
  // configured wiggle - the swim model swims, the saddle only bobs along
  private Transform m_fishModel;
  private Transform m_fishSaddle;
  private Vector3 m_fishModelPos;
  private Vector3 m_fishSaddlePos;
  private Quaternion m_fishModelRot;
  private Vector3 m_lastSwimPos;

  private void UpdateFishSwim()
  {
    if (m_v == null || !m_v.IsFish)
      return;
    if (m_fishModel == null)
    {
      m_fishModel = m_frame.Find("visual");
      m_fishSaddle = m_frame.Find("saddle");
      if (m_fishModel == null)
        return;
      m_fishModelPos = m_fishModel.localPosition;
      m_fishModelRot = m_fishModel.localRotation;
      m_fishSaddlePos = m_fishSaddle != null ? m_fishSaddle.localPosition : Vector3.zero;
      m_lastSwimPos = transform.position;
    }
    float dt = Time.deltaTime;
    // Speed is measured from movement, so non-owners moved by sync also swim at the right pace.
    float speed = dt > 0f ? Vector3.Distance(transform.position, m_lastSwimPos) / dt : 0f;
    m_lastSwimPos = transform.position;
    float pace = Mathf.Clamp01(speed / Mathf.Max(1f, m_v.MaxSpeedCfg.Value));
    // Example: at rest the phase advances 1.2 rad/s, at full speed 6.2 rad/s.
    m_swimPhase += dt * (1.2f + 5f * pace);
    float wiggle = CyreRaPlugin.FishWiggle.Value / 7f;
    float bob = Mathf.Sin(m_swimPhase) * 0.05f * wiggle;
    float swing = Mathf.Sin(m_swimPhase * 0.5f) * CyreRaPlugin.FishWiggle.Value * (0.3f + 0.7f * pace);
    m_fishModel.localPosition = m_fishModelPos + Vector3.up * bob;
    m_fishModel.localRotation = Quaternion.Euler(Mathf.Cos(m_swimPhase) * 1.5f * wiggle, swing, 0f) * m_fishModelRot;
    if (m_fishSaddle != null)
      m_fishSaddle.localPosition = m_fishSaddlePos + Vector3.up * bob;
  }

  // in combat the rider faces where they look, regardless of the log's heading;
  // out of combat the seat eases back to facing forward
  private void UpdateCombatFacing()
  {
    Player player = Player.m_localPlayer;
    bool active = IsLocallyDriven() && RidingControlsPatch.InCombat;
    Quaternion target = Quaternion.identity;
    if (active)
    {
      Vector3 flat = Vector3.ProjectOnPlane(player.GetLookDir(), m_frame.up);
      if (flat.sqrMagnitude > 0.001f)
        target = Quaternion.Inverse(m_frame.rotation) * Quaternion.LookRotation(flat, m_frame.up);
    }
    m_attachPoint.localRotation = Quaternion.Slerp(m_attachPoint.localRotation, target,
      (active ? 18f : 5f) * Time.deltaTime);
  }

  // a log stuck inside something turns its colliders into triggers until it is clear
  private float m_unstickUntil;
  private float m_unstickTimer;
  private int m_overlapChecks;
  private bool m_ghost;

  private void UpdateUnstick(float dt)
  {
    if ((m_unstickTimer -= dt) > 0f)
      return;
    m_unstickTimer = 0.25f;
    bool embedded = Embedded();
    // Counts consecutive embedded checks; any clear check resets it and makes the colliders solid
    // again.
    m_overlapChecks = embedded ? m_overlapChecks + 1 : 0;
    if (!embedded)
      SetGhost(false);
    else if (m_overlapChecks >= 3 || Time.time < m_unstickUntil)
      SetGhost(true);
  }

  private static readonly Collider[] s_overlaps = new Collider[16];

  private bool Embedded()
  {
    // the frame's capsule, slightly shrunk, against anything but terrain and characters
    if (m_frame.GetComponent<CapsuleCollider>() is not CapsuleCollider col)
      return false;
    Vector3 axis = m_frame.forward;
    // Shrunk to 80% so merely touching something is not counted as being inside it.
    float radius = col.radius * m_frame.lossyScale.x * 0.8f;
    float halfLine = Mathf.Max(0f, col.height * m_frame.lossyScale.z * 0.5f - radius);
    Vector3 centre = m_frame.TransformPoint(col.center);
    int mask = s_groundMask & ~LayerMask.GetMask("terrain");
    int hits = Physics.OverlapCapsuleNonAlloc(centre - axis * halfLine, centre + axis * halfLine, radius, s_overlaps, mask, QueryTriggerInteraction.Ignore);
    for (int i = 0; i < hits; i++)
    {
      Collider other = s_overlaps[i];
      // Parts of the log's own body and characters are not obstacles for this test.
      if (other.attachedRigidbody != m_body && other.GetComponentInParent<Character>() == null)
        return true;
    }
    return false;
  }

  private void SetGhost(bool ghost)
  {
    if (ghost == m_ghost)
      return;
    m_ghost = ghost;
    foreach (Collider col in m_frame.GetComponentsInChildren<Collider>())
      col.isTrigger = ghost;
  }

  // non-owners keep the body still and let the synced transform move it
  private void FollowOwner()
  {
    // Velocity is cleared before going kinematic so no leftover motion is applied when it turns
    // dynamic again.
    if (!m_body.isKinematic)
    {
      m_body.linearVelocity = Vector3.zero;
      m_body.angularVelocity = Vector3.zero;
      m_body.isKinematic = true;
    }
    if (m_sync != null)
      m_sync.m_isKinematicBody = true;
  }

  // --- update-frequency instrumentation (debug setting) ---

  private long m_lastRevision = -1;
  private float m_lastRevisionTime;
  private float m_syncLogTimer;
  private int m_updates;
  private float m_longestGap;
  private float m_worstError;

  private void LogSync()
  {
    if (!CyreRaPlugin.SyncDebug.Value || !m_nview.IsValid())
      return;
    ZDO zdo = m_nview.GetZDO();
    // A changed revision counts as one network update; the gap between them shows stutter.
    if (zdo.DataRevision != m_lastRevision)
    {
      if (m_lastRevisionTime > 0f)
        m_longestGap = Mathf.Max(m_longestGap, Time.time - m_lastRevisionTime);
      m_lastRevision = zdo.DataRevision;
      m_lastRevisionTime = Time.time;
      ++m_updates;
    }
    // how far the rendered position sits from the latest network value
    m_worstError = Mathf.Max(m_worstError, Vector3.Distance(transform.position, zdo.GetPosition()));
    if ((m_syncLogTimer += Time.deltaTime) < 2f)
      return;
    CyreRaPlugin.Log.LogInfo($"Sync {m_v.Name} {zdo.m_uid.ID}: {(m_nview.IsOwner() ? "owner" : "watching")}, " +
      $"{m_updates / m_syncLogTimer:0.#} updates/s, longest gap {m_longestGap * 1000:0} ms, " +
      $"worst offset from latest update {m_worstError:0.00} m, speed {m_body.linearVelocity.magnitude:0.#} m/s, kinematic {m_body.isKinematic}");
    m_syncLogTimer = 0f;
    m_updates = 0;
    m_longestGap = 0f;
    m_worstError = 0f;
  }

  // --- hit effects ---

  private static EffectList s_hitEffect;
  private static EffectList s_breakEffect;

  // borrow the cart's hit and break effects
  private static void FindCartEffects()
  {
    // The cart effects are looked up once and shared by all logs.
    if (s_hitEffect != null)
      return;
    if (ZNetScene.instance?.GetPrefab("Cart")?.GetComponent<WearNTear>() is WearNTear cart)
    {
      s_hitEffect = cart.m_hitEffect;
      s_breakEffect = cart.m_destroyedEffect;
    }
  }

  private float m_shakeUntil;

  private void RPC_Hit(long sender, Vector3 point, bool wrecked)
  {
    FindCartEffects();
    (wrecked ? s_breakEffect : s_hitEffect)?.Create(point, Quaternion.identity);
    // shake the frame briefly, longer when it breaks
    m_shakeUntil = Time.time + (wrecked ? 0.6f : 0.3f);
  }

  // rapid jitter on the frame while struck, settling after the hit
  private void UpdateShake()
  {
    if (Time.time < m_shakeUntil)
      m_frame.localPosition = Random.insideUnitSphere * 0.05f;
    else if (m_frame.localPosition != Vector3.zero)
      m_frame.localPosition = Vector3.zero;
  }

  // hitch/unhitch by key while looking at the sled
  private void CheckHitchKey()
  {
    Player player = Player.m_localPlayer;
    if (m_sled == null || player == null || !m_nview.IsValid())
      return;
    // TakeInput keeps the key from acting while a menu or chat has focus.
    if (!CyreRaPlugin.HitchKey.Value.IsDown() || !player.TakeInput() ||
        player.GetHoverObject() is not GameObject hover ||
        hover.GetComponentInParent<HoverLog>() != this || !InUseDistance(player))
      return;
    m_sled.Hitch(player);
  }

  private void CheckUnhitchKey()
  {
    Player player = Player.m_localPlayer;
    if (m_sled == null || player == null || !m_nview.IsValid())
      return;
    if (!CyreRaPlugin.UnhitchKey.Value.IsDown() || !player.TakeInput() ||
        player.GetHoverObject() is not GameObject hover ||
        hover.GetComponentInParent<HoverLog>() != this || !InUseDistance(player))
      return;
    m_sled.Unhitch(player);
  }

  private void CheckTakeFuelKey()
  {
    Player player = Player.m_localPlayer;
    if (player == null || !FuelEnabled || !m_nview.IsValid())
      return;
    if (!CyreRaPlugin.TakeFuelKey.Value.IsDown() || !player.TakeInput() ||
        player.GetHoverObject() is not GameObject hover ||
        hover.GetComponentInParent<HoverLog>() != this || !InUseDistance(player))
      return;
    TakeFuelOut(player);
  }

  // tells the owning peer the seat is free
  public void OnUseStop(Player player)
  {
    if (!m_nview.IsValid())
      return;
    m_nview.InvokeRPC("CyreRa_ReleaseControl", player.GetZDOID().UserID);
    RidingControlsPatch.ResetStance();
    player.AttachStop();
    ResetControls();
  }

  public Component GetControlledComponent() => m_frame;

  internal float FrameYaw()
  {
    // flattened forward direction of the visible frame
    Vector3 flat = m_frame.forward;
    flat.y = 0f;
    // A frame pointing straight up has no usable flat forward, so the transform's yaw is used
    // instead.
    return flat.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(flat).eulerAngles.y : transform.eulerAngles.y;
  }

  public Vector3 GetPosition() => m_attachPoint.position;
  /// <summary>
  /// The Unity bool conversion is false once the object is destroyed.
  /// </summary>
  public bool IsValid() => (bool)this;

  public void QueueHop() => m_hopQueued = true;

  private void ResetControls()
  {
    m_exhausted = false;
    m_moveInput = Vector3.zero;
    // Looking along the frame means view steering gives no turn until new input arrives.
    m_lookDir = m_frame.forward;
    m_boost = false;
    m_brake = false;
    m_crouchHeld = false;
    m_hopQueued = false;
  }

  private long GetUser() =>
    m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : 0L;

  private bool IsLocalUser()
  {
    Player player = Player.m_localPlayer;
    if (player == null)
      return false;
    long user = GetUser();
    // A user of 0 means the seat is free, so it never matches.
    return user != 0L && user == player.GetZDOID().UserID;
  }

  // the local player controls this log and is its recorded user
  private bool IsLocallyDriven()
  {
    Player player = Player.m_localPlayer;
    // Both must hold: the doodad controller can linger on a log whose recorded user has changed.
    return player != null && player.GetDoodadController() == (IDoodadController)this && IsLocalUser();
  }

  private void CalculateHaveValidUser()
  {
    m_haveValidUser = false;
    long userID = GetUser();
    if (userID == 0)
      return;
    // the recorded user counts only while their character is within 10 m
    foreach (ZDO character in ZNet.instance.GetAllCharacterZDOS())
    {
      if (character.m_uid.UserID == userID)
      {
        m_haveValidUser = Vector3.Distance(character.GetPosition(), transform.position) < 10f;
        return;
      }
    }
  }

  // --- passengers: a local player standing on the carriage (not attached) is
  // carried along: turned by the frame's yaw since the last step and lifted with it ---

  private float m_lastSeenYaw = float.NaN;
  private float m_lastOnDeck = -10f;
  private float m_lastSeenY = float.NaN;

  // standing on the body counts, and for a short grace period after leaving it
  // so does hanging over the deck footprint
  private void CarryPassenger()
  {
    float yaw = FrameYaw();
    // The yaw and height change are tracked every step even when no one is carried, so the first
    // carried step gets a small delta, not one accumulated since boarding.
    float delta = float.IsNaN(m_lastSeenYaw) ? 0f : Mathf.DeltaAngle(m_lastSeenYaw, yaw);
    m_lastSeenYaw = yaw;
    // how far the log rose since the last step
    float rise = float.IsNaN(m_lastSeenY) ? 0f : m_body.position.y - m_lastSeenY;
    m_lastSeenY = m_body.position.y;
    Player player = Player.m_localPlayer;
    if (player == null || player.IsAttached() || player.IsTeleporting())
    {
      m_holdingPassenger = false;
      return;
    }
    bool grounded = player.m_lastGroundBody == m_body && player.IsOnGround();
    Vector3 deckVelocity = m_body.GetPointVelocity(player.m_body.position);
    // Jumping clears more than 2.5 m/s upward relative to the deck, which releases the passenger.
    if (player.m_body.linearVelocity.y - deckVelocity.y > 2.5f)
    {
      // clearly launched upward off the log: let go
      m_lastOnDeck = -10f;
      m_holdingPassenger = false;
      return;
    }
    if (grounded)
      m_lastOnDeck = Time.time;
    else if (Time.time - m_lastOnDeck > CyreRaPlugin.PassengerGrip.Value || !OverDeck(player.m_body.position))
    {
      m_holdingPassenger = false;
      return;
    }
    Quaternion turn = Quaternion.Euler(0f, delta, 0f);
    player.transform.rotation = turn * player.transform.rotation;
    Vector3 position;
    if (player.m_moveDir.sqrMagnitude > 0.01f)
    {
      m_holdingPassenger = false;
      Vector3 center = m_body.position;
      // Walking passengers are rotated about the log's centre and lifted by its rise, keeping
      // their own movement.
      position = center + turn * (player.m_body.position - center) + Vector3.up * rise;
      // walking: turn and lift with the log; off the ground, keep the deck's vertical speed
      if (!grounded)
        player.m_body.linearVelocity = new Vector3(player.m_body.linearVelocity.x, deckVelocity.y, player.m_body.linearVelocity.z);
    }
    else
    {
      if (!m_holdingPassenger)
      {
        m_holdingPassenger = true;
        // Standing still pins the passenger to a point in the frame's local space, so they ride
        // through turns and pitch without sliding.
        m_passengerSpot = m_frame.InverseTransformPoint(player.m_body.position);
      }
      position = m_frame.TransformPoint(m_passengerSpot);
      player.m_body.linearVelocity = m_body.GetPointVelocity(position);
    }
    player.m_body.position = position;
    player.transform.position = position;
  }

  // a carried player stays pinned to wherever they stood until they start walking
  private bool m_holdingPassenger;
  private Vector3 m_passengerSpot;
  private BoxCollider m_deck;

  private bool OverDeck(Vector3 point)
  {
    m_deck ??= m_frame.Find("deck")?.GetComponent<BoxCollider>();
    if (m_deck == null)
      return false;
    Vector3 local = m_deck.transform.InverseTransformPoint(point) - m_deck.center;
    Vector3 half = m_deck.size * 0.5f;
    // height above the deck top, in world units
    float depth = (local.y - half.y) * m_deck.transform.lossyScale.y;
    return Mathf.Abs(local.x) <= half.x + 0.1f && Mathf.Abs(local.z) <= half.z + 0.1f
      && depth > -0.3f && depth < 1.2f;
  }

  private void FixedUpdate()
  {
    if (!m_nview.IsValid())
      return;
    // Run on every peer, since the passenger is always the local player whoever owns the log.
    CarryPassenger();
    if (!m_nview.IsOwner())
    {
      FollowOwner();
      return;
    }
    // The owner drives a dynamic body; non-owners are switched back to kinematic in FollowOwner.
    if (m_sync != null)
      m_sync.m_isKinematicBody = false;
    float dt = Time.fixedDeltaTime;
    // once a second, check whether the recorded user is still around
    m_validUserTimer -= dt;
    if (m_validUserTimer <= 0f)
    {
      m_validUserTimer = 1f;
      CalculateHaveValidUser();
    }
    bool locallyDriven = IsLocallyDriven();
    // the portal holds the log still until it opens
    if (MountedPortal.Holds(this))
    {
      m_body.linearVelocity = Vector3.zero;
      return;
    }
    // no one behind the seat this frame? then no one is driving it
    if (!locallyDriven)
      ResetControls();
    if (IsWrecked())
    {
      HoldWreck(); // a shattered log doesn't fly or tumble
      return;
    }
    m_wreckSettled = false;
    // Gravity is replaced by the spring and the fall gravity below.
    m_body.isKinematic = false;
    m_body.useGravity = false;
    // ghost-through only applies while driven or just after arriving
    if (locallyDriven || Time.time < m_unstickUntil)
      UpdateUnstick(dt);
    else
      SetGhost(false);
    Vector3 pos = m_body.position;
    Vector3 vel = m_body.linearVelocity;
    float groundHeight = GetSurface(pos, out Vector3 ground, out bool overWater, out float waterDepth);
    // deep water changes speed, braking and hover height
    bool inChannel = overWater && waterDepth > CyreRaPlugin.DeepWaterDepth.Value;
    // A rider thrown off or stopped by stamina or load drops out for the rest of this step.
    if (locallyDriven && !UpdateRiderStamina(dt))
      locallyDriven = false;
    if (locallyDriven && !UpdateLoad(dt))
      locallyDriven = false;
    float floatFactor = locallyDriven ? Performance(m_load) : 1f;
    // no more joy rides on an empty tank
    bool dead = locallyDriven && !BurnFuel(dt);
    if (dead)
    {
      m_boost = false;
      m_hopQueued = false;
    }
    // fish riders get wet at the waterline
    if (locallyDriven && overWater && m_v.IsFish && m_attachPoint.position.y < groundHeight + 0.05f)
      Player.m_localPlayer?.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
    // Fish riders may sit 0.9 under the waterline, others only 0.3, before losing their grip.
    if (locallyDriven && overWater && m_attachPoint.position.y < groundHeight - (m_v.IsFish ? 0.9f : 0.3f))
    {
      ThrowRider("You went under and lost your grip");
      locallyDriven = false;
    }
    // The square root softens the load penalty on hover height: performance 0.25 still gives half
    // height.
    float factor = Mathf.Sqrt(floatFactor);
    // crouch, when set to lower, drops the log to a low profile
    bool crouching = m_crouchHeld && CyreRaPlugin.Crouch.Value == CrouchAction.Lower;
    float maxClimb = m_v.MaxClimbCfg.Value;
    // undriven or deep on water it sits low; an empty tank or a crouch flies low
    float height = overWater && (!locallyDriven || inChannel) ? 0.15f :
      dead || crouching ? 0.25f :
      Mathf.Max(0.25f, m_v.HoverHeightCfg.Value * factor * MovingHeightFactor(vel));
    // fish logs swim at the waterline, rising a little with speed
    bool swimming = m_v.IsFish && overWater;
    if (swimming)
    {
      float floatDrop = CyreRaPlugin.SeatHeight.Value + m_seatLift;
      Vector3 planarVel = new(vel.x, 0f, vel.z);
      float accel = Mathf.Clamp01(planarVel.magnitude / Mathf.Max(1f, 0.6f * m_v.MaxSpeedCfg.Value));
      // Swimming heights are measured against the seat, so the rider's seat stays near the
      // waterline.
      height = Mathf.Lerp(-0.3f, 0.05f, accel) - floatDrop;
    }
    // looking clearly above or below the horizon lifts or drops the nose:
    // -1..1 with a 0.15 deadzone, full tilt 0.45 past it
    float pitchUp = 0f;
    if (locallyDriven && CyreRaPlugin.PitchControl.Value && !crouching && m_sled == null)
    {
      Vector3 look = m_lookDir.sqrMagnitude > 0.001f ? m_lookDir.normalized : Vector3.zero;
      float raw = look.y;
      // Example: a look with y 0.375 gives (0.375 - 0.15) / 0.45 = 0.5.
      pitchUp = Mathf.Abs(raw) <= 0.15f ? 0f : Mathf.Clamp((raw - Mathf.Sign(raw) * 0.15f) / 0.45f, -1f, 1f);
    }
    float along = Mathf.Max(0f, Vector3.Dot(vel, Quaternion.Euler(0f, m_yaw, 0f) * Vector3.forward));
    if (pitchUp > 0f)
      height += Mathf.Min(3f, pitchUp * along * 0.25f);
    else if (pitchUp < 0f && swimming)
      height += pitchUp * 0.3f; // sinks toward the bottom, nose under
    else if (pitchUp < 0f)
      height = Mathf.Max(Mathf.Min(0.3f, height), height * (1f + pitchUp * 0.4f));
    Vector3 flat = new(vel.x, 0f, vel.z);
    float speed = flat.magnitude;
    FitToGround(pos, groundHeight, Quaternion.Euler(0f, m_yaw, 0f), speed, maxClimb, out float baseY, out Vector3 groundUp);
    float targetY = baseY + height;
    float gap = targetY - pos.y;
    float gravity = Physics.gravity.y * m_v.FallGravityCfg.Value * (1f + Mathf.Max(0f, -pitchUp) * 1.5f); // falls faster nose down
    // a hop ends once it comes back down to the hover line
    if (m_airborne && vel.y <= 0f && gap > -0.2f)
      m_airborne = false;
    // Only more than 1.5 above the target counts as airborne, so small bumps are held by the
    // spring.
    bool inAir = m_airborne || gap < -FreeFallMargin; // the margin keeps taking off gentle
    if (!inAir)
      m_airHopsUsed = 0;
    // a hard landing softens the spring for a moment
    float hold = m_sled != null ? 16f : 30f;
    if (m_wasInAir && !inAir && vel.y < -1.5f)
    {
      // Example: landing at -10 m/s gives a cushion of 0.8 s, clamped between 0.35 and 0.8.
      m_cushion = Mathf.Clamp(-vel.y * 0.08f, 0.35f, 0.8f);
      m_cushionLength = m_cushion;
    }
    m_wasInAir = inAir;
    float cap = 60f;
    if (m_cushion > 0f)
    {
      m_cushion -= dt;
      float eased = 1f - Mathf.Clamp01(m_cushion / m_cushionLength);
      // The spring starts weak at 6 and eases back to full strength over the cushion time.
      hold = Mathf.Lerp(6f, hold, eased * eased);
      cap = Mathf.Lerp(18f, 60f, eased);
    }
    // A damped spring toward the target height; the 2√k term gives roughly critical damping so it
    // settles without bouncing.
    vel.y += (inAir ? gravity : Mathf.Clamp(gap * hold - vel.y * 2f * Mathf.Sqrt(hold), -60f, cap)) * dt;
    if (m_hopQueued)
    {
      m_hopQueued = false;
      TryHop(ref vel, inAir, gravity, floatFactor);
    }
    // --- driving ---
    float drive = Mathf.Clamp(m_moveInput.z, -1f, 1f);
    float strafe = Mathf.Clamp(m_moveInput.x, -1f, 1f);
    float turnSpeed = m_v.TurnSpeedCfg.Value * floatFactor;
    float side = 0f; // sideways input: only while the view steers
    float turn; // -1..1 share of the turn speed this step
    if (CyreRaPlugin.Steering.Value == SteeringMode.Keys || !locallyDriven || m_sled != null)
      turn = strafe; // turn in place
    else
    {
      // the view direction when controls were applied: fixed for the whole frame
      Vector3 look = m_lookDir;
      look.y = 0f;
      // Heading is zero when slow and not driving, in free look, or looking straight up or down.
      float heading = drive == 0f && Speed < 1f || m_freeLook || look.sqrMagnitude <= 0.001f
        ? 0f
        : Mathf.DeltaAngle(m_yaw, Quaternion.LookRotation(look).eulerAngles.y);
      // the nose swings toward the view at a limited rate per degree of error
      float slewCap = m_v.IsFish ? 75f : 30f;
      // Example: 15° off the view with a cap of 30 turns at half the turn speed.
      turn = Mathf.Clamp(heading / slewCap, -1f, 1f);
      side = strafe;
    }
    m_yaw += turn * turnSpeed * dt;
    Quaternion planar = Quaternion.Euler(0f, m_yaw, 0f);
    Vector3 fwd = planar * Vector3.forward;
    Vector3 right = planar * Vector3.right;
    // an exhausted driver crawls along
    bool tired = locallyDriven && m_exhausted;
    float speedStat = TopSpeedAt(overWater) *
      (inChannel ? m_v.DeepWaterSpeedCfg.Value : 1f) *
      (dead || tired ? 0.3f : 1f) *
      floatFactor *
      (crouching ? 0.35f : 1f); // slow in the lowered profile

    // boost only forward
    bool boosting = m_boost && drive > 0f && locallyDriven && UseBoostStamina(dt);
    float boosted = speedStat * (boosting ? m_v.BoostCfg.Value : 1f);
    // Reversing uses 40% of the unboosted speed.
    float targetForward = drive >= 0f ? drive * boosted : drive * speedStat * 0.4f;
    // strafing is at half speed
    float targetSide = side * speedStat * 0.5f;
    // crouch-brake rides the same path
    bool braking = m_brake || m_crouchHeld && CyreRaPlugin.Crouch.Value == CrouchAction.Brake;
    if (braking)
    {
      targetForward = 0f;
      targetSide = 0f;
    }

    float accelStat = (m_sled != null ? m_sled.Acceleration() : m_v.AccelerationCfg.Value) * floatFactor;
    // slowing down is quicker than speeding up, quicker still when braking or in deep water
    float slowing = accelStat * (braking ? 3f : 1.5f) * (inChannel ? 2f : 1f);
    float fz = Vector3.Dot(vel, fwd);
    float sx = Vector3.Dot(vel, right);
    // Accelerating uses the normal rate; slowing, braking or reversing uses the faster braking
    // rate.
    fz = Mathf.MoveTowards(fz, targetForward, (Mathf.Abs(targetForward) > Mathf.Abs(fz) && Mathf.Sign(targetForward) == Mathf.Sign(fz) ? accelStat : slowing) * dt);
    // With no sideways input the variant's grip pulls sideways drift to zero.
    sx = Mathf.MoveTowards(sx, targetSide, (targetSide != 0f ? accelStat : m_v.Grip) * dt); // sideways never slides forever
    // ground ahead steeper than the log can climb pushes it back
    if (!inAir && TooSteepAhead(pos, groundHeight, fwd * Mathf.Sign(fz), Mathf.Abs(fz), maxClimb))
      fz = -Mathf.Sign(fz) * 0.5f;
    Vector3 inPlane = fwd * fz + right * sx;
    m_body.linearVelocity = new Vector3(inPlane.x, vel.y, inPlane.z);
    m_driveVelocity = m_body.linearVelocity;

    // lean into the turn, more at speed
    float heel = -turn * Mathf.Clamp01(Mathf.Abs(fz) / Mathf.Max(1f, m_v.MaxSpeedCfg.Value)) * 18f;
    m_roll = Mathf.Lerp(m_roll, heel, 4f * dt);
    // the pitch never exceeds the climb limit
    float maxPitch = Mathf.Min(CyreRaPlugin.MaxPitch.Value * (m_v.IsFish ? 1.5f : 1f), maxClimb);
    m_pitch = Mathf.Lerp(m_pitch, pitchUp * maxPitch, (m_v.IsFish ? 2.5f : 4f) * dt);
    float settle = inAir ? 0f : m_sled != null ? 0.4f : 1f; // a sled follows the ground only partly
    // cap the tilt to the ground at the climb limit
    float surfaceTilt = Vector3.Angle(Vector3.up, groundUp);
    if (surfaceTilt * settle > maxClimb)
      settle = maxClimb / surfaceTilt;
    Vector3 banked = Vector3.Slerp(Vector3.up, groundUp, settle);
    // a sled eases into changes of the ground under it
    if (m_sled != null)
    {
      m_smoothUp = Vector3.Slerp(m_smoothUp, banked, 2.5f * dt);
      banked = m_smoothUp;
    }
    Quaternion target = Quaternion.FromToRotation(Vector3.up, banked) * planar * Quaternion.Euler(-m_pitch, 0f, m_roll);
    // the disguise offset keeps the copied look whichever way it points
    m_body.MoveRotation(Quaternion.Slerp(m_body.rotation, target * m_disguiseOffset, 8f * dt));
    // Rotation is set by MoveRotation alone; clearing spin stops collisions twisting the log.
    m_body.angularVelocity = Vector3.zero;
    if (locallyDriven)
    {
      UpdatePoisonCloud(dt);
      MakeNoise(Mathf.Abs(fz));
    }
  }

  // the ride is heard by creatures around, louder at speed
  private void MakeNoise(float speed)
  {
    Player player = Player.m_localPlayer;
    float noise = m_v.NoiseCfg.Value;
    if (player == null || noise <= 0f)
      return;
    float factor = Mathf.Clamp01(speed / Mathf.Max(1f, m_v.MaxSpeedCfg.Value));
    float value = Mathf.Lerp(CyreRaPlugin.NoiseAtRest.Value, CyreRaPlugin.NoiseAtSpeed.Value, factor) * noise;
    if (value > 0f)
      player.AddNoise(value);
  }

  // terrain a little ahead rises steeper than the log can climb
  private bool TooSteepAhead(Vector3 pos, float surfaceY, Vector3 direction, float speed, float climb)
  {
    if (speed < 0.2f || float.IsNegativeInfinity(surfaceY))
      return false;
    float reach = 1.2f + 0.5f * m_v.Length + speed * 0.1f;
    Vector3 ahead = pos + direction * reach;
    ahead.y = surfaceY + reach * 4f + 1f;
    if (s_terrainMask == 0)
      s_terrainMask = LayerMask.GetMask("terrain");
    float aheadY = Physics.Raycast(ahead, Vector3.down, out RaycastHit hit, reach * 8f + 2f, s_terrainMask, QueryTriggerInteraction.Ignore)
      ? hit.point.y
      : float.NegativeInfinity;
    // ground ahead under water doesn't count
    if (float.IsNegativeInfinity(aheadY) || ZoneSystem.instance != null && ZoneSystem.instance.m_waterLevel >= aheadY)
      return false;
    float climbing = Mathf.Atan2(aheadY - surfaceY, reach) * Mathf.Rad2Deg;
    return climbing > climb;
  }

  // a hop: limited hops in the air, paid for in stamina
  private void TryHop(ref Vector3 vel, bool inAir, float airGravity, float heightFactor)
  {
    float peak = m_v.HopHeightCfg.Value * heightFactor;
    // Air hops are counted; ground hops are unlimited but still cost stamina.
    if (peak <= 0f || inAir && m_airHopsUsed >= m_v.AirHopsCfg.Value)
      return;
    Player player = Player.m_localPlayer;
    float cost = CyreRaPlugin.HopStamina.Value;
    if (player != null && cost > 0f)
    {
      // pay up front: the stamina gauge is the limit
      if (!player.HaveStamina(cost))
      {
        Hud.instance?.StaminaBarEmptyFlash();
        return;
      }
      player.UseStamina(cost);
    }
    if (inAir)
      ++m_airHopsUsed;
    // hop only ever adds height, never throws the log down
    vel.y = Mathf.Max(vel.y, Mathf.Sqrt(2f * -airGravity * peak));
    m_airborne = true;
  }

  private bool UpdateRiderStamina(float dt)
  {
    Player player = Player.m_localPlayer;
    float drain = m_v.RideStaminaCfg.Value;
    if (player == null || drain <= 0f)
      return true;
    if (m_exhausted)
    {
      // crawl on until a quarter of the stamina is back
      if (player.GetStamina() < 0.25f * player.GetMaxStamina())
        return true;
      m_exhausted = false;
    }
    if (m_sled != null || !CyreRaPlugin.DrainWhenStill.Value)
      if (Speed < 0.5f)
        return true;
    if (player.GetStamina() <= 0f)
    {
      // sleds and fish logs keep their rider and crawl until rested
      if (m_sled != null || m_v.IsFish)
      {
        m_exhausted = true;
        player.Message(MessageHud.MessageType.Center, "Too tired: crawling along until you catch your breath");
        return true;
      }
      ThrowRider("You're too tired to hold on");
      return false;
    }
    // eitr, when there is some, pays a share of the stamina drain
    float eitrCost = CyreRaPlugin.EitrPerSecond.Value * dt;
    if (eitrCost > 0f && player.GetMaxEitr() > 0f && player.HaveEitr(eitrCost))
    {
      player.UseEitr(eitrCost);
      drain *= CyreRaPlugin.EitrStaminaFactor.Value;
    }
    player.UseStamina(drain * dt);
    return true;
  }

  private bool UseBoostStamina(float dt)
  {
    Player player = Player.m_localPlayer;
    float drain = CyreRaPlugin.BoostStamina.Value;
    if (player == null || drain <= 0f)
      return true;
    // flat out of breath: back to cruising speed until there's wind again
    if (player.GetStamina() <= drain * dt)
      return false;
    player.UseStamina(drain * dt);
    return true;
  }

  private void ThrowRider(string message)
  {
    Player player = Player.m_localPlayer;
    if (player == null || player.GetDoodadController() != (IDoodadController)this)
      return;
    Vector3 velocity = m_body.linearVelocity;
    player.StopDoodadControl();
    player.AttachStop();
    // The rider keeps 70% of the log's speed plus a small upward throw.
    player.m_body.linearVelocity = velocity * 0.7f + Vector3.up * 3f;
    player.Message(MessageHud.MessageType.Center, message);
  }

  // where the log would rest if its ends, sides and the point ahead of its bow met the ground.
  // Samples too far off the centre height for the climb limit are ignored, the point ahead
  // reaches further with speed, and the result never ends up below the centre. Also returns
  // the up direction of the sampled slope, so the frame can pitch and roll with the ground
  private void FitToGround(Vector3 pos, float centreY, Quaternion heading, float speed, float climb, out float baseY, out Vector3 up)
  {
    baseY = centreY;
    up = Vector3.up;
    if (float.IsNegativeInfinity(centreY))
      return; // nothing under it: the spring alone decides
    float half = 0.45f * m_v.Length * Mathf.Max(1f, m_frame.localScale.z); // stretches with a tall disguise
    // a sled samples a fixed width
    float across = m_sled != null ? 0.7f : Mathf.Max(0.3f, 0.225f * m_v.Thickness * Mathf.Max(1f, m_frame.localScale.x));
    float maxSlope = Mathf.Tan(Mathf.Min(climb + 10f, 80f) * Mathf.Deg2Rad);
    Vector3 forward = heading * Vector3.forward, side = heading * Vector3.right;
    float Sample(float along, float cross)
    {
      float y = GroundAt(pos + forward * along + side * cross, pos.y + 1.5f);
      float limit = Mathf.Abs(along) + Mathf.Abs(cross);
      // Samples farther from the centre height than the climb slope allows are walls or ledges and
      // fall back to the centre.
      return !float.IsNegativeInfinity(y) && Mathf.Abs(y - centreY) <= limit * maxSlope + 0.3f ? y : centreY;
    }
    float back = Sample(-half, 0f), front = Sample(half, 0f);
    float left = Sample(0f, -across), right = Sample(0f, across);
    float ahead = half + Mathf.Min(3f, speed * 0.15f), bowY = Sample(ahead, 0f);
    // the slopes are capped at the climb limit
    float climbRise = Mathf.Tan(climb * Mathf.Deg2Rad);
    float pitchRise = Mathf.Clamp((front - back) / (2f * half), -climbRise, climbRise);
    // the cross slope counts for less, so the log leans only slightly
    float rollRise = Mathf.Clamp((right - left) / (2f * across), -climbRise, climbRise) * 0.7f;
    // The log rests at the highest of these so no sampled point ends up inside the ground; the bow
    // point gets 0.15 of slack.
    baseY = Mathf.Max(new[] { centreY, back + pitchRise * half, front - pitchRise * half,
      left + rollRise * across, right - rollRise * across, bowY - pitchRise * ahead - 0.15f });
    Vector3 alongSlope = (forward + Vector3.up * pitchRise).normalized;
    Vector3 acrossSlope = (side + Vector3.up * rollRise).normalized;
    // The cross product of the two slope directions gives the up of the fitted ground.
    up = Vector3.Cross(alongSlope, acrossSlope).normalized;
  }

  // the nearest surface below the point, ignoring the log itself, never lower than the water
  private float GroundAt(Vector3 point, float fromY)
  {
    point.y = fromY;
    float ground = float.NegativeInfinity;
    int count = Physics.RaycastNonAlloc(point, Vector3.down, s_hits, 60f, s_groundMask, QueryTriggerInteraction.Ignore);
    float best = float.MaxValue;
    for (int i = 0; i < count; ++i)
    {
      RaycastHit hit = s_hits[i];
      if (hit.collider.attachedRigidbody == m_body || hit.distance >= best)
        continue;
      best = hit.distance;
      ground = hit.point.y;
    }
    if (ZoneSystem.instance is ZoneSystem zone)
    {
      if (float.IsNegativeInfinity(ground))
        ground = zone.GetGroundHeight(point);
      // never below the water surface
      ground = Mathf.Max(ground, zone.m_waterLevel);
    }
    return ground;
  }

  // one 60 m ray straight down: the surface (the log itself excluded) and whether it is under
  // water
  private float GetSurface(Vector3 pos, out Vector3 normal, out bool overWater, out float waterDepth)
  {
    float height = float.NegativeInfinity;
    normal = Vector3.up;
    int count = Physics.RaycastNonAlloc(pos + Vector3.up * 1f, Vector3.down, s_hits, 60f, s_groundMask, QueryTriggerInteraction.Ignore);
    float best = float.MaxValue;
    for (int i = 0; i < count; ++i)
    {
      RaycastHit hit = s_hits[i];
      if (hit.collider.attachedRigidbody == m_body || hit.distance >= best)
        continue;
      best = hit.distance;
      height = hit.point.y;
      normal = hit.normal;
    }
    overWater = false;
    waterDepth = 0f;
    if (ZoneSystem.instance is not ZoneSystem zone)
      return height;
    float terrain = zone.GetGroundHeight(pos);
    if (float.IsNegativeInfinity(height))
      height = terrain;
    if (zone.m_waterLevel > height)
    {
      // over water: the surface is the water, its depth measured to the lower bottom
      overWater = true;
      // Depth is measured to the lower of the hit and terrain, so a collider floating on the water
      // does not make the water read shallow.
      waterDepth = zone.m_waterLevel - Mathf.Min(terrain, height);
      height = zone.m_waterLevel;
      normal = Vector3.up;
    }
    return height;
  }

  private void UpdatePoisonCloud(float dt)
  {
    if (m_v.Fx != TrailFx.Poison || m_v.PoisonCloudCfg == null || m_v.PoisonCloudCfg.Value <= 0f)
      return;
    Vector3 pos = transform.position;
    // A new point is laid every 1.5 m of travel, and points older than 4 s are dropped.
    if (m_cloud.Count == 0 || Vector3.Distance(m_cloud[m_cloud.Count - 1].Item1, pos) > 1.5f)
      m_cloud.Add((pos, Time.time));
    m_cloud.RemoveAll(p => Time.time - p.Item2 > PoisonCloud.Lifetime);
    m_cloudTimer -= dt;
    if (m_cloudTimer > 0f)
      return;
    m_cloudTimer = 0.5f;
    Player player = Player.m_localPlayer;
    foreach ((Vector3 point, _) in m_cloud)
    {
      s_inCloud.Clear();
      Character.GetCharactersInRange(point, PoisonCloud.Radius, s_inCloud);
      foreach (Character character in s_inCloud)
      {
        if (character == player || character.IsDead() || !CanHarm(character))
          continue;
        int id = character.GetInstanceID();
        // Each character is hit at most once per second, however many points it stands in.
        if (m_lastCloudHit.TryGetValue(id, out float last) && Time.time - last < 1f)
          continue;
        m_lastCloudHit[id] = Time.time;
        HitData hit = new();
        hit.m_damage.m_poison = m_v.PoisonCloudCfg.Value;
        hit.m_point = character.GetCenterPoint();
        hit.m_dir = Vector3.up;
        hit.SetAttacker(player);
        character.Damage(hit);
      }
    }
  }

  private static readonly List<Character> s_inCloud = new();

  // players and tamed creatures are spared unless the config allows harming them
  private static bool CanHarm(Character character) =>
    CyreRaPlugin.RamFriendlies.Value || (!character.IsPlayer() && !character.IsTamed());

  // --- ramming (owner side; the damage rides the normal hit RPCs to the target) ---

  private readonly Dictionary<int, float> m_lastCloudHit = new();
  private readonly Dictionary<int, float> m_lastRamTime = new();

  private void OnCollisionEnter(Collision collision)
  {
    if (m_v == null || !m_nview.IsValid() || !m_nview.IsOwner() || !IsLocallyDriven())
      return;
    Ram(collision);
    if (m_nview.IsValid())
      CheckCrash(collision);
  }

  // hitting the world wears the log too (anything with a character takes the ram instead)
  private void CheckCrash(Collision collision)
  {
    if (collision.collider.GetComponentInParent<Character>() != null)
      return;
    Vector3 impulse = collision.impulse;
    impulse.y = 0f;
    // Impulse over mass approximates the change in horizontal speed at impact.
    float speed = impulse.magnitude / m_body.mass;
    // sideswipes that barely graze don't wear it; hard crashes can throw the rider off
    float wear = Mathf.Max(0f, speed - 3f) * 3f * CyreRaPlugin.CrashWear.Value;
    AddWear(wear, collision.contactCount > 0 ? collision.GetContact(0).point : null);
    float wreckSpeed = m_v.CrashSpeedCfg.Value;
    if (wreckSpeed > 0f && speed >= wreckSpeed)
      ThrowRider("You crashed!");
  }

  // damages whatever destructible it runs into at speed
  private void Ram(Collision collision)
  {
    float stat = m_v.RamDamageCfg.Value;
    Vector3 away = (collision.contactCount > 0 ? collision.GetContact(0).point : collision.collider.bounds.center) - m_body.position;
    away.y = 0f;
    // Only the part of the drive velocity toward the contact counts, so sideswipes rarely reach
    // the floor.
    float speed = away.sqrMagnitude > 0.0001f ? Vector3.Dot(m_driveVelocity, away.normalized) : 0f;
    float floor = Mathf.Max(3f, m_v.MaxSpeedCfg.Value * 0.35f); // a standing start doesn't hurt
    if (stat <= 0f || speed < floor)
      return;
    IDestructible destructible = collision.collider.GetComponentInParent<IDestructible>();
    if (destructible is not Component component || component.transform.IsChildOf(transform))
      return; // only destructibles, and no carving up our own carriage
    Player player = Player.m_localPlayer;
    if (component.gameObject == player.gameObject)
      return;
    // players and tamed animals are spared unless allowed
    if (component is Character victim && !CanHarm(victim))
      return;
    // buildings only when the config allows
    if (component is WearNTear && !CyreRaPlugin.RamBuildings.Value)
      return;
    int id = component.GetInstanceID();
    // Each target is hit at most once per 0.6 s, so one collision's repeated contacts don't stack
    // damage.
    if (m_lastRamTime.TryGetValue(id, out float last) && Time.time - last < RamCooldown)
      return;
    m_lastRamTime[id] = Time.time;
    // scale with impact speed: grazing is gentle, full boost hits in full strength
    float top = m_v.MaxSpeedCfg.Value * m_v.BoostCfg.Value;
    // Example: halfway between the floor and full boosted speed gives 0.65 of the ram damage.
    float scale = Mathf.Lerp(0.3f, 1f, Mathf.InverseLerp(floor, top, speed));
    float blunt = stat * scale;
    HitData hit = new();
    hit.m_damage.m_blunt = blunt;
    hit.m_damage.m_chop = blunt * m_v.RamChop;
    hit.m_damage.m_pickaxe = blunt * m_v.RamPickaxe;
    hit.m_damage.m_fire = m_v.RamFire * scale;
    hit.m_damage.m_frost = m_v.RamFrost * scale;
    hit.m_damage.m_poison = m_v.RamPoison * scale;
    hit.m_toolTier = (short)m_v.RamToolTier;
    hit.m_pushForce = m_v.RamPush * scale;
    hit.m_point = collision.contactCount > 0 ? collision.GetContact(0).point : component.transform.position;
    Vector3 dir = m_body.linearVelocity;
    dir.y = 0f;
    hit.m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : m_frame.forward;
    hit.SetAttacker(player);
    destructible.Damage(hit);
    if (m_v.RamKeepSpeed > 0f)
    {
      Vector3 kept = m_driveVelocity * m_v.RamKeepSpeed;
      m_body.linearVelocity = new Vector3(kept.x, m_body.linearVelocity.y, kept.z);
    }
    // ramming wears the log a little, less for chopping and picking rams
    float rideCost = m_v.RamChop > 0f || m_v.RamPickaxe > 0f ? 0.02f : 0.05f;
    AddWear(blunt * rideCost * CyreRaPlugin.RamWear.Value, hit.m_point);
  }

  // let go of the rider, unless the portal is carrying them along
  private void OnDestroy()
  {
    Player player = Player.m_localPlayer;
    // While the portal holds the log the rider stays attached through its destruction.
    if (player != null && player.GetDoodadController() == (IDoodadController)this && !MountedPortal.Holds(this))
    {
      player.StopDoodadControl();
      player.AttachStop();
    }
  }
}
