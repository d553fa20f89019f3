// Stand-in for Unity's rendering, animation and UI types (UnityEngine, UnityEngine.Rendering, TMPro).
// Nothing is drawn: meshes carry a name and bounds, renderers their materials and flags, an Animator
// its integers, a text widget its text.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class Material : Object { }

    public class Sprite : Object { }

    public class RuntimeAnimatorController : Object { }

    public class Avatar : Object { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    [Serializable]
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        [SerializeField] private LOD[] m_LODs = new LOD[0];

        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public struct AnimatorStateInfo
    {
        internal string m_tag;
        public bool IsTag(string tag) => m_tag == tag;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, int> m_ints = new();

        public RuntimeAnimatorController runtimeAnimatorController;
        public Avatar avatar;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;

        public int GetInteger(string name) => m_ints.TryGetValue(name, out int v) ? v : 0;
        /// <summary>
        /// Stores any name; Unity warns and ignores a parameter the controller does not declare.
        /// </summary>
        public void SetInteger(string name, int value) => m_ints[name] = value;

        // A door controller: state 0 rests closed, any other state open.
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new() { m_tag = GetInteger("state") == 0 ? "closed" : "open" };
    }

    public class Canvas : Behaviour { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }
}
