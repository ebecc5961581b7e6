// Stand-in for Unity's rendering and animation components. Nothing is drawn: they keep the state
// the plug-in sets so that it can be read back.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// main ignores tags here and takes any enabled camera. Unity returns only a camera tagged
    /// MainCamera.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        // The first enabled camera on an active object.
        public static Camera main => (Camera)Object.FindObjectsOfType(typeof(Camera)).FirstOrDefault(c => ((Camera)c).enabled);
    }

    public sealed class Shader : Object
    {
        private static readonly string[] BuiltIn = { "Standard", "Sprites/Default", "Unlit/Color" };

        /// <summary>
        /// Each call returns a new Shader object, whereas Unity returns the same shader for the
        /// same name.
        /// </summary>
        public static Shader Find(string name) => BuiltIn.Contains(name) ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        // Nothing is drawn, so the shader is not kept.
        public Material(Shader shader)
        {
        }

        public Color color { get; set; } = Color.white;
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public int blendShapeCount { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[1];

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }

        // The renderer's own copy, made on first use as in Unity.
        public Material material
        {
            get
            {
                // The copy is recognised by its name alone, so a shared material already named
                // "... (Instance)" is never copied. Unity tracks the instance itself.
                if (sharedMaterial != null && !sharedMaterial.name.EndsWith("(Instance)"))
                {
                    Material copy = Object.Instantiate(sharedMaterial);
                    copy.name = sharedMaterial.name + " (Instance)";
                    sharedMaterial = copy;
                }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private Dictionary<int, float> _weights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }
        public Bounds localBounds { get; set; }

        public void SetBlendShapeWeight(int index, float value) => _weights[index] = value;

        public float GetBlendShapeWeight(int index) => _weights.TryGetValue(index, out float w) ? w : 0f;
    }

    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight
    }

    public enum TextAlignment
    {
        Left, Center, Right
    }

    public enum FontStyle
    {
        Normal, Bold, Italic, BoldAndItalic
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public sealed class ParticleSystem : Component
    {
        // Nothing is drawn: nothing to stop.
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
        }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
        public GameObject sampledObject { get; private set; }
        public float sampledTime { get; private set; }

        public void SampleAnimation(GameObject go, float time)
        {
            sampledObject = go;
            sampledTime = time;
        }
    }

    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }

    public sealed class AnimationState
    {
        public string name { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        private List<AnimationState> _states = new List<AnimationState>();

        public string playing { get; private set; }
        public float sampledTime { get; private set; } = -1f;

        /// <summary>
        /// The clip itself isn't kept, only a state under newName at time 0, whereas Unity stores
        /// the clip.
        /// </summary>
        public void AddClip(AnimationClip clip, string newName) => _states.Add(new AnimationState { name = newName });

        public bool Play(string animation)
        {
            playing = animation;
            return _states.Any(s => s.name == animation);
        }

        public void Sample() => sampledTime = _states.FirstOrDefault(s => s.name == playing)?.time ?? -1f;

        public IEnumerator GetEnumerator() => _states.GetEnumerator();
    }
}
