// Stand-in for the Old Chronian Fixes mod: its plugin, holding the Caelanor's bilge pump as a blank placeholder.
using BepInEx;
using UnityEngine;

namespace OldChronianFixes
{
    [BepInPlugin("stand-in.oldchronianfixes", "Old Chronian Fixes", "1.0.0")]
    public partial class OldChronianFixesPlugin : BaseUnityPlugin
    {
        // The Caelanor's bilge pump, kept hidden: a plain box 0.3 m square and 1.1 m tall, its foot at its origin.
        public GameObject bilgePump;

        private void Awake()
        {
            bilgePump = new GameObject("Caelanor bilge pump");
            bilgePump.SetActive(false);
            bilgePump.transform.SetParent(transform, false);
            GameObject body = new GameObject("pump body");
            body.transform.SetParent(bilgePump.transform, false);
            Vector3 lo = new Vector3(-0.15f, 0f, -0.15f), hi = new Vector3(0.15f, 1.1f, 0.15f);
            Mesh box = new Mesh { name = "bilge_pump" };
            Vector3[] v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z);
            box.vertices = v;
            box.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            body.AddComponent<MeshFilter>().sharedMesh = box;
            body.AddComponent<MeshRenderer>().sharedMaterial = new Material("bilge_pump");
        }
    }
}
