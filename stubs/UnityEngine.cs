// Stand-in for the Unity engine, with only the members the plug-in and its hosts call. It is no
// renderer: textures are pixels held in memory, so every texture can be read back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    public class Component : Object
    {
    }

    public class MonoBehaviour : Component
    {
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private readonly GameObject[] children;

        // In the game a prefab's renderers sit on child objects.
        public GameObject(string name, params GameObject[] children)
        {
            this.name = name;
            this.children = children;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// includeInactive is ignored, as nothing here is ever inactive; Unity skips inactive
        /// children when it is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return components.OfType<T>()
                .Concat(children.SelectMany(child => child.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        // As in Unity, the getter hands out a new array each time.
        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = value; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class Shader : Object
    {
        public readonly string[] Properties;

        public Shader(string name, params string[] properties)
        {
            this.name = name;
            Properties = properties;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
            color = source.color;
        }

        public Shader shader { get; }
        public Texture mainTexture { get; set; }
        // The "_Color" property
        public Color color { get; set; }

        public bool HasProperty(string name)
        {
            return shader.Properties.Contains(name);
        }
    }

    public enum TextureFormat
    {
        ARGB32,
    }

    public enum RenderTextureFormat
    {
        ARGB32,
    }

    public enum RenderTextureReadWrite
    {
        sRGB,
    }

    public class Texture : Object
    {
        internal Color[] pixels;

        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        // Copies a rectangle of the active render texture into this one, row by row
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                Array.Copy(from.pixels, ((int)source.y + y) * from.width + (int)source.x,
                    pixels, (destY + y) * width + destX, (int)source.width);
            }
        }

        public Color[] GetPixels()
        {
            return (Color[])pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            pixels = (Color[])colors.Clone();
        }

        // Nothing is uploaded: the pixels in memory are all there is.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer,
            RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // Depth, format and read-write mode are ignored and a new texture is made on each
            // call, whereas Unity honours them and may hand back a pooled one.
            return new RenderTexture { width = width, height = height, pixels = new Color[width * height] };
        }

        public static void ReleaseTemporary(RenderTexture temporary)
        {
            temporary.pixels = null;
        }
    }

    public static class Graphics
    {
        // Copies the source's pixels into the target, which is of the same size here
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Nothing is scaled, so a source smaller than the target throws, where Unity stretches
            // the source to fill the target; and unlike Unity, the target is not made the active
            // render texture.
            Array.Copy(source.pixels, dest.pixels, dest.pixels.Length);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static readonly Color white = new Color(1, 1, 1, 1);

        public float maxColorComponent
        {
            get { return Math.Max(r, Math.Max(g, b)); }
        }

        public static Color operator *(Color color, float scale)
        {
            return new Color(color.r * scale, color.g * scale, color.b * scale, color.a * scale);
        }
    }

    public struct Color32
    {
        private readonly Color color;

        public Color32(byte r, byte g, byte b, byte a)
        {
            color = new Color(r / 255f, g / 255f, b / 255f, a / 255f);
        }

        public static implicit operator Color(Color32 color)
        {
            return color.color;
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value)
        {
            return Math.Clamp(value, 0f, 1f);
        }
    }
}
