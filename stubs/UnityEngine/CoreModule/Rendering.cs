// Stand-in for Unity's Material, Shader, Mesh and renderers (UnityEngine.CoreModule): there is no
// Unity engine or GPU here. A material holds named texture properties (mainTexture is _MainTex);
// Renderer.material hands out the renderer's own instance of its shared material, as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly List<string> names = new List<string>();

        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id))
                {
                    id = names.Count;
                    ids[name] = id;
                    names.Add(name);
                }
                return id;
            }
        }

        internal static string IDToProperty(int id)
        {
            lock (ids) return names[id];
        }
    }

    public class Material : Object
    {
        /// <summary>The texture properties the shader declares, with their values.</summary>
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            this.shader = shader;
            textures["_MainTex"] = null;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<string, Texture> property in source.textures) textures[property.Key] = property.Value;
        }

        public Shader shader { get; }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public bool HasProperty(string name)
        {
            return textures.ContainsKey(name);
        }

        public Texture GetTexture(string name)
        {
            return textures.TryGetValue(name, out Texture texture) ? texture : null;
        }

        public void SetTexture(string name, Texture value)
        {
            textures[name] = value;
        }

        public void SetTexture(int nameID, Texture value)
        {
            SetTexture(Shader.IDToProperty(nameID), value);
        }

#if IL2CPP
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray GetTexturePropertyNames()
        {
            return new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray(textures.Keys.ToArray());
        }
#else
        public string[] GetTexturePropertyNames()
        {
            return textures.Keys.ToArray();
        }
#endif
    }

    public sealed class MaterialPropertyBlock
    {
    }

    public sealed class Mesh : Object
    {
        public int subMeshCount { get; set; } = 1;
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private readonly HashSet<Material> instances = new HashSet<Material>();

        public Material[] sharedMaterials
        {
            get { return (Material[])shared.Clone(); }
            set { shared = (Material[])value.Clone(); }
        }

        public Material sharedMaterial
        {
            get { return shared.Length > 0 ? shared[0] : null; }
            set { shared = new[] { value }; }
        }

        /// <summary>The renderer's own copy of its first material, made on first access.</summary>
        public Material material
        {
            get { return shared.Length > 0 ? Instance(0) : null; }
            set { sharedMaterial = value; }
        }

        public Material[] materials
        {
            get { return Enumerable.Range(0, shared.Length).Select(Instance).ToArray(); }
            set { sharedMaterials = value; }
        }

        private Material Instance(int index)
        {
            if (shared[index] == null) return null;
            if (!instances.Contains(shared[index]))
            {
                Material copy = new Material(shared[index]);
                copy.name = shared[index].name + " (Instance)";
                shared[index] = copy;
                instances.Add(copy);
            }
            return shared[index];
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        private Sprite currentSprite;

        public Sprite sprite
        {
            get { return currentSprite; }
            // Patched with Harmony by plug-ins, so it is kept from inlining.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { currentSprite = value; }
        }
    }
}
