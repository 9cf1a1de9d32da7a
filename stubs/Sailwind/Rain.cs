// Stand-in for the game's rain: its splash particles on the sea (nothing falls by itself; the host makes splashes).
using UnityEngine;

public partial class Rain : MonoBehaviour
{
    internal ParticleSystem rainSplash;

    // Stand-in only: one splash at a point (world), lasting a second.
    public void Splash(Vector3 at)
    {
        if (rainSplash == null) return;
        ParticleSystem.EmitParams p = new ParticleSystem.EmitParams();
        p.position = at;
        p.startLifetime = 1f;
        rainSplash.Emit(p, 1);
    }
}
