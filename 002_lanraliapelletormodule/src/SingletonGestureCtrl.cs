/*
 * Owns at most one gesture object, which Activate makes from the Gesture prefab in Resources and
 * Restore destroys, and switches its two hand meshes on or off. Visibility is counted per source
 * string: ShowHand and HideHand adjust a count, and CheckMesh shows both hands while any count
 * remains. The counts outlive the object, so ShowHand and HideHand work whether or not Activate
 * has run.
 */
using UnityEngine;
using System.Collections.Generic;

namespace lanralia.pelletor.module
{
public static class SingletonGestureCtrl
{
    private const string TAG = "SingletonGestureCtrl";

    private static GameObject m_gestGameObj = null;
    /// <summary>
    /// Per-source show counts. A source is removed when its count reaches zero, so every stored key
    /// has a count of at least one.
    /// </summary>
    private static Dictionary<string, int> s_ctrlSource = new Dictionary<string, int>();
    private const string LeftHandPath = "RKHand/LeftHandRender/RKHandVisual/Hand_L/base_Left";
    private const string RightHandPath = "RKHand/RightHandRender/RKHandVisual/Hand_R/base_right";

    private static SkinnedMeshRenderer s_lMeshRen;
    private static SkinnedMeshRenderer s_rMeshRen;


    public static void Activate()
    {
        Debug.Log($"{TAG} 开始---激活手势输入");

        if (m_gestGameObj != null)
        {
            Debug.Log($"{TAG} 手势输入已是激活状态，无需再次执行激活操作");
        }
        else
        {
            var prefab = Resources.Load<GameObject>("Gesture");
            if (prefab == null)
            {
                Debug.LogError($"{TAG} 加载手势输入预制件(Gesture)失败，无法打开手势输入");
            }
            else
            {
		        m_gestGameObj = GameObject.Instantiate(prefab);

		        m_gestGameObj.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);

                var lHand= m_gestGameObj.transform.Find(LeftHandPath);
                var rHand= m_gestGameObj.transform.Find(RightHandPath);

                s_lMeshRen= lHand.GetComponent<SkinnedMeshRenderer>();
                s_rMeshRen= rHand.GetComponent<SkinnedMeshRenderer>();

		        s_rMeshRen.enabled = false;
		        s_lMeshRen.enabled = false;
                // Shows made before activation (or kept across Restore) take effect now.
                CheckMesh();
            }
        }

		Debug.Log($"{TAG} 结束--激活手势输入");
    }

    public static void Restore()
    {
        Debug.Log($"{TAG} 开始---关闭手势输入");

        if (m_gestGameObj == null)
        {
            Debug.Log($"{TAG} 手势输入已是关闭状态，无需再次执行关闭操作");
        }
        else
        {
            // Destroy is deferred to the end of the frame, so deactivating first hides the hands
            // at once.
            m_gestGameObj.SetActive(false);
            GameObject.Destroy(m_gestGameObj);

            m_gestGameObj = null;
            s_rMeshRen = null;
            s_lMeshRen = null;
        }

        Debug.Log($"{TAG} 结束--激活手势输入");
    }

    public static void ShowHand(string source)
    {

        if (!s_ctrlSource.ContainsKey(source))
        {
            s_ctrlSource.Add(source, 0);
        }
        s_ctrlSource[source]++;

        CheckMesh();
    }

    public static void HideHand(string source)
    {
        // Example: ShowHand("a") twice, then HideHand("a") once, leaves a count of 1 and the hands
        // shown. A second HideHand removes "a" and hides them. Unknown sources are ignored.
        if (s_ctrlSource.ContainsKey(source))
        {
            s_ctrlSource[source]--;
            if (s_ctrlSource[source] <= 0)
            {
                s_ctrlSource.Remove(source);
            }

            CheckMesh();
        }
    }

    static void CheckMesh()
    {
        if (m_gestGameObj != null)
        {
            var sum = 0;
            foreach (var value in s_ctrlSource.Values)
            {
                sum += value;
            }
            var isShow = sum > 0;
            if (isShow)
                Debug.Log($"{TAG} 显示手势Mesh");
            else
                Debug.Log($"{TAG} 隐藏手势Mesh");

            s_lMeshRen.enabled = isShow;
            s_rMeshRen.enabled = isShow;
        }

    }
}
}
