using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace CyreRa;

/// <summary>
/// Builds the Hover Log's prefabs, one per variant, out of the game's own pieces and item
/// models, and registers them with the hammer and ZNetScene.
/// </summary>
public static class HoverLogPrefabs
{
    private static readonly Dictionary<string, GameObject> s_prefabs = new();
    private static GameObject s_holder;
    private static Texture2D s_iconTexture;
    private const string SaddleItem = "SaddleLox";

    public static IEnumerable<GameObject> Prefabs => s_prefabs.Values;

    public static GameObject PrefabFor(string variantKey) =>
        s_prefabs.TryGetValue(variantKey, out GameObject p) ? p : null;

    /// <summary>
    /// Makes one prefab per variant the first time it's asked for, updates the cost and crafting
    /// station of each, and puts the enabled ones on the hammer.
    /// </summary>
    public static void Build(ObjectDB db)
    {
        PieceTable hammer = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()
            ?.m_itemData.m_shared.m_buildPieces;
        if (hammer == null)
        {
            return;
        }

        CraftingStation workbench = hammer.m_pieces
            .Select(p => p ? p.GetComponent<CraftingStation>() : null)
            .FirstOrDefault(s => s != null && s.gameObject.name == "piece_workbench");

        foreach (HoverLogVariant variant in HoverLogVariant.All)
        {
            if (!s_prefabs.TryGetValue(variant.Key, out GameObject prefab))
            {
                GameObject made = Create(variant, db, hammer, workbench);
                if (made == null)
                {
                    continue;
                }
                // Prefabs are cached by key, so a later Build only updates cost and station
                // instead of making duplicates.
                s_prefabs[variant.Key] = prefab = made;
            }

            // What a log costs and where it's crafted are config values, so the piece is
            // updated to match rather than being fixed at creation.
            prefab.GetComponent<Piece>().m_resources = Requirements(variant, db);
            // If the configured station isn't in the menu, the workbench found above is used. That
            // can itself be null when the hammer has no piece_workbench.
            prefab.GetComponent<Piece>().m_craftingStation = StationFor(variant, hammer) ?? workbench;

            // Disabled variants are still made and registered with ZNetScene, so logs already
            // placed in a world can load. They just aren't on the hammer, which keeps its pieces
            // from one world to the next.
            if (variant.Enabled.Value && !hammer.m_pieces.Contains(prefab))
            {
                hammer.m_pieces.Add(prefab);
            }
            else if (!variant.Enabled.Value)
            {
                hammer.m_pieces.Remove(prefab);
            }
        }

        RegisterWithZNetScene();
    }

    /// <summary>
    /// Updates the description, cost and crafting station of the pieces already made, for when
    /// the config is changed while playing.
    /// </summary>
    public static void RefreshPieces()
    {
        foreach (HoverLogVariant variant in HoverLogVariant.All)
        {
            if (!s_prefabs.TryGetValue(variant.Key, out GameObject prefab))
            {
                continue;
            }

            Piece piece = prefab.GetComponent<Piece>();
            piece.m_description = variant.Describe();

            if (ObjectDB.instance != null)
            {
                piece.m_resources = Requirements(variant, ObjectDB.instance);

                PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()
                    ?.m_itemData.m_shared.m_buildPieces;
                // Here the station is left as it was when the configured one isn't found, whereas
                // Build falls back to the workbench.
                if (hammer != null && StationFor(variant, hammer) is CraftingStation station)
                {
                    piece.m_craftingStation = station;
                }
            }
        }
    }

    /// <summary>
    /// Puts these prefabs where ZNetScene can find them.
    /// </summary>
    public static void RegisterWithZNetScene()
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null)
        {
            return;
        }

        foreach (GameObject prefab in s_prefabs.Values)
        {
            // ZNetScene looks prefabs up by the stable hash of their name. The named entry is
            // overwritten, so calling this again is harmless.
            int hash = prefab.name.GetStableHashCode();
            // The Contains check keeps repeated calls from adding the same prefab twice.
            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }
            scene.m_namedPrefabs[hash] = prefab;
        }
    }

    // ------------------------------------------------- assembly ---

    private static GameObject Create(HoverLogVariant variant, ObjectDB db, PieceTable hammer,
        CraftingStation workbench)
    {
        // A log whose wood isn't in this game version is left out rather than failing the build.
        if (db.GetItemPrefab(variant.WoodItem) == null)
        {
            CyreRaPlugin.Log.LogWarning(
                variant.Name + ": item " + variant.WoodItem + " isn't in this game version, so this " +
                "log is skipped.");
            return null;
        }

        // The shape comes from the log's template piece, the wood item's model, or both, with a
        // saddle on top for some styles. A sled's shape is built out of the game's own pieces, below.
        GameObject template = FindTemplate(variant, hammer);
        GameObject woodItem = db.GetItemPrefab(variant.WoodItem);
        ModelStyle style = CyreRaPlugin.Model.Value;
        // This check comes first, so a Mixed or Saddle style never reaches the later steps without
        // a wood mesh.
        if (style != ModelStyle.BuildPiece && !HasMesh(woodItem))
        {
            // No model for the wood item in this version, so the clone is the only source.
            style = ModelStyle.BuildPiece;
        }
        // This reads as (BuildPiece or Mixed) and no template. Raw wood is used only when the wood
        // item has a mesh, so anything still BuildPiece here is caught and skipped by the template
        // check below.
        if (style is ModelStyle.BuildPiece or ModelStyle.Mixed && template == null)
        {
            style = HasMesh(woodItem) ? ModelStyle.RawWood : style;
        }
        GameObject saddleItem = style == ModelStyle.Saddle ? db.GetItemPrefab(SaddleItem) : null;
        if (style == ModelStyle.Saddle && !HasMesh(saddleItem))
        {
            CyreRaPlugin.Log.LogWarning(variant.Name + ": no " + SaddleItem +
                                           " model in this game version, so the log has no saddle.");
            style = ModelStyle.RawWood;
        }
        if (style == ModelStyle.BuildPiece && template == null)
        {
            CyreRaPlugin.Log.LogWarning(variant.Name +
                                           ": no model to borrow, so this log is skipped.");
            return null;
        }

        CyreRaPlugin.Log.LogInfo(
            variant.Name + ": " + style + " model from " +
            (style == ModelStyle.BuildPiece ? template.name : woodItem.name) +
            (style switch
            {
                ModelStyle.Saddle => " with a " + SaddleItem + " saddle (model " +
                                     Bounds(saddleItem.transform).size + ").",
                ModelStyle.Mixed => " with a " + template.name + " saddle.",
                _ => ".",
            }));

        if (s_holder == null)
        {
            s_holder = new GameObject("CyreRa_Prefabs");
            // The holder is inactive, so the prefabs under it stay dormant templates instead of
            // live objects in the scene. DontDestroyOnLoad keeps them across scene loads.
            s_holder.SetActive(false);
            Object.DontDestroyOnLoad(s_holder);
        }

        GameObject prefab = new(variant.PrefabName);
        // With worldPositionStays false the prefab's local transform stays at identity under the
        // holder.
        prefab.transform.SetParent(s_holder.transform, false);
        // "Vehicle" is the layer a mount has to be on, or the interaction ray passes through it.
        int layer = LayerMask.NameToLayer("vehicle");
        prefab.layer = layer;

        // The frame holds the log's shape, colliders and seat. It's under the root, so it can be
        // turned with the log while the root stays level.
        GameObject frame = new("frame");
        Transform frameTransform = frame.transform;
        frameTransform.SetParent(prefab.transform, false);
        frameTransform.localRotation = Quaternion.identity;
        float seatLift = 0f;
        if (variant.Sled)
        {
            BuildSledBody(variant, frameTransform, hammer);
        }
        else
        {
            GameObject visual = Object.Instantiate(
                style == ModelStyle.BuildPiece ? template : woodItem, frameTransform, false);
            visual.name = "visual";
            StripToVisual(visual);
            LayFlat(visual, frameTransform, variant);
            if (variant.IsFish && style != ModelStyle.BuildPiece)
            {
                seatLift = KeepFishShape(visual, frameTransform, variant);
            }
            if (variant.Tint != Color.white && style == ModelStyle.BuildPiece)
            {
                Tint(visual, variant.Tint);
            }
        }

        // The template piece from the hammer, as a saddle on top of whatever the log is.
        if (style == ModelStyle.Mixed && !variant.Sled)
        {
            GameObject saddle = Object.Instantiate(template, frameTransform, false);
            saddle.name = "saddle";
            StripToVisual(saddle);
            // This is the log's radius. The saddle box is about 2.4 radii wide and sits 0.04 above
            // the top, plus any lift from a fish.
            float thickness = 0.225f * variant.Thickness;
            FitToBox(saddle, frameTransform,
                new Vector3(2.4f * thickness, 0.12f, 0.35f * variant.Length),
                new Vector3(0f, thickness + 0.04f + seatLift, -0.12f * variant.Length));
        }
        else if (style == ModelStyle.Saddle && !variant.Sled)
        {
            GameObject saddle = Object.Instantiate(saddleItem, frameTransform, false);
            saddle.name = "saddle";
            StripToVisual(saddle);
            float thickness = 0.225f * variant.Thickness;
            // The item saddle sits 0.08 above the log, a little higher than the Mixed saddle, and
            // keeps its own orientation instead of being boxed.
            FitUpright(saddle, frameTransform, 2.6f * thickness, 0.35f * variant.Length,
                new Vector3(0f, thickness + 0.08f + seatLift, -0.12f * variant.Length));
        }
        // This runs after the clones and saddle are added, so every child, including the borrowed
        // models, ends up on the vehicle layer.
        foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = layer;
        }

        // The physics run on the frame's own axis, so the log turns the way it's pointing.
        CapsuleCollider capsule = frame.AddComponent<CapsuleCollider>();
        // Direction 2 is the z axis, the one the log's length is laid along.
        capsule.direction = 2;
        // 0.225 × Thickness is the radius, matching the half-thickness of the fitted model.
        capsule.radius = 0.225f * variant.Thickness;
        capsule.height = variant.Length;

        // And a collider of its own on top for the rider.
        GameObject deck = new("deck");
        deck.transform.SetParent(frameTransform, false);
        BoxCollider top = deck.AddComponent<BoxCollider>();
        float radius = 0.225f * variant.Thickness;
        if (variant.Sled)
        {
            top.size = new Vector3(1.5f, 0.3f, variant.Length + 0.5f);
            top.center = new Vector3(0f, 0.1f, 0.2f);
        }
        else
        {
            // The top of the log where the saddle is, raised by how far a fish rises above it.
            top.size = new Vector3(Mathf.Max(2.6f * radius, 1.2f), 0.06f, 0.85f * variant.Length);
            // For example, with Thickness 1 and no fish the deck sits at 0.225 + 0.12 = 0.345
            // above the frame.
            top.center = new Vector3(0f, radius + 0.12f + seatLift, 0f);
        }
        deck.layer = layer;

        // Saved with the world.
        ZNetView znv = prefab.AddComponent<ZNetView>();
        znv.m_persistent = true;

        // A body without gravity or rotation of its own, so the log's own code moves it.
        Rigidbody body = prefab.AddComponent<Rigidbody>();
        body.mass = variant.Mass;
        body.useGravity = false;
        body.freezeRotation = true;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.collisionDetectionMode = CollisionDetectionMode.Continuous;
        body.maxDepenetrationVelocity = 2f;

        // Position, rotation and velocity are synced over the network.
        ZSyncTransform zsync = prefab.AddComponent<ZSyncTransform>();
        zsync.m_syncPosition = true;
        zsync.m_syncRotation = true;
        zsync.m_syncBodyVelocity = true;

        Piece templatePiece = template != null ? template.GetComponent<Piece>() : null;
        Piece piece = prefab.AddComponent<Piece>();
        piece.m_name = variant.Name;
        piece.m_description = variant.Describe();

        // The mod's icon, or the template's when there is none.
        piece.m_icon = Icon(variant) ?? templatePiece?.m_icon;
        piece.m_category = Piece.PieceCategory.Misc;
        piece.m_usage = Piece.UsageTagFlags.NotInTutorial;
        piece.m_craftingStation = workbench;
        if (templatePiece != null)
        {
            piece.m_placeEffect = templatePiece.m_placeEffect;
        }
        piece.m_resources = Requirements(variant, db);

        // The seat, in the frame's space so it follows the log round when it turns.
        GameObject seatObject = new("attach");
        seatObject.transform.SetParent(frameTransform, false);

        HoverLog hover = prefab.AddComponent<HoverLog>();
        hover.m_variant = variant.Key;
        hover.m_attachPoint = seatObject.transform;
        hover.m_frame = frameTransform;
        hover.m_seatLift = seatLift;

        if (variant.Sled)
        {
            AddSledParts(prefab, frameTransform, variant, hammer, znv);
        }

        return prefab;
    }

    /// <summary>
    /// The hammer menu's piece of that name, or null.
    /// </summary>
    private static GameObject HammerPiece(PieceTable hammer, string name) =>
        hammer.m_pieces.FirstOrDefault(p => p != null && p.name == name);

    /// <summary>
    /// A copy of a hammer piece's model, stripped to its looks and fitted into the given box
    /// in the frame.
    /// </summary>
    private static void AddVisual(PieceTable hammer, string piece, Transform frame, Vector3 size, Vector3 center,
        string name)
    {
        GameObject model = HammerPiece(hammer, piece);
        if (model == null)
        {
            CyreRaPlugin.Log.LogWarning("Sled: no " + piece + " piece to borrow for its " + name + ".");
            return;
        }

        GameObject visual = Object.Instantiate(model, frame, false);
        visual.name = name;
        StripToVisual(visual);
        FitToBox(visual, frame, size, center);
    }

    /// <summary>
    /// A wagon's shape rather than a log's: a deck of long slats with gaps, two runners under
    /// it and a bar across the front for the harness, with the chest behind it, out of the
    /// game's own pieces so the materials come out as they do in the menu.
    /// </summary>
    private static void BuildSledBody(HoverLogVariant variant, Transform frame, PieceTable hammer)
    {
        float half = variant.Length / 2f;
        // Five planks 0.3 apart span x from −0.6 to 0.6. Each is 0.28 wide, so the gaps between
        // them are about 0.02.
        for (int i = 0; i < 5; i++)
        {
            AddVisual(hammer, "wood_pole2", frame,
                new Vector3(0.28f, 0.08f, variant.Length * 0.92f),
                new Vector3((i - 2) * 0.3f, 0.12f, 0f), "deck_plank" + i);
        }

        // The runners are 8% longer than the log and sit just outside the deck, at ±0.68.
        AddVisual(hammer, "wood_pole2", frame,
            new Vector3(0.12f, 0.12f, variant.Length * 1.08f),
            new Vector3(-0.68f, -0.02f, 0.05f), "runner_left");
        AddVisual(hammer, "wood_pole2", frame,
            new Vector3(0.12f, 0.12f, variant.Length * 1.08f),
            new Vector3(0.68f, -0.02f, 0.05f), "runner_right");

        // A bar across the front for the harness to come off, that the log has no equivalent for.
        AddVisual(hammer, "wood_pole2", frame,
            new Vector3(1.8f, 0.09f, 0.09f),
            new Vector3(0f, 0.22f, half + 0.25f), "harness_bar");

        // The chest sits 0.5 in from the back end of the sled.
        AddVisual(hammer, "piece_chest_wood", frame, new Vector3(1.2f, 0.65f, 0.75f),
            new Vector3(0f, 0.52f, -half + 0.5f), "chest");
    }

    private static void AddSledParts(GameObject prefab, Transform frame, HoverLogVariant variant,
        PieceTable hammer, ZNetView nview)
    {
        HoverSled sled = prefab.AddComponent<HoverSled>();
        float half = variant.Length / 2f;

        GameObject storageObject = new("storage");
        storageObject.transform.SetParent(frame, false);
        // This is the chest's spot at the back of the sled, so the storage is found where the
        // chest is drawn.
        storageObject.transform.localPosition = new Vector3(0f, 0.5f, -half + 0.5f);
        storageObject.layer = prefab.layer;

        // The chest's size, so the storage can be found where the chest is.
        storageObject.AddComponent<BoxCollider>().size = new Vector3(1.2f, 0.65f, 0.75f);

        Container container = storageObject.AddComponent<Container>();
        Container from = HammerPiece(hammer, "Cart")?.GetComponentInChildren<Container>(true);
        if (from != null)
        {
            // Every public instance field of the cart's container is copied across, and the ones
            // that would tie it to the cart are reset below.
            foreach (FieldInfo field in typeof(Container).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                field.SetValue(container, field.GetValue(from));
            }
        }
        else
        {
            // Used only when the menu has no Cart with a container to copy from.
            container.m_width = 6;
            container.m_height = 3;
        }

        // None of the cart's own wagon or lid objects, which aren't part of this one.
        container.m_wagon = null;
        container.m_open = null;
        container.m_closed = null;
        container.m_name = "Hover Sled";

        // Saved through the sled's own ZNetView, open to anyone and kept when empty.
        container.m_rootObjectOverride = nview;
        container.m_privacy = Container.PrivacySetting.Public;
        container.m_checkGuardStone = false;
        container.m_autoDestroyEmpty = false;

        sled.m_storage = container;

        // A passenger seat on the deck.
        GameObject seat = new("passenger");
        seat.transform.SetParent(frame, false);
        seat.transform.localPosition = new Vector3(0f, 0.25f, -0.25f);
        sled.m_passengerSeat = seat.transform;

        // Two harness points ahead of the sled.
        for (int i = 0; i < 2; i++)
        {
            GameObject harness = new("harness" + i);
            harness.transform.SetParent(frame, false);
            // The two harness points are 1.1 apart, 1.2 ahead of the front end and 0.6 below the
            // frame.
            harness.transform.localPosition = new Vector3(i == 0 ? -0.55f : 0.55f, -0.6f, half + 1.2f);
            sled.m_slots[i] = harness.transform;
        }
    }

    // ------------------------------------------- the log's own model

    private static GameObject FindTemplate(HoverLogVariant variant, PieceTable hammer)
    {
        // Only entries with a Piece are kept, because UsesWood reads the Piece's resources.
        List<GameObject> menu = hammer.m_pieces
            .Where(p => p != null && p.GetComponent<Piece>() != null)
            .ToList();

        // The longest log piece in the menu made of this log's wood.
        GameObject best = menu
            .Where(p => IsLog(p) && UsesWood(p, variant.WoodItem) && HasMesh(p))
            .OrderByDescending(p => LongestAxis(Bounds(p.transform)))
            .FirstOrDefault();
        if (best != null)
        {
            return best;
        }

        // Or else the first of the variant's hinted pieces, then wood_pole2, then any wooden log.
        foreach (string hint in variant.TemplateHints)
        {
            GameObject found = menu.FirstOrDefault(p => p.name == hint);
            if (found != null)
            {
                return found;
            }
        }

        GameObject pole = menu.FirstOrDefault(p => p.name == "wood_pole2");
        return pole != null
            ? pole
            : menu.FirstOrDefault(p => IsLog(p) && UsesWood(p, "Wood"));
    }

    /// <summary>
    /// Removes everything about the clone's piece that isn't its looks, so only the model is left.
    /// </summary>
    internal static void StripToVisual(GameObject visual)
    {
        // The worn, broken and wet states of the piece's model go, so only one is shown.
        WearNTear wear = visual.GetComponent<WearNTear>();
        if (wear != null)
        {
            foreach (GameObject state in new[] { wear.m_worn, wear.m_broken, wear.m_wet })
            {
                // The model shown as new is kept, and so is the clone itself when a state points
                // at its root, because destroying that would remove the whole visual.
                if (state != null && state != wear.m_new && state != visual)
                {
                    Object.DestroyImmediate(state);
                }
            }
        }

        // The children are copied to an array first because destroying snap points while walking
        // the live hierarchy would change it mid-loop.
        foreach (Transform child in visual.GetComponentsInChildren<Transform>(true).ToArray())
        {
            if (child != null && child != visual.transform && child.CompareTag("snappoint"))
            {
                Object.DestroyImmediate(child.gameObject);
            }
        }

        // The piece's own scripts come off, in a few passes for those that others depend on.
        for (int pass = 0; pass < 4; pass++)
        {
            MonoBehaviour[] components = visual.GetComponentsInChildren<MonoBehaviour>(true);
            if (components.Length == 0)
            {
                break;
            }

            // The ZNetView goes last, once nothing else is left that needs it.
            foreach (MonoBehaviour component in components.Reverse())
            {
                // A ZNetView is skipped while any other script is left in this pass, and is
                // destroyed only in a pass where ZNetViews are all that remain. Four passes are
                // the most this takes.
                if (component is ZNetView && !components.All(b => b is ZNetView))
                {
                    continue;
                }
                Object.DestroyImmediate(component);
            }
        }

        foreach (Rigidbody body in visual.GetComponentsInChildren<Rigidbody>(true))
        {
            Object.DestroyImmediate(body);
        }

        // Including a mesh collider, which is what would still catch the player's own ray
        // and make the log open its piece menu.
        foreach (Collider col in visual.GetComponentsInChildren<Collider>(true))
        {
            Object.DestroyImmediate(col);
        }
    }

    /// <summary>
    /// Keeps a fish's own proportions instead of stretching it to the log's length: it's scaled
    /// uniformly, squashed down if it's too tall, and set on the bottom of the log. Returns how
    /// far it rises above the log's top.
    /// </summary>
    private static float KeepFishShape(GameObject visual, Transform root, HoverLogVariant variant)
    {
        Bounds native = Bounds(visual.transform, root);
        Quaternion saved = visual.transform.localRotation;

        // One scale for every axis, the one the model's length was given.
        Vector3 spine = Quaternion.Inverse(saved) * Vector3.forward;
        Vector3 spread = new(Mathf.Abs(spine.x), Mathf.Abs(spine.y), Mathf.Abs(spine.z));
        // With one axis of spread set to 1 and the others to 0, the dot product picks out the
        // local scale on the axis that lies along the log. That value is then used on every axis,
        // so the fish keeps its proportions.
        float fit = Mathf.Abs(Vector3.Dot(visual.transform.localScale, spread));
        visual.transform.localScale = Vector3.one * fit;

        // Too tall a fish is squashed down to FishMaxHeight along its up axis.
        native = Bounds(visual.transform, root);
        if (native.size.y > FishMaxHeight)
        {
            Vector3 up = Quaternion.Inverse(saved) * Vector3.up;
            // Only the axis that points up in the frame is shrunk. A fish 2.2 tall gives a factor
            // of 1 − (1 − 1.1/2.2) = 0.5 on that axis and 1 on the others.
            Vector3 squash = Vector3.one - new Vector3(Mathf.Abs(up.x), Mathf.Abs(up.y), Mathf.Abs(up.z))
                                         * (1f - FishMaxHeight / native.size.y);
            visual.transform.localScale = Vector3.Scale(visual.transform.localScale, squash);
            native = Bounds(visual.transform, root);
        }

        float lift = 0.225f * variant.Thickness;
        // This centres the fish across and along the log and puts its lowest point at the bottom
        // of the log's radius. With Thickness 1 that bottom is at −0.225.
        visual.transform.localPosition += new Vector3(-native.center.x, -lift - native.min.y, -native.center.z);

        // How far the fish rises above the log, so the saddle and deck sit on its back.
        return Mathf.Max(0f, native.size.y - 2f * lift);
    }

    private const float FishMaxHeight = 1.1f;

    /// <summary>
    /// Turns the model until its long axis is along the log's, scales it for the length and
    /// thickness, and centres it.
    /// </summary>
    private static void LayFlat(GameObject visual, Transform root, HoverLogVariant variant)
    {
        // Pitch and yaw first, so the size measured afterwards is the one that will be used.
        Bounds turned = Bounds(visual.transform, root);
        Vector3 size = turned.size;
        // The longest side decides the turn. Upright models are pitched 90°, and models lying
        // across are yawed 90°, so their length ends up on z.
        if (size.y >= size.x && size.y >= size.z)
        {
            visual.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        }
        else if (size.x >= size.z)
        {
            visual.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
        }

        // The scale about each axis, from the desired size in the frame's space back through the
        // inverse of the rotation so the local factors land where they should.
        Bounds measured = Bounds(visual.transform, root);
        // The 0.01 floor stops a flat or meshless model from dividing by zero.
        float fromLength = Mathf.Max(0.01f, measured.size.z);
        float fromThickness = Mathf.Max(0.01f, Mathf.Max(measured.size.x, measured.size.y));
        float lengthScale = variant.Length / fromLength;
        // Thickness is a diameter of 0.45 × Thickness, twice the 0.225 radius used by the
        // colliders. The model's larger cross-section side is fitted to it.
        float thicknessScale = 0.45f * variant.Thickness / fromThickness;

        // The wanted scale is given along the frame's axes, so it is turned back through the
        // model's rotation to find which local axis each factor belongs to. With a 90° yaw, for
        // example, the length factor on the frame's z ends up on the local x. Abs is needed
        // because the rotation can flip signs.
        Vector3 local = Quaternion.Inverse(visual.transform.localRotation)
                        * new Vector3(thicknessScale, thicknessScale, lengthScale);
        visual.transform.localScale = Vector3.Scale(visual.transform.localScale,
            new Vector3(Mathf.Abs(local.x), Mathf.Abs(local.y), Mathf.Abs(local.z)));

        measured = Bounds(visual.transform, root);
        // Recentring happens after scaling, because scaling moves the bounds' centre.
        visual.transform.localPosition -= measured.center;
    }

    /// <summary>
    /// Turns a model so its long axis is along the box and its wide side across, scales it to
    /// the box, and centres it on the given point.
    /// </summary>
    private static void FitToBox(GameObject visual, Transform root, Vector3 size, Vector3 center)
    {
        Bounds turned = Bounds(visual.transform, root);
        Vector3 b = turned.size;
        Quaternion turn = b.y >= b.x && b.y >= b.z ? Quaternion.Euler(90f, 0f, 0f)
            : b.x >= b.z ? Quaternion.Euler(0f, 90f, 0f)
            : Quaternion.identity;
        visual.transform.localRotation = turn;

        Bounds turned2 = Bounds(visual.transform, root);
        // After the long axis is on z, a model that is taller than it is wide is rolled 90° about
        // z, so its flat side faces up.
        if (turned2.size.x < turned2.size.y)
        {
            // Taller than wide, so it's rolled to lie across the box.
            visual.transform.localRotation = Quaternion.Euler(0f, 0f, 90f) * turn;
            turned2 = Bounds(visual.transform, root);
        }
        // Each factor is the box size divided by the model's measured size on that frame axis. A
        // 0.6-wide model fitted to 0.3 gets 0.5.
        Vector3 desired = new(size.x / Mathf.Max(0.01f, turned2.size.x),
            size.y / Mathf.Max(0.01f, turned2.size.y),
            size.z / Mathf.Max(0.01f, turned2.size.z));
        Vector3 local = Quaternion.Inverse(visual.transform.localRotation) * desired;
        visual.transform.localScale = Vector3.Scale(visual.transform.localScale,
            new Vector3(Mathf.Abs(local.x), Mathf.Abs(local.y), Mathf.Abs(local.z)));

        Bounds final = Bounds(visual.transform, root);
        visual.transform.localPosition += center - final.center;
    }

    /// <summary>
    /// Scales a model uniformly to fit the width and length, keeping its own orientation, and
    /// puts the top of it at the given point.
    /// </summary>
    private static void FitUpright(GameObject visual, Transform root, float width, float length, Vector3 top)
    {
        Bounds b = Bounds(visual.transform, root);
        // The smaller of the two ratios is used, so the saddle fits both the width and the length
        // without being stretched.
        float scale = Mathf.Min(width / Mathf.Max(0.01f, b.size.x), length / Mathf.Max(0.01f, b.size.z));
        visual.transform.localScale *= scale;
        b = Bounds(visual.transform, root);
        // The top of the saddle, not its centre, is put on the given point, so it sits on the log.
        visual.transform.localPosition += top - new Vector3(b.center.x, b.max.y, b.center.z);
    }

    private static bool HasMesh(GameObject go) =>
        go != null && (go.GetComponentsInChildren<MeshFilter>(true).Any(f => f.sharedMesh != null) ||
                       go.GetComponentsInChildren<SkinnedMeshRenderer>(true).Any(r => r.sharedMesh != null));

    internal static Bounds Bounds(Transform t) => Bounds(t, t);

    private static Bounds Bounds(Transform t, Transform space)
    {
        // The mesh bounds of every model under t, measured along the axes of space rather than
        // the world's, so the turn that lays a model along the log is taken into account.
        bool first = false;
        Bounds b = default;
        foreach ((Mesh mesh, Transform from) in t.GetComponentsInChildren<MeshFilter>(true)
                     .Where(f => f.sharedMesh != null)
                     .Select(f => (f.sharedMesh, f.transform))
                     .Concat(t.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                         .Where(r => r.sharedMesh != null)
                         .Select(r => (r.sharedMesh, r.transform)))
                     .ToList())
        {
            // This maps each mesh's own space into space's axes. The eight corners of the mesh
            // bounds are pushed through it, so a rotated mesh gives the box it really fills.
            Matrix4x4 m = space.worldToLocalMatrix * from.localToWorldMatrix;
            Bounds v = mesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = v.center + Vector3.Scale(v.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 p = m.MultiplyPoint3x4(c);
                // When there are no meshes at all, the default Bounds is returned, with zero size
                // at the origin. Callers floor the sizes at 0.01 to cope with this.
                if (!first)
                {
                    b = new Bounds(p, Vector3.zero);
                    first = true;
                }
                else
                {
                    b.Encapsulate(p);
                }
            }
        }

        return b;
    }

    /// <summary>The largest of the three sizes, for comparing the hammer's logs by length.</summary>
    private static float LongestAxis(Bounds b) => Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));

    private static void Tint(GameObject visual, Color tint)
    {
        foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
        {
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] != null && mats[i].HasProperty("_Color"))
                {
                    // Each material is copied before tinting, so the shared material used by the
                    // game's own piece keeps its colour.
                    mats[i] = new Material(mats[i]) { color = mats[i].color * tint };
                }
            }

            r.sharedMaterials = mats;
        }
    }

    internal static bool IsLog(GameObject p)
    {
        string name = p.name.ToLowerInvariant();
        // This is a plain substring test on the lower-cased name, so any piece whose name contains
        // pole, beam or log counts.
        return name.Contains("pole") || name.Contains("beam") || name.Contains("log");
    }

    internal static bool UsesWood(GameObject p, string item) =>
        p.GetComponent<Piece>().m_resources.Any(r =>
            r.m_resItem != null && r.m_resItem.gameObject.name == item);

    private static CraftingStation StationFor(HoverLogVariant variant, PieceTable hammer)
    {
        string wanted = CyreRaPlugin.StationPrefab(variant.StationCfg.Value);

        // The menu's own piece rather than a fresh load of the prefab, so whatever the game
        // points at is what the log points at too.
        CraftingStation found = hammer.m_pieces
            .Select(p => p ? p.GetComponent<CraftingStation>() : null)
            .FirstOrDefault(s => s != null && s.gameObject.name == wanted);

        // A station missing from this version is warned about, and the caller falls back to the
        // workbench instead of making the log unbuildable.
        if (found == null)
        {
            CyreRaPlugin.Log.LogWarning(
                variant.Name + ": no crafting station " + wanted + " in this game version; using the workbench.");
        }

        return found;
    }

    /// <summary>
    /// "Resource:amount,Resource:amount" into a cost. Recoverable, like every vanilla piece's.
    /// Anything that isn't there is left out on its own rather than losing the whole list.
    /// </summary>
    private static Piece.Requirement[] Requirements(HoverLogVariant variant, ObjectDB db)
    {
        List<Piece.Requirement> list = new();
        // For example, "Wood:10, Resin" gives 10 Wood and 1 Resin. An entry with no colon costs 1,
        // and anything after a second colon is ignored.
        foreach (string pair in variant.RecipeCfg.Value.Split(','))
        {
            string[] parts = pair.Split(':');
            string name = parts[0].Trim();
            if (name.Length == 0)
            {
                continue;
            }

            int amount = 1;
            // A bad number drops only that entry, and the rest of the list is still read.
            if (parts.Length > 1 && !int.TryParse(parts[1].Trim(), out amount))
            {
                CyreRaPlugin.Log.LogWarning(variant.Name + " recipe: '" + pair.Trim() + "' needs a " +
                                               "whole number after the colon.");
                continue;
            }

            ItemDrop item = db.GetItemPrefab(name)?.GetComponent<ItemDrop>();
            if (item == null)
            {
                CyreRaPlugin.Log.LogWarning(variant.Name + " recipe: there's no item called '" + name +
                                               "', so it's left out.");
                continue;
            }

            // Amounts of zero or less are left out silently.
            if (amount > 0)
            {
                list.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true });
            }
        }

        // This may be empty, which gives a piece with no cost.
        return list.ToArray();
    }

    /// <summary>
    /// The mod's icon from the embedded <c>icon.png</c>, tinted by the variant's colour except
    /// for its blue emblem, so the variants can be told apart in the hammer menu.
    /// </summary>
    private static Sprite Icon(HoverLogVariant variant)
    {
        if (s_iconTexture == null)
        {
            // Loaded once from the resource embedded in the DLL.
            Assembly assembly = Assembly.GetExecutingAssembly();
            using Stream stream = assembly.GetManifestResourceStream("CyreRa.icon.png");
            if (stream == null)
            {
                return null;
            }

            // The whole resource is read into memory for LoadImage.
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);
            // A 2×2 placeholder, which LoadImage resizes to the PNG's size.
            s_iconTexture = new Texture2D(2, 2);
            s_iconTexture.LoadImage(bytes);
        }

        Texture2D tex = s_iconTexture;
        if (variant.Tint != Color.white)
        {
            // Each tinted variant gets its own texture, while untinted ones share the loaded one.
            tex = new Texture2D(s_iconTexture.width, s_iconTexture.height, TextureFormat.RGBA32, false);
            Color[] pixels = s_iconTexture.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color c = pixels[i];
                // A pixel counts as part of the emblem when its blue is more than 0.15 above its
                // red.
                if (c.b > c.r + 0.15f) // the blue emblem keeps its colour
                {
                    continue;
                }
                pixels[i] = new Color(c.r * variant.Tint.r, c.g * variant.Tint.g, c.b * variant.Tint.b, c.a);
            }
            tex.SetPixels(pixels);
            tex.Apply();
        }

        // The sprite covers the whole texture, with its pivot at the centre.
        return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
    }
}
