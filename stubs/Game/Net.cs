// Stand-in for the game's networking (not the real game), for one peer: ZDOs (the synced state of
// every networked object), the views that bind objects to them, their RPCs and the scene of prefabs.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    // The same number for the same text on every run and machine.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // Each character is folded into one running multiply-by-33-and-xor hash, so these
            // numbers differ from the game's GetStableHashCode, which interleaves two such hashes
            // over alternate characters and combines them.
            int hash = 5381;
            foreach (char c in str)
            {
                hash = hash * 33 ^ c;
            }
            return hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
}

public static class ZLog
{
    public static void Log(object o) => System.Console.WriteLine(o);
}

public struct ZDOID
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;

    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);

    public override bool Equals(object obj) => obj is ZDOID other && this == other;

    public override int GetHashCode() => (UserID, ID).GetHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new();
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    public ZDOID m_uid;
    // Grows with every change.
    public uint DataRevision;

    public ZDO(ZDOID uid, long owner)
    {
        m_uid = uid;
        m_owner = owner;
    }

    public long GetOwner() => m_owner;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid) => Change(ref m_owner, uid);

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos) => Change(ref m_position, pos);

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rot) => Change(ref m_rotation, rot);

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab) => Change(ref m_prefab, prefab);

    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);

    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);

    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);

    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);

    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);

    public void Set(int hash, float value) => Put(hash, value);

    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);

    public void Set(int hash, long value) => Put(hash, value);

    public void Set(int hash, bool value) => Put(hash, value);

    public void Set(int hash, string value) => Put(hash, value);

    public void Set(int hash, Vector3 value) => Put(hash, value);

    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    /// <summary>
    /// Values of every type share one map keyed by hash, so an int set under a hash replaces a
    /// float stored under the same hash, and a Get of the other type then returns the default; the
    /// game keeps each value type in its own store.
    /// </summary>
    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T t ? t : defaultValue;

    private void Put(int hash, object value)
    {
        if (!m_values.TryGetValue(hash, out object old) || !old.Equals(value))
        {
            m_values[hash] = value;
            DataRevision++;
        }
    }

    private void Change<T>(ref T field, T value)
    {
        if (!EqualityComparer<T>.Default.Equals(field, value))
        {
            field = value;
            DataRevision++;
        }
    }
}

public class ZDOMan
{
    public static readonly ZDOMan instance = new();
    private readonly Dictionary<ZDOID, ZDO> m_objects = new();
    private uint m_nextId;

    public static long GetSessionID() => ZNet.GetUID();

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(GetSessionID(), ++m_nextId), GetSessionID());
        zdo.SetPosition(position);
        zdo.SetPrefab(prefab);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.GetValueOrDefault(id);

    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo.m_uid);
}

public class ZNet : MonoBehaviour
{
    private static readonly long s_uid = new System.Random().NextInt64(1, long.MaxValue);
    public static ZNet instance;

    public static long GetUID() => s_uid;

    private void Awake() => instance = this;

    // The players' ZDOs, where the players are now.
    public List<ZDO> GetAllCharacterZDOS()
    {
        var zdos = new List<ZDO>();
        foreach (Player player in Player.s_players)
        {
            if (player.m_nview.GetZDO() is ZDO zdo)
            {
                zdo.SetPosition(player.transform.position);
                zdos.Add(zdo);
            }
        }
        return zdos;
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;
    private readonly Dictionary<string, System.Delegate> m_functions = new();
    private ZDO m_zdo;
    public bool m_persistent;
    public bool m_syncInitialScale;

    // Binds to the ZDO being loaded, or makes a new one owned here.
    private void Awake()
    {
        // m_syncInitialScale is never read, so a view with it set keeps its prefab's scale; in the
        // game such a view takes its scale from the ZDO.
        m_zdo = m_useInitZDO && m_initZDO != null
            ? m_initZDO
            : ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        if (!m_useInitZDO)
        {
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.m_instances[m_zdo] = this;
        }
    }

    // Unloaded: the ZDO stays, the view lets go of it.
    private void OnDestroy()
    {
        if (ZNetScene.instance != null && ZNetScene.instance.FindInstance(m_zdo) == gameObject)
        {
            ZNetScene.instance.m_instances.Remove(m_zdo);
        }
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void Register(string name, System.Action<long> f) => m_functions[name] = f;

    public void Register<T>(string name, System.Action<long, T> f) => m_functions[name] = f;

    public void Register<T, U>(string name, System.Action<long, T, U> f) => m_functions[name] = f;

    // Runs on the owner: here when this peer owns the ZDO, else on a peer that isn't here.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsOwner())
        {
            Call(method, parameters);
        }
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid() && (targetID == Everybody || targetID == ZNet.GetUID()))
        {
            Call(method, parameters);
        }
    }

    private void Call(string method, object[] parameters)
    {
        if (m_functions.TryGetValue(method, out System.Delegate f))
        {
            f.DynamicInvoke(parameters.Prepend(ZNet.GetUID()).ToArray());
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new();
    public List<GameObject> m_prefabs = new();
    public Dictionary<int, GameObject> m_namedPrefabs = new();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.GetValueOrDefault(hash);

    // The object of a ZDO that comes into range: its prefab, bound to that ZDO.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        ZNetView.m_useInitZDO = false;
        return go;
    }

    public GameObject FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view.gameObject : null;

    // Gone for good: the object and its ZDO.
    public void Destroy(GameObject go)
    {
        // The ZDO is removed whether or not this peer owns it; the game's ZNetScene.Destroy
        // removes the ZDO only on its owner.
        if (go.GetComponent<ZNetView>()?.GetZDO() is ZDO zdo)
        {
            ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }
}

// Owners write the object's pose into its ZDO, the others follow the ZDO.
public class ZSyncTransform : MonoBehaviour
{
    private ZNetView m_nview;
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncBodyVelocity;
    public bool m_isKinematicBody;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            if (m_syncPosition)
            {
                zdo.SetPosition(transform.position);
            }
            if (m_syncRotation)
            {
                zdo.SetRotation(transform.rotation);
            }
            return;
        }
        // Non-owners jump straight to the ZDO's pose each LateUpdate, where the game smooths
        // toward it. m_syncBodyVelocity and m_isKinematicBody are never read here.
        if (m_syncPosition)
        {
            transform.position = zdo.GetPosition();
        }
        if (m_syncRotation)
        {
            transform.rotation = zdo.GetRotation();
        }
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public readonly Dictionary<string, bool> m_bools = new();

    public void SetBool(string name, bool value) => m_bools[name] = value;
}
