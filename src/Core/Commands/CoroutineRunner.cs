using System.Collections;
using UnityEngine;

namespace LorbeLia.Core.Commands
{
    /// <summary>
    /// Holder MonoBehaviour for dispatcher coroutines. Created on load, or on first use by
    /// <see cref="Run"/>, and kept alive across scene loads.
    /// </summary>
    public class CoroutineRunner : MonoBehaviour
    {
        private static CoroutineRunner _instance;

        /// <summary>
        /// Unity calls this after the first scene loads. Run also calls it lazily, so the holder
        /// exists only once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void Init()
        {
            if (_instance != null)
                return;
            var go = new GameObject("Weldevex_CoroutineRunner");
            // Keeps the holder across scene loads, because coroutines stop when their GameObject
            // is destroyed.
            Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<CoroutineRunner>();
        }

        public static void Run(IEnumerator routine)
        {
            if (_instance == null)
                Init();
            _instance.StartCoroutine(routine);
        }
    }
}
