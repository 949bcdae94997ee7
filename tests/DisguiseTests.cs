/*
 * Checks how a placed hover log is written to its ZDO and read back. With the disguise on, the ZDO
 * carries a vanilla tree log or fish prefab hash. The variant name, a rotation offset and a scale
 * are stored beside it, and a loaded copy undoes the offset on its frame. With the disguise off,
 * the mod's own prefab hash is saved and the frame is left untouched.
 */
using UnityEngine;
using Xunit;

namespace CyreRa.Tests;

[Collection("Game")]
public class DisguiseTests : GameTest
{
    /// <summary>
    /// The stable hash is the one used both for prefab ids and for ZDO keys such as the offset key
    /// below.
    /// </summary>
    private static int Hash(string name) => name.GetStableHashCode();

    [Fact]
    public void APlacedLogIsSavedAsAVanillaTreeLogAndLoadsAsItself()
    {
        HoverLog log = PlaceLog("FineWood", new Vector3(0f, 0.4f, 2f));
        ZDO zdo = ZdoOf(log);
        // A FineWood log is saved as Birch_log_half. The variant name is stored under its own key,
        // the offset is 90° about x, the stored scale is the zero vector, and health is set to
        // 1e9.
        Assert.Equal(Hash("Birch_log_half"), zdo.GetPrefab());
        Assert.Equal("FineWood", zdo.GetString(HoverLogDisguise.VariantHash));
        Assert.Equal(new Vector3(90f, 0f, 0f), zdo.GetVec3(Hash("CyreRa_offset"), Vector3.zero));
        Assert.Equal(Vector3.zero, zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.one));
        Assert.Equal(1e9f, zdo.GetFloat(ZDOVars.s_health));
        Assert.Equal(new Vector3(1f, 1f, 4f * 0.9f / 2.3f), log.m_frame.localScale);

        // Out of range and back, as another peer's log: the real hover log, bound to that ZDO, turned.
        Object.DestroyImmediate(log.gameObject);
        // Giving the ZDO another owner means the copy made from it loads as if it were another
        // peer's log.
        zdo.SetOwner(ZNet.GetUID() + 1);
        GameObject loaded = ZNetScene.instance.CreateObject(zdo);
        Spawned(loaded);
        HoverLog copy = loaded.GetComponent<HoverLog>();
        Assert.Same(zdo, ZdoOf(copy));
        // The loaded frame's local rotation is the inverse of the stored 90° x offset, so the
        // visible log comes back upright while its scale matches the original.
        Assert.Equal(Quaternion.Inverse(Quaternion.Euler(90f, 0f, 0f)), copy.m_frame.localRotation);
        Assert.Equal(new Vector3(1f, 1f, 4f * 0.9f / 2.3f), copy.m_frame.localScale);
    }

    // Hinted logs that fit come first, half logs before whole ones; a log that syncs its scale is
    // stretched to the variant instead.
    [Theory]
    [InlineData("Wood", "beech_log_half", 0f, 0f, 0f)]
    [InlineData("RoundLog", "Pinetree_log", 0.45f * 1.5f / 0.6f, 0.45f * 1.5f / 0.6f, 3.6f / 10f)]
    public void TheDisguiseFollowsTheNameHints(string variant, string treeLog, float x, float y, float z)
    {
        // Wood picks beech_log_half with a zero stored scale. RoundLog picks Pinetree_log with the
        // stretched scale given in the data.
        ZDO zdo = ZdoOf(PlaceLog(variant, new Vector3(0f, 0.4f, 2f)));
        Assert.Equal(Hash(treeLog), zdo.GetPrefab());
        Assert.Equal(new Vector3(x, y, z), zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.one));
    }

    [Fact]
    public void AFishShowsAsItsFishWhenItCanFollowTheLog()
    {
        // Fish1 keeps its own fish prefab as its disguise.
        Assert.Equal(Hash("Fish1"), ZdoOf(PlaceLog("Fish1", new Vector3(0f, 0.4f, 2f))).GetPrefab());

        GameObject puffer = ZNetScene.instance.GetPrefab("Fish12");
        // Without a ZSyncTransform, the Fish12 prefab falls back to a tree log and a warning is
        // logged. The component is added back in finally so the shared prefab is left whole for
        // other tests.
        Object.DestroyImmediate(puffer.GetComponent<ZSyncTransform>());
        try
        {
            Assert.Equal(Hash("beech_log_half"), ZdoOf(PlaceLog("Fish12", new Vector3(0f, 0.4f, 6f))).GetPrefab());
            Assert.Contains("Fish12: the vanilla Fish12 can't follow a moving log, so it shows as a tree log to players without the mod.", GameFixture.Log);
        }
        finally
        {
            puffer.AddComponent<ZSyncTransform>();
        }
    }

    [Fact]
    public void WithoutTheDisguiseALogIsSavedAsItself()
    {
        // With the disguise off, the log is saved under the mod's own prefab name and its frame
        // keeps identity rotation and unit scale.
        Set(CyreRaPlugin.Disguise, false);
        HoverLog log = PlaceLog("FineWood", new Vector3(0f, 0.4f, 2f));
        Assert.Equal(Hash("CyreRa_HoverLog_FineWood"), ZdoOf(log).GetPrefab());
        Assert.Equal(Quaternion.identity, log.m_frame.localRotation);
        Assert.Equal(Vector3.one, log.m_frame.localScale);
    }
}
