/*
 * Static helpers used across the module: logging forwarded to AMP.Logger, id and time strings, a
 * coroutine that loads a StreamingAssets file as bytes, length-limited text, and creation of child
 * GameObjects with a set local transform. SafeEnumConverter reads enum strings leniently, giving
 * the enum's zero value instead of throwing on names it cannot match.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace lanralia.pelletor.module
{
    public class IUtils
    {
        public static void LogD(string TAG, string msg) => AMP.Logger.LogD(TAG, msg);
        public static void LogE(string TAG, string msg) => AMP.Logger.LogE(TAG, msg);
        public static void LogW(string TAG, string msg) => AMP.Logger.LogW(TAG, msg);

        /// <summary>
        /// Format "N" gives 32 lowercase hex digits with no hyphens.
        /// </summary>
        public static string GetUUid() => Guid.NewGuid().ToString("N");

        public static string GetUUid(string prefix)=> $"{prefix}_{Guid.NewGuid():N}";

        /// <summary>
        /// Local wall-clock time as text, unlike GetCurrentTimeMilliseconds below, which counts UTC
        /// milliseconds since the Unix epoch.
        /// </summary>
        public static string GetCurrentTime() =>DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        public static long GetCurrentTimeMilliseconds() =>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Must be run with StartCoroutine. It reads through UnityWebRequest because
        /// StreamingAssets can sit inside a packed archive, as on Android, where plain file IO
        /// cannot reach it. onLoaded runs only on success; on failure the error is only logged and
        /// the callback is never called.
        /// </summary>
        public static System.Collections.IEnumerator LoadBinaryFileCoroutine(string binaryFileName, System.Action<byte[]> onLoaded)
        {
            string binaryFilePath = Path.Combine(Application.streamingAssetsPath, binaryFileName);
            using (UnityWebRequest www = UnityWebRequest.Get(binaryFilePath))
            {
                yield return www.SendWebRequest();

                if (www.result != UnityWebRequest.Result.Success)
                {
                    LogD("Util:", "Failed to load binary file: " +www.error);
                
                }
                else
                {
                    onLoaded(www.downloadHandler.data);
                    LogD("Util:", "读取文件成功");
                }
            }
        }
        public static string SubstringByLen(string str,int len, string LanguageType)//因为符号的英文和中文不同，因此需要通过判断自动更改len的值
        {
            if (LanguageType=="EN")
            {
                // Worked case: a 30-char str with len 10 and "EN" gives len 20, so the result is
                // the first 20 chars plus "...", 23 chars in all. Any other LanguageType keeps len
                // 10.
                len = len * 2;
            }
            if (str.Length <= len)
            {
                return str;
            }
            else
            {
                return str.Substring(0, len) + "...";
            }
        }

        /// <summary>
        /// Omitted vectors arrive as (0,0,0), and scale is then replaced by (1,1,1), so a caller
        /// cannot ask for zero scale here. All three are applied as local values relative to
        /// parent.
        /// </summary>
        public static GameObject CreateObject(string name,Transform parent,Vector3 position =default,Vector3 rotation = default,Vector3 scale = default)
        {
            position = position == default? Vector3.zero:position;
            rotation = rotation == default? Vector3.zero:rotation;
            scale = scale == default? Vector3.one:scale;
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            go.transform.localPosition =position;
            go.transform.localRotation = Quaternion.Euler(rotation);
            go.transform.localScale =scale;
            return go;
        }
        public static T AddComponentFromNewGameObject<T>(Transform parent) where T : Component
        {            
            var go = new GameObject(typeof(T).Name);
            go.transform.SetParent(parent);
            go.transform.localPosition =Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale =Vector3.one;
            return go.AddComponent<T>();
        }

        public static GameObject AddComponentFromNewGameObjectForType(Type type,Vector3 position,Vector3 rotation,Vector3 scale,Transform parent)
        {
            var go = new GameObject(type.Name);
            go.transform.SetParent(parent);
            go.transform.localPosition =position;
            go.transform.localRotation = Quaternion.Euler(rotation);
            go.transform.localScale =scale;
            go.AddComponent(type);
            return go;
        }

        public static GameObject InstantiateAndReset(GameObject prefab,Transform parent)
        {
            // Passing true keeps the prefab's world pose when parenting, but the local reset that
            // follows still puts the copy at parent's origin with unit scale.
            var go = GameObject.Instantiate(prefab, parent,true);
            go.transform.localPosition =Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale =Vector3.one;
            return go;
        }
    }

    // 静默失效，程序继续运行，不发生任何变化
    public class SafeEnumConverter<T> : JsonConverter where T : struct, Enum
    {
        /// <summary>
        /// Matches T exactly, so Nullable&lt;T&gt; properties are not handled by this converter.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(T);
        }

        /// <summary>
        /// Accepts only a string token that names a defined member, ignoring case. Numbers, null
        /// and unknown names all fall to default(T). The IsDefined check is needed because TryParse
        /// also accepts numeric text such as "7" and comma-joined names, which need not be members.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // 情况1：正常值 → 直接反序列化
            if (reader.TokenType == JsonToken.String && 
                Enum.TryParse<T>(reader.Value.ToString(), ignoreCase: true, out var value) && Enum.IsDefined(typeof(T), value))
            {
                return value;
            }

            // 情况2：非法值 → 直接返回默认枚举值（0）
            return default(T); 
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }
    }
}
