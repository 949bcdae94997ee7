// Stand-in for the game's player (not the real game): controls, riding and sitting (doodads and
// attach points), what the player looks at, building costs, stamina and eitr, noise, messages and
// teleporting. Each method does the plainest version of the game's work.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new();
    public ZSyncAnimation m_zanim;
    public IDoodadController m_doodadController;
    public bool m_attached;
    public Transform m_attachPoint;
    public string m_attachAnimation = "";
    public Vector3 m_detachOffset;
    public Vector3 m_lookDir = Vector3.forward;
    public bool m_attack;
    public bool m_attackHold;
    public bool m_secondaryAttack;
    public bool m_secondaryAttackHold;
    public bool m_crouch;
    public float m_attackDrawTime;
    public float m_maxInteractDistance = 5f;
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_eitr;
    public float m_maxEitr;
    // The loudest noise made, as a range in metres.
    public float m_noiseRange;
    public bool m_noPlacementCost;
    public HashSet<string> m_uniques = new();
    // The last message shown on screen.
    public string m_lastMessage = "";
    public bool m_teleporting;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot;

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    protected override void Awake()
    {
        base.Awake();
        m_zanim = GetComponent<ZSyncAnimation>();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    private void FixedUpdate()
    {
        if (this == m_localPlayer)
        {
            UpdateTeleport(Time.fixedDeltaTime);
        }
        UpdateAttach();
    }

    private void Update()
    {
        if (this == m_localPlayer)
        {
            UpdateHover();
        }
    }

    public override bool IsPlayer() => true;

    // What the player's input asks for this frame. A doodad being driven gets the movement, or is let
    // go of on a jump or an attack.
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun)
    {
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold;
        m_crouch = crouch;
        if (m_doodadController == null)
        {
            m_moveDir = movedir;
        }
        else if (jump || attack || attackHold || secondaryAttack || secondaryAttackHold)
        {
            StopDoodadControl();
        }
        else
        {
            m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
        }
    }

    public IDoodadController GetDoodadController() => m_doodadController;

    public void StartDoodadControl(IDoodadController shipControl) => m_doodadController = shipControl;

    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        if (controller != null && controller.IsValid())
        {
            controller.OnUseStop(this);
        }
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation;
        m_zanim.SetBool(attachAnimation, true);
        UpdateAttach();
    }

    public void AttachStop()
    {
        if (!m_attached)
        {
            return;
        }
        if (m_attachPoint != null)
        {
            transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        }
        m_zanim.SetBool(m_attachAnimation, false);
        m_attached = false;
        m_attachPoint = null;
        m_attachAnimation = "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsAttached() => m_attached;

    // Keeps an attached player on the attach point, and lets go when it is gone.
    public void UpdateAttach()
    {
        if (!m_attached)
        {
            return;
        }
        if (m_attachPoint == null)
        {
            AttachStop();
            return;
        }
        transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
    }

    // A bow is drawn for as long as the update runs, but not by someone sitting or riding.
    public void UpdateAttackBowDraw(float dt) => m_attackDrawTime = IsAttached() ? 0f : m_attackDrawTime + dt;

    public bool IsDrawingBow() => m_attackDrawTime > 0f;

    public void UpdateHover() => FindHoverObject(out m_hovering, out m_hoveringCreature);

    // The first thing along the look from the eyes, within reach.
    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        bool found = RaycastPastSelf(transform.position + Vector3.up * 1.6f, m_lookDir, m_maxInteractDistance, out RaycastHit hit);
        hover = found ? hit.collider.gameObject : null;
        hoverCreature = found ? hover.GetComponentInParent<Character>() : null;
    }

    public GameObject GetHoverObject() => m_hovering;

    public Vector3 GetLookDir() => m_lookDir;

    // There is no chat or menu here to take the keys instead.
    public bool TakeInput() => true;

    public void Message(MessageHud.MessageType type, string msg) => m_lastMessage = msg;

    public bool NoCostCheat() => m_noPlacementCost;

    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);

    // The materials are in the inventory and, to build, the piece's crafting station is in range.
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (m_noPlacementCost || mode == RequirementMode.IsKnown)
        {
            return true;
        }
        if (mode == RequirementMode.CanBuild && !StationInRange(piece))
        {
            return false;
        }
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem != null && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem != null)
            {
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount, itemQuality);
            }
        }
    }

    // A piece can be taken down only near the station it is built at.
    public bool CheckCanRemovePiece(Piece piece)
    {
        if (!m_noPlacementCost && !StationInRange(piece))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        return true;
    }

    // The piece needs no station, or one of its kind is in build range of the player.
    private bool StationInRange(Piece piece) => piece.m_craftingStation == null
        || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) != null;

    public bool HaveStamina(float amount) => m_stamina >= amount;

    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);

    public float GetStamina() => m_stamina;

    public float GetMaxStamina() => m_maxStamina;

    public bool HaveEitr(float amount) => m_eitr >= amount;

    public void UseEitr(float v) => m_eitr = Mathf.Max(0f, m_eitr - v);

    public float GetMaxEitr() => m_maxEitr;

    public void AddNoise(float range) => m_noiseRange = Mathf.Max(m_noiseRange, range);

    public bool IsTeleporting() => m_teleporting;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting())
        {
            return false;
        }
        m_teleporting = true;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    // The teleport ends at the next update, at its target.
    public void UpdateTeleport(float dt)
    {
        if (m_teleporting)
        {
            transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
            m_teleporting = false;
        }
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}
