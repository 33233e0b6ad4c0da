using UnityEngine;

namespace Welvavex.Base.Util
{
    /// <summary>
    /// The game's log, handed on to the engine's console.
    /// </summary>
    public static class Logger
    {
        public static void LogMsg(string msg)
        {
            Debug.Log(msg);
        }

        public static void LogWarning(string msg)
        {
            Debug.LogWarning(msg);
        }
    }
}
