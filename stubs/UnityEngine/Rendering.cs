// Stand-in for the Unity engine's rendering state (not the real UnityEngine): lights, renderers,
// materials, textures, meshes and animators keep what is set on them; nothing is drawn.
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine;

public enum LightType
{
    Point
}

public enum LightShadows
{
    None
}

public enum TextureFormat
{
    RGBA32
}

public enum TextureWrapMode
{
    Repeat,
    Clamp
}

public enum AnimatorControllerParameterType
{
    Float,
    Int,
    Bool,
    Trigger
}

public class Light : Behaviour
{
    public LightType type;
    public Color color = Color.white;
    public float range = 10f;
    public float intensity = 1f;
    public LightShadows shadows;
}

public class Shader : Object
{
    public Shader(string name)
    {
        this.name = name;
    }
}

public class Material : Object
{
    private readonly Dictionary<string, Color> m_colors = new();
    private readonly Dictionary<string, Texture2D> m_textures = new();
    public Shader shader;

    public Material(Shader shader)
    {
        this.shader = shader;
    }

    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        m_colors = new Dictionary<string, Color>(source.m_colors);
        m_textures = new Dictionary<string, Texture2D>(source.m_textures);
    }

    public Color color
    {
        get => GetColor("_Color");
        set => SetColor("_Color", value);
    }

    public Texture2D mainTexture
    {
        get => m_textures.GetValueOrDefault("_MainTex");
        set => m_textures["_MainTex"] = value;
    }

    /// <summary>
    /// Reports only properties set on this material, through SetColor, color or mainTexture. Unity
    /// answers from the shader's declared properties, so a fresh material here says false for
    /// _Color where Unity can say true.
    /// </summary>
    public bool HasProperty(string name) => m_colors.ContainsKey(name) || m_textures.ContainsKey(name);

    public void SetColor(string name, Color value) => m_colors[name] = value;

    public Color GetColor(string name) => m_colors.GetValueOrDefault(name);
}

public class MaterialPropertyBlock
{
    internal readonly Dictionary<string, Color> m_colors = new();

    public void SetColor(string name, Color value) => m_colors[name] = value;

    public Color GetColor(string name) => m_colors.GetValueOrDefault(name);
}

public class Renderer : Component
{
    private readonly Dictionary<string, Color> m_block = new();
    public Material[] sharedMaterials = new Material[0];

    public Material sharedMaterial
    {
        get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
        set => sharedMaterials = new[] { value };
    }

    public void SetPropertyBlock(MaterialPropertyBlock properties)
    {
        m_block.Clear();
        foreach ((string name, Color value) in properties?.m_colors ?? new Dictionary<string, Color>())
        {
            m_block[name] = value;
        }
    }

    public void GetPropertyBlock(MaterialPropertyBlock dest)
    {
        dest.m_colors.Clear();
        foreach ((string name, Color value) in m_block)
        {
            dest.m_colors[name] = value;
        }
    }
}

public class MeshRenderer : Renderer
{
}

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh;
}

public class Mesh : Object
{
    public Bounds bounds;
}

public class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public class Texture2D : Object
{
    private Color[] m_pixels;
    public TextureWrapMode wrapMode;

    public Texture2D(int width, int height)
    {
        this.width = width;
        this.height = height;
        m_pixels = new Color[width * height];
    }

    /// <summary>
    /// The format and mip-chain arguments are ignored: pixels are always held as Color with no mip
    /// levels, unlike Unity, which stores the requested format.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height)
    {
    }

    public int width { get; private set; }

    public int height { get; private set; }

    public Color[] GetPixels() => (Color[])m_pixels.Clone();

    public void SetPixels(Color[] colors) => m_pixels = (Color[])colors.Clone();

    public void Apply()
    {
        // Nothing is uploaded anywhere.
    }

    // Decodes a PNG (or JPG) into the texture, bottom row first as the engine keeps them.
    public bool LoadImage(byte[] data)
    {
        ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
        width = image.Width;
        height = image.Height;
        m_pixels = new Color[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = ((height - 1 - y) * width + x) * 4;
                m_pixels[y * width + x] = new Color(image.Data[i] / 255f, image.Data[i + 1] / 255f, image.Data[i + 2] / 255f, image.Data[i + 3] / 255f);
            }
        }
        // Returns true whenever decoding completes, whereas Unity returns false for data it cannot
        // load.
        return true;
    }
}

public class Sprite : Object
{
    public Texture2D texture;
    public Rect rect;
    public Vector2 pivot;

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect, pivot = pivot };
}

public class AnimatorControllerParameter
{
    public string name;
    public AnimatorControllerParameterType type;
}

public class Animator : Behaviour
{
    private readonly Dictionary<string, object> m_values = new();
    public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
    public bool fireEvents = true;

    /// <summary>
    /// Any name is stored whether or not parameters declares it, and a trigger reads back as a bool
    /// that stays true. Unity acts only on declared parameters and resets a trigger once it is
    /// consumed.
    /// </summary>
    public void SetFloat(string name, float value) => m_values[name] = value;

    public void SetBool(string name, bool value) => m_values[name] = value;

    public void SetTrigger(string name) => m_values[name] = true;

    public float GetFloat(string name) => m_values.GetValueOrDefault(name) is float value ? value : 0f;

    public bool GetBool(string name) => m_values.GetValueOrDefault(name) is true;
}

public struct GradientColorKey
{
    public Color color;
    public float time;

    public GradientColorKey(Color color, float time)
    {
        this.color = color;
        this.time = time;
    }
}

public struct GradientAlphaKey
{
    public float alpha;
    public float time;

    public GradientAlphaKey(float alpha, float time)
    {
        this.alpha = alpha;
        this.time = time;
    }
}

public class Gradient
{
    public GradientColorKey[] colorKeys = new GradientColorKey[0];
    public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        this.colorKeys = colorKeys;
        this.alphaKeys = alphaKeys;
    }
}
