// Stand-in for DawnLib (not served): namespaced keys, the moon registry with each moon's purchase
// state, the current save's data and the network singleton and local-player helpers.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;

namespace Dawn
{
    public sealed class NamespacedKey
    {
        NamespacedKey(string @namespace, string key)
        {
            Namespace = @namespace;
            Key = key;
        }

        public string Namespace { get; }
        public string Key { get; }

        public static NamespacedKey From(string @namespace, string key) => new(@namespace, key);

        public override bool Equals(object obj) => obj is NamespacedKey other && other.Namespace == Namespace && other.Key == Key;
        public override int GetHashCode() => (Namespace, Key).GetHashCode();
        public override string ToString() => $"{Namespace}:{Key}";
    }

    public static class LethalContent
    {
        public static readonly Dictionary<NamespacedKey, DawnMoonInfo> Moons = new();
    }

    public class DawnMoonInfo
    {
        public DawnPurchaseInfo DawnPurchaseInfo = new();
    }

    public class DawnPurchaseInfo
    {
        public PurchasePredicate PurchasePredicate = new();
    }

    /// <summary>Stand-in: the moon's purchase state as progression last set it.</summary>
    public class PurchasePredicate
    {
        public TerminalPurchaseResult result = TerminalPurchaseResult.Success();

        public TerminalPurchaseResult CanPurchase() => result;
    }

    /// <summary>Success and Hidden are single instances; any other reason is its own result.</summary>
    public class TerminalPurchaseResult
    {
        static readonly TerminalPurchaseResult success = new("Success"), hidden = new("Hidden");

        public TerminalPurchaseResult(string reason) => Reason = reason;

        public string Reason { get; }

        public static TerminalPurchaseResult Success() => success;
        public static TerminalPurchaseResult Hidden() => hidden;
    }

    public class PersistentDataContainer
    {
        public readonly Dictionary<NamespacedKey, object> values = new();

        public void Set<T>(NamespacedKey key, T value) => values[key] = value;
    }

    public static class DawnLib
    {
        /// <summary>Stand-in: the save that is loaded, or null on the main menu.</summary>
        public static PersistentDataContainer currentSave;

        public static PersistentDataContainer GetCurrentSave() => currentSave;
    }
}

namespace Dawn.Utils
{
    public class NetworkSingleton<T> : NetworkBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake() => Instance = (T)this;
    }

    public static class PlayerControllerBExtensions
    {
        public static bool IsLocalPlayer(this PlayerControllerB player) =>
            StartOfRound.Instance != null && player == StartOfRound.Instance.localPlayerController;
    }
}
