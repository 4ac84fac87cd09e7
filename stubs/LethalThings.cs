// Stand-in for LethalThings (the content mod is not served): the flare whose duration the
// plug-in's manual patch sets on Oxyde.
using System.Runtime.CompilerServices;
using Unity.Netcode;

namespace LethalThings.MonoBehaviours;

public class FlareController : NetworkBehaviour
{
    float flareDuration = 60f;
    public float burnTimeLeft;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnNetworkSpawn() => burnTimeLeft = flareDuration;
}
