// Stand-in for Unity's renderer, camera and UI components (state only; nothing is drawn), and UnityEngine.Events.
using System;
using System.Linq;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
    }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }

    public partial class Camera : Behaviour
    {
        // The first enabled camera tagged "MainCamera" on an active object.
        public static Camera main
        {
            get
            {
                lock (GameObject.s_all)
                    return GameObject.s_all.Where(g => g.tag == "MainCamera" && g.activeInHierarchy && g.m_scene != 0)
                        .SelectMany(g => g.m_components.OfType<Camera>()).FirstOrDefault(c => c.enabled);
            }
        }
    }
}

namespace UnityEngine.UI
{
    public partial class RawImage : MonoBehaviour
    {
        public Texture texture { get; set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    [Serializable]
    public partial class UnityEvent
    {
        UnityAction m_calls;
        public void AddListener(UnityAction call) => m_calls += call;
        public void RemoveListener(UnityAction call) => m_calls -= call;
        /// <summary>
        /// Clears every listener; Unity's RemoveAllListeners leaves persistent, inspector-assigned
        /// calls in place, which this stub does not model.
        /// </summary>
        public void RemoveAllListeners() => m_calls = null;
        public void Invoke() => m_calls?.Invoke();
    }

    [Serializable]
    public partial class UnityEvent<T0>
    {
        UnityAction<T0> m_calls;
        public void AddListener(UnityAction<T0> call) => m_calls += call;
        public void RemoveListener(UnityAction<T0> call) => m_calls -= call;
        public void RemoveAllListeners() => m_calls = null;
        public void Invoke(T0 arg0) => m_calls?.Invoke(arg0);
    }
}
