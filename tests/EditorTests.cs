using UnityEngine;
using Xunit;

namespace CyreRa.Tests;

[Collection("Game")]
public class EditorTests : GameTest
{
    // Draws the Team Animals entry as the Configuration Manager plug-in does, with what the host types
    // and clicks.
    private static void Draw(string typed, string clicked = null)
    {
        GUILayout.labels.Clear();
        GUILayout.buttons.Clear();
        (GUILayout.typedText, GUILayout.clickedButton) = (typed, clicked);
        try
        {
            DrawerOf(CyreRaPlugin.SledAnimals)(CyreRaPlugin.SledAnimals);
        }
        finally
        {
            (GUILayout.typedText, GUILayout.clickedButton) = (null, null);
        }
    }

    [Fact]
    public void TheEditorSuggestsCreaturesForATypedName()
    {
        Set(CyreRaPlugin.SledAnimals, CyreRaPlugin.SledAnimals.Value);
        Draw("Wolf:8.5:180,Lo");
        Assert.Equal(new[] { "Lox" }, GUILayout.buttons);
        Draw(null, "Lox");
        Assert.Equal("Wolf:8.5:180,Lox:8:100:1:0.8", CyreRaPlugin.SledAnimals.Value);
        Draw("Wolf,Zzz");
        Assert.Contains("<color=#ff8866>No creature matches \"Zzz\"</color>", GUILayout.labels);
        Assert.Empty(GUILayout.buttons);
    }

    // Names that start with the text come before names that only hold it; typed numbers are kept.
    [Fact]
    public void SuggestionsStartingWithTheTextComeFirst()
    {
        Set(CyreRaPlugin.SledAnimals, CyreRaPlugin.SledAnimals.Value);
        Draw("L:9:90");
        Assert.Equal(new[] { "Lox", "Wolf" }, GUILayout.buttons);
        Draw(null, "Wolf");
        Assert.Equal("Wolf:9:90", CyreRaPlugin.SledAnimals.Value);
    }

    // Numbers read the same in every culture; a bad or missing number takes its default, and an
    // entry without a speed and strength is no entry.
    [Fact]
    public void SpeciesAreReadFromTheEntryAsItIsNow()
    {
        Set(CyreRaPlugin.SledAnimals, "Boar:7.5:abc, Deer:5,Lox:4:300:0.5");
        SledSpecies boar = SledSpecies.Get("Boar"), lox = SledSpecies.Get("Lox");
        Assert.Equal((7.5f, 50f, 1f, 1f), (boar.Speed, boar.Strength, boar.Land, boar.Water));
        Assert.Equal((4f, 300f, 0.5f, 1f), (lox.Speed, lox.Strength, lox.Land, lox.Water));
        Assert.Null(SledSpecies.Get("Deer"));
        Assert.Null(SledSpecies.Get("Wolf"));
    }

    [Fact]
    public void ADestroyedCartIsNotInUse()
    {
        Vagon cart = Spawn("Cart", new Vector3(0f, 0f, 5f)).GetComponent<Vagon>();
        Assert.False(cart.InUse());
        ZdoOf(cart).Set(ZDOVars.s_user, Player.GetZDOID().UserID);
        Assert.True(cart.InUse());
        UnityEngine.Object.DestroyImmediate(cart.gameObject);
        Assert.False(cart.InUse());
    }
}
