// Stand-in for glTFast's GLTFast.Logging.ConsoleLogger: reports import errors to the Unity console.
using UnityEngine;

namespace GLTFast.Logging
{
    public class ConsoleLogger
    {
        public void Error(string message) => Debug.LogError(message);
    }
}
