// Stands in for the Unity engine's rendering and physics pieces that the mod touches: renderers,
// materials, shaders, textures and colliders (nothing is drawn; they hold their state).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        // Only the game's lit shader and the default one exist in the stand-in.
        public static Shader Find(string name)
        {
            if (name != "HDRP/Lit" && name != "Standard") return null;
            lock (Known)
            {
                if (!Known.TryGetValue(name, out Shader s) || s == null) Known[name] = s = new Shader { name = name };
                return s;
            }
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            name = shader == null ? "Material" : shader.name;
        }

        public Material(Material source)
        {
            color = source.color;
            mainTexture = source.mainTexture;
            name = source.name;
        }

        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _shared = Array.Empty<Material>();
        private bool _instanced;

        public Material[] sharedMaterials
        {
            get => (Material[])_shared.Clone();
            set => _shared = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set
            {
                if (_shared.Length == 0) _shared = new Material[1];
                _shared[0] = value;
            }
        }

        // The first read gives this renderer its own copies of its materials; later reads return
        // the same copies, as the engine does.
        public Material[] materials
        {
            get
            {
                if (!_instanced)
                {
                    _instanced = true;
                    for (int i = 0; i < _shared.Length; i++)
                        if (_shared[i] != null) _shared[i] = new Material(_shared[i]) { name = _shared[i].name + " (Instance)" };
                }
                return (Material[])_shared.Clone();
            }
        }

        public Material material
        {
            get
            {
                Material[] own = materials;
                return own.Length > 0 ? own[0] : null;
            }
            set
            {
                sharedMaterial = value;
                _instanced = true;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshCollider : Collider
    {
    }
}
