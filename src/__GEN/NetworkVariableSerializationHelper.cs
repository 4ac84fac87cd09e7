/*
 * Declares an empty method that Unity runs on load and that does nothing.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace __GEN {
    internal class NetworkVariableSerializationHelper {
        [UnityEngine.RuntimeInitializeOnLoadMethod]
        internal static void InitializeSerialization() { }
    }
}
