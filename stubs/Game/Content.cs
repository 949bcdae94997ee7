// Stand-in for the game's own content and start-up (not the real game): the prefabs CyreRa reads
// (items, the hammer's pieces, tree logs, creatures, an effect), a flat terrain with the sea below it,
// the game's managers and the local player. Plain shapes and values; used by the example and tests.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds the prefabs under an inactive holder, then wakes ObjectDB and ZNetScene by activating
/// _GameMain after both are filled, and adds the local player. Its items, pieces, logs and
/// creatures are plain boxes and colliders with fixed numbers, not the game's models, recipes or
/// stats.
/// </summary>
public static class Content
{
    private static readonly Shader s_standard = new("Standard");
    private static GameObject s_holder;

    // Makes the content and wakes the game (ObjectDB.Awake, then ZNetScene.Awake), with the local
    // player standing at the origin.
    public static Player Create()
    {
        // Prefabs sit under an inactive holder, as assets do, so they never wake.
        s_holder = new GameObject("_Prefabs");
        s_holder.SetActive(false);
        var items = new List<GameObject>();
        var prefabs = new List<GameObject>();

        foreach (string wood in new[] { "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood", "Frostwood" })
        {
            items.Add(Item(wood, 2f, 50, new Vector3(0.35f, 1.8f, 0.35f)));
        }
        foreach (string fish in new[] { "Fish1", "Fish2", "Fish3", "Fish4_cave", "Fish5", "Fish6", "Fish7", "Fish8", "Fish9", "Fish10", "Fish11", "Fish12" })
        {
            GameObject item = Item(fish, 1f, 20, new Vector3(0.25f, 0.45f, 1.1f));
            item.AddComponent<ZSyncTransform>();
            items.Add(item);
        }
        foreach (string material in new[] { "Resin", "TrophyDeer", "DeerHide", "AncientSeed", "TrollHide", "WitheredBone", "Guck",
            "DvergrKeyFragment", "Sap", "BellFragment", "BronzeNails", "SerpentScale", "FreezeGland", "GoblinTotem", "FishRaw",
            "FrostCore", "Ice", "SurtlingCore", "RawMeat", "Carrot", "Turnip", "Blueberries", "Raspberry", "Cloudberry" })
        {
            items.Add(Item(material, 0.5f, 50, null));
        }
        items.Add(Item("SaddleLox", 5f, 1, new Vector3(0.9f, 0.4f, 0.8f)));
        GameObject ore = Item("CopperOre", 10f, 30, null);
        ore.GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable = false;
        items.Add(ore);

        ItemDrop Res(string name) => items.Find(i => i.name == name).GetComponent<ItemDrop>();

        var hammer = new PieceTable();
        GameObject hammerItem = Item("Hammer", 2f, 1, null);
        hammerItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammer;
        items.Add(hammerItem);

        foreach ((string station, string name) in new[] { ("piece_workbench", "Workbench"), ("forge", "Forge"),
            ("piece_stonecutter", "Stonecutter"), ("piece_artisanstation", "Artisan table"), ("piece_magetable", "Galdr table"),
            ("blackforge", "Black forge") })
        {
            GameObject go = BuildPiece(station, null, new Vector3(2f, 1f, 1f), (Res("Wood"), 10));
            go.AddComponent<CraftingStation>().m_name = name;
            hammer.m_pieces.Add(go);
        }
        hammer.m_pieces.Add(BuildPiece("wood_pole2", new Vector3(0.2f, 2f, 0.2f), null, (Res("Wood"), 1)));
        hammer.m_pieces.Add(BuildPiece("wood_beam", new Vector3(0.2f, 0.2f, 2f), null, (Res("Wood"), 2)));
        hammer.m_pieces.Add(BuildPiece("darkwood_pole", new Vector3(0.2f, 2f, 0.2f), null, (Res("FineWood"), 2)));
        hammer.m_pieces.Add(BuildPiece("wood_floor", new Vector3(2f, 0.1f, 2f), null, (Res("Wood"), 2)));
        GameObject chest = BuildPiece("piece_chest_wood", new Vector3(1.2f, 0.65f, 0.75f), null, (Res("Wood"), 10));
        chest.AddComponent<Container>();
        hammer.m_pieces.Add(chest);

        // The cart's hit effect doubles as the game's particle effect whose material trails borrow.
        GameObject sparks = Prefab("vfx_HitSparks");
        var ps = sparks.AddComponent<ParticleSystem>();
        ParticleSystem.TextureSheetAnimationModule sheet = ps.textureSheetAnimation;
        sheet.enabled = true;
        sheet.numTilesX = sheet.numTilesY = 4;
        var sparkMaterial = new Material(new Shader("Particles/Standard Unlit")) { name = "spark", color = Color.white };
        sparkMaterial.mainTexture = new Texture2D(4, 4);
        sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial = sparkMaterial;
        GameObject debris = Prefab("vfx_cart_destroyed");
        prefabs.Add(sparks);
        prefabs.Add(debris);
        GameObject cart = BuildPiece("Cart", new Vector3(1.6f, 1f, 2.4f), null, (Res("Wood"), 20), (Res("BronzeNails"), 10));
        cart.AddComponent<Vagon>();
        WearNTear cartWear = cart.GetComponent<WearNTear>();
        cartWear.m_hitEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sparks } };
        cartWear.m_destroyedEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = debris } };
        GameObject load = Child(cart, "Container", Vector3.zero);
        Container cartContainer = load.AddComponent<Container>();
        cartContainer.m_width = 6;
        cartContainer.m_height = 3;
        cartContainer.m_name = "Cart";
        hammer.m_pieces.Add(cart);
        prefabs.AddRange(hammer.m_pieces);

        // Vanilla tree logs, for disguises; one syncs its scale.
        foreach ((string name, Vector3 size, bool scalable) in new[] { ("beech_log", new Vector3(0.5f, 0.5f, 8f), false),
            ("beech_log_half", new Vector3(0.5f, 0.5f, 4f), false), ("Birch_log_half", new Vector3(0.4f, 4f, 0.4f), false),
            ("Pinetree_log", new Vector3(0.6f, 0.6f, 10f), true), ("SwampTree_log", new Vector3(0.7f, 0.7f, 6f), false) })
        {
            GameObject log = Prefab(name);
            log.AddComponent<ZNetView>().m_syncInitialScale = scalable;
            log.AddComponent<ZSyncTransform>();
            log.AddComponent<TreeLog>();
            Model(log, size);
            prefabs.Add(log);
        }

        foreach ((string name, float walk, float run, float health) in new[] { ("Wolf", 2f, 9f, 80f), ("Hare", 2.5f, 10f, 20f),
            ("Lox", 2f, 7f, 1000f), ("Deer", 2f, 9f, 20f), ("Boar", 1.5f, 5f, 30f) })
        {
            prefabs.Add(Creature(name, walk, run, health));
        }
        GameObject wolf = prefabs.Find(p => p.name == "Wolf");
        wolf.AddComponent<Tameable>();
        wolf.AddComponent<MonsterAI>().m_consumeItems.Add(Res("RawMeat"));
        prefabs.AddRange(items);

        // A flat box whose top face lies at y = 0 (centre at −5, height 10), in place of the
        // game's heightmap terrain.
        var terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        BoxCollider ground = terrain.AddComponent<BoxCollider>();
        ground.size = new Vector3(4000f, 10f, 4000f);
        ground.center = new Vector3(0f, -5f, 0f);

        var main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNet>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<ObjectDB>().m_items = items;
        main.AddComponent<ZNetScene>().m_prefabs = prefabs;
        main.SetActive(true);

        var player = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        player.AddComponent<ZNetView>();
        player.AddComponent<Rigidbody>().isKinematic = true;
        CapsuleCollider body = player.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.radius = 0.4f;
        body.height = 1.8f;
        player.AddComponent<ZSyncAnimation>();
        Player.m_localPlayer = player.AddComponent<Player>();
        return Player.m_localPlayer;
    }

    // Puts a stack of the item into the inventory.
    public static void Give(Humanoid who, string item, int amount, int quality = 1)
    {
        ItemDrop.ItemData data = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_stack = amount;
        data.m_quality = quality;
        who.GetInventory().AddItem(data);
    }

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = position;
        return go;
    }

    // A box-shaped mesh and a renderer with a plain material.
    private static void Model(GameObject go, Vector3 size)
    {
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name, bounds = new Bounds(Vector3.zero, size) };
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(s_standard) { name = go.name, color = new Color(0.6f, 0.45f, 0.3f) };
    }

    private static GameObject Item(string name, float weight, int maxStack, Vector3? size)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        ItemDrop.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = name;
        shared.m_weight = weight;
        shared.m_maxStackSize = maxStack;
        if (size is Vector3 box)
        {
            Model(go, box);
        }
        return go;
    }

    // A hammer piece: its cost, and a model in its new look (beside a worn look and a snap point)
    // or a plain box collider when it has no model.
    private static GameObject BuildPiece(string name, Vector3? model, Vector3? box, params (ItemDrop item, int amount)[] cost)
    {
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>();
        var resources = new List<Piece.Requirement>();
        foreach ((ItemDrop item, int amount) in cost)
        {
            resources.Add(new Piece.Requirement { m_resItem = item, m_amount = amount });
        }
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = name;
        piece.m_resources = resources.ToArray();
        WearNTear wear = go.AddComponent<WearNTear>();
        if (model is Vector3 size)
        {
            wear.m_new = Child(go, "new", Vector3.zero);
            Model(wear.m_new, size);
            wear.m_worn = Child(go, "worn", Vector3.zero);
            Model(wear.m_worn, size);
            Child(go, "snappoint", new Vector3(0f, size.y / 2f, 0f)).tag = "snappoint";
        }
        go.AddComponent<BoxCollider>().size = model ?? box ?? Vector3.one;
        return go;
    }

    private static GameObject Creature(string name, float walk, float run, float health)
    {
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>().isKinematic = true;
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.5f, 0f);
        body.radius = 0.4f;
        body.height = 1f;
        Character character = go.AddComponent<Character>();
        character.m_name = name;
        character.m_walkSpeed = walk;
        character.m_runSpeed = run;
        character.m_health = health;
        GameObject visual = Child(go, "visual", new Vector3(0f, 0.5f, 0f));
        Model(visual, new Vector3(0.5f, 0.8f, 1.2f));
        visual.AddComponent<Animator>().parameters = new[]
        {
            new AnimatorControllerParameter { name = "forward_speed", type = AnimatorControllerParameterType.Float },
            new AnimatorControllerParameter { name = "onGround", type = AnimatorControllerParameterType.Bool },
            new AnimatorControllerParameter { name = "inWater", type = AnimatorControllerParameterType.Bool },
            new AnimatorControllerParameter { name = "stagger", type = AnimatorControllerParameterType.Trigger },
        };
        return go;
    }
}
