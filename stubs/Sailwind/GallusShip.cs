// Stand-in for Old Chronian's Gallus (stand-in only): her parts and walk copy built in code, a plain parametric hull of her proportions.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class GallusShip
{
    // Her mesh frame: x bow-positive, y across, z up (metres).
    const float Stern = -6.72f, Stem = 6.87f, Sheer = 0.80f, Skin = 0.04f, Keel = 0.25f;
    const float DeckTop = 0.64f, DeckUnder = 0.60f, Coaming = 0.76f;

    // Her inner half-section amidships (y, z), from her middle line up to her sheer: the flat
    // strip |y| < 0.31, her bilge, and her sides flaring out to the sheer.
    static readonly Vector2[] Mid =
    {
        new Vector2(0f, -1.18f), new Vector2(0.07f, -1.18f), new Vector2(0.31f, -1.18f), new Vector2(0.36f, -1.12f),
        new Vector2(0.55f, -1.00f), new Vector2(0.74f, -0.84f), new Vector2(0.90f, -0.65f), new Vector2(1.05f, -0.42f),
        new Vector2(1.22f, -0.16f), new Vector2(1.42f, 0.12f), new Vector2(1.62f, 0.42f), new Vector2(1.76f, 0.62f),
        new Vector2(1.86f, Sheer)
    };

    // Her hatch openings: x from, x to, half width.
    static readonly Vector3 Fore = new Vector3(3.46f, 4.54f, 0.43f), Aft = new Vector3(-3.63f, -2.50f, 0.46f), Sky = new Vector3(-1.1f, 0.1f, 0.45f);

    // A new Gallus, built whole under her inactive root, then woken and put in the world.
    public static Transform Spawn()
    {
        GameObject root = new GameObject("BOAT GALLUS (Clone)");
        root.SetActive(false);
        Dictionary<string, Material> mats = new Dictionary<string, Material>();
        Func<string, Material> mat = n => mats.ContainsKey(n) ? mats[n] : (mats[n] = new Material(n));
        Quaternion frame = Quaternion.LookRotation(new Vector3(0f, 1f, 0f), new Vector3(1f, 0f, 0f));

        BoatCustomParts parts = root.AddComponent<BoatCustomParts>();
        Rigidbody body = root.AddComponent<Rigidbody>();
        body.drag = 0.5f;
        body.angularDrag = 0.5f;
        body.mass = 2500f;
        Transform model = Child(root.transform, "gallus");
        model.localRotation = frame;
        Transform walk = Child(root.transform, "WALK GALLUS");
        walk.localRotation = frame;
        GameObject embark = new GameObject("embark collider");
        embark.transform.SetParent(root.transform, false);
        embark.AddComponent<BoatEmbarkCollider>().walkCollider = walk;

        Seen(model, "GAL_hull", Hull(), mat("GAL_hull"));
        Mesh walkHull = Hull();
        Solid(walk, "GAL_hull", walkHull).gameObject.AddComponent<MeshFilter>().sharedMesh = walkHull;
        Seen(model, "GAL_trim", Trim(), mat("GAL_trim"));
        Seen(model, "GAL_rudder", Block("GAL_rudder", new Vector3(-5.5f, -0.04f, -0.95f), new Vector3(-5.0f, 0.04f, Sheer)), mat("GAL_hull"));
        Seen(model, "GAL_mast", Block("GAL_mast", new Vector3(1.45f, -0.075f, -1.1f), new Vector3(1.6f, 0.075f, 8.5f)), mat("GAL_mast"));
        Seen(model, "GAL_mast_top", Block("GAL_mast_top", new Vector3(1.47f, -0.055f, 8.2f), new Vector3(1.58f, 0.055f, 11f)), mat("GAL_mast"));
        Seen(model, "GAL_bowsprit", Block("GAL_bowsprit", new Vector3(6f, -0.06f, 0.8f), new Vector3(10f, 0.06f, 0.92f)), mat("GAL_mast"));
        // Her tented skylight's panes, over the opening in her deck amidships.
        Seen(model, "GAL_glass", Panes(), mat("GAL_glass"));
        Solid(walk, "GAL_glass", Panes());
        // Her shrouds, two a side, from her rail to her masthead.
        for (int i = 0; i < 4; i++)
        {
            float side = i < 2 ? 1f : -1f;
            Vector3 foot = new Vector3(i % 2 == 0 ? 1.2f : 1.95f, side * 1.84f, Sheer + 0.02f), head = new Vector3(1.52f, side * 0.09f, 8f), w = new Vector3(0.02f, 0f, 0f);
            Shape shroud = new Shape();
            shroud.Quad(foot, head, head + w, foot + w, Vector3.up * side);
            shroud.Quad(foot, head, head + w, foot + w, Vector3.down * side);
            Seen(model, "GAL_shroud_" + i, shroud.Make("GAL_shroud"), mat("GAL_rope"));
        }
        BoxCollider inside = Child(model, "interior_trigger").gameObject.AddComponent<BoxCollider>();
        inside.center = new Vector3(0f, 0f, -0.3f);
        inside.size = new Vector3(9.6f, 2.6f, 1.8f);
        Transform anchor = Child(model, "RopeControllerAnchor");
        anchor.localPosition = new Vector3(6.4f, 0f, Sheer);
        anchor.gameObject.AddComponent<RopeControllerAnchor>();

        // Her deck and its pieces, seen and walked on.
        Transform setup = Child(model, "SETUP pleasure");
        Transform walkSetup = Child(walk, "SETUP pleasure");
        foreach (string n in new[] { "GAL_deck_main", "GAL_deck_tender", "GAL_aft_hatchbase", "GAL_fore_hatchbase", "GAL_skylight", "GAL_stairs" })
        {
            Seen(setup, n, Piece(n), mat(n.StartsWith("GAL_deck") ? "GAL_deck" : "GAL_trim"));
            Solid(walkSetup, n, Piece(n));
        }
        Trapdoor(setup, walkSetup, "GAL_P_fore_hatch", Fore, -90f, mat("GAL_trim"));
        Trapdoor(setup, walkSetup, "GAL_P_aft_hatch", Aft, 90f, mat("GAL_trim"));

        // Her own shipyard part: the mast hammocks.
        GameObject none = Child(setup, "GAL_slings_none").gameObject;
        GameObject hung = Child(setup, "GAL_slings").gameObject;
        for (int i = 0; i < 2; i++)
        {
            float s = i == 0 ? 1f : -1f;
            Vector3 a = new Vector3(1.7f, s * 0.3f, 1.3f), b = new Vector3(3.1f, s * 0.9f, 1.34f);
            Seen(hung.transform, "GAL_hammock_" + i, Block("GAL_hammock", Vector3.Min(a, b), Vector3.Max(a, b)), mat("GAL_hammock"));
        }
        hung.SetActive(false);
        parts.availableParts.Add(new BoatPart { category = 1, activeOption = 0, partOptions = new List<BoatPartOption> { Option(none, "Mast Hammocks: None", 0, 0, 0), Option(hung, "Mast Hammocks", 30, 10, 12) } });

        root.SetActive(true);
        GameObject world = GameObject.Find("_shifting world") ?? new GameObject("_shifting world");
        root.transform.SetParent(world.transform, false);
        return root.transform;
    }

    // Her inside bottom at x on her middle line: -1.18 + 0.031 x amidships, rising aft to her
    // counter and forward to her forefoot.
    public static float InnerFloor(float x)
    {
        float z = -1.18f + 0.031f * x;
        if (x < -2.4f) z += 0.25f * (x + 2.4f) * (x + 2.4f);
        if (x > 4f) z += 0.35f * (x - 4f) * (x - 4f);
        return Mathf.Min(z, x < 0f ? 0.15f : 0.6f);
    }

    // Her breadth at x against her greatest (at x 0.5): to nothing at her stem, half at her transom.
    static float Beam(float x)
    {
        float u = (x - 0.5f) / (x > 0.5f ? Stem - 0.5f : 0.5f - Stern);
        return Mathf.Max(0f, x > 0.5f ? 1f - u * u : 1f - 0.5f * u * u);
    }

    // Her inner skin's half-section at x.
    static Vector2[] Inner(float x)
    {
        float kw = Beam(x), f = Mathf.Min(1f, 1.2f * kw), kd = (Sheer - InnerFloor(x)) / (Sheer - Mid[0].y);
        Vector2[] s = new Vector2[Mid.Length];
        for (int i = 0; i < Mid.Length; i++)
            s[i] = new Vector2(i <= 2 ? Mid[i].x * f : 0.31f * f + (Mid[i].x - 0.31f) * kw, Sheer - (Sheer - Mid[i].y) * kd);
        return s;
    }

    // Her outer skin's half-section at x: the inner one 4 cm out, with her keel under it.
    static Vector2[] Outer(float x)
    {
        Vector2[] s = Inner(x);
        int n = s.Length;
        Vector2[] o = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            Vector2 t = s[Mathf.Min(i + 1, n - 1)] - s[Mathf.Max(i - 1, 0)];
            o[i] = s[i] + (t.sqrMagnitude > 1e-8f ? new Vector2(t.y, -t.x).normalized : new Vector2(1f, 0f)) * Skin;
        }
        o[0] = new Vector2(0f, s[0].y - Keel);
        o[1] = new Vector2(Mathf.Min(0.07f, 0.03f + 0.5f * s[2].x), s[0].y - Keel);
        o[n - 1] = new Vector2(s[n - 1].x + Skin, Sheer);
        return o;
    }

    // Her inside half width at x and height z (her inner skin).
    static float InnerHalf(float x, float z)
    {
        Vector2[] s = Inner(x);
        for (int i = 0; i + 1 < s.Length; i++)
            if (z >= s[i].y && z <= s[i + 1].y && s[i + 1].y > s[i].y)
                return Mathf.Lerp(s[i].x, s[i + 1].x, (z - s[i].y) / (s[i + 1].y - s[i].y));
        return s[s.Length - 1].x;
    }

    // Her stations, about every 0.25 m, one at her greatest breadth.
    static List<float> Stations()
    {
        List<float> xs = new List<float>();
        int a = Mathf.RoundToInt((0.5f - Stern) / 0.25f), b = Mathf.RoundToInt((Stem - 0.5f) / 0.25f);
        for (int i = 0; i < a; i++) xs.Add(Stern + (0.5f - Stern) * i / a);
        for (int i = 0; i <= b; i++) xs.Add(0.5f + (Stem - 0.5f) * i / b);
        return xs;
    }

    // Her hull: the outer skin facing out, the inner facing in, closed at her sheer, transom and stem.
    static Mesh Hull()
    {
        Shape s = new Shape();
        List<float> xs = Stations();
        s.Uv = (q, c) => Chart(q, c, 0);
        Sweep(s, xs, Outer, true);
        Sweep(s, xs, x => new[] { Inner(x)[Mid.Length - 1], Outer(x)[Mid.Length - 1] }, false);
        s.Uv = (q, c) => Chart(q, c, 1);
        Sweep(s, xs, Inner, false);
        s.Uv = (q, c) => Chart(q, c, 2);
        foreach (float x in new[] { Stern, Stem })
        {
            Vector2[] i = Inner(x), o = Outer(x);
            for (int k = 0; k + 1 < i.Length; k++)
                foreach (float side in new[] { -1f, 1f })
                    s.Quad(P(x, i[k], side), P(x, i[k + 1], side), P(x, o[k + 1], side), P(x, o[k], side), new Vector3(x < 0f ? -1f : 1f, 0f, 0f));
        }
        return s.Make("GAL_hull");
    }

    // Her hull's chart, in the bands her liveries read: her outside starboard and larboard sides
    // (u under 0.2, and 0.2 to 0.4), her inside (0.4 to 0.8), her transom (0.8 to 0.95) and her
    // keel strips (over 0.95); up the band with height, v along her.
    static Vector2 Chart(Vector3 q, Vector3 face, int part)
    {
        float v = (q.x - Stern) / (Stem - Stern), zf = InnerFloor(q.x);
        float t = Mathf.Clamp01((q.z - zf + Keel) / (Sheer - zf + Keel));
        if (part == 2) return new Vector2(0.82f + 0.11f * t, 0.5f + q.y / 4f);
        if (part == 1) return new Vector2(0.6f + 0.18f * t * (face.y < 0f ? -1f : 1f), v);
        if (Mathf.Abs(face.y) < 0.05f && face.z < zf - 0.2f) return new Vector2(0.97f, v);
        return new Vector2((face.y >= 0f ? 0.02f : 0.22f) + 0.16f * t, v);
    }

    // Her rail cap along the sheer.
    static Mesh Trim()
    {
        Shape s = new Shape();
        Sweep(s, Stations(), x =>
        {
            float yi = Inner(x)[Mid.Length - 1].x - 0.02f, yo = Outer(x)[Mid.Length - 1].x + 0.03f;
            return new[] { new Vector2(yi, Sheer), new Vector2(yo, Sheer), new Vector2(yo, Sheer + 0.05f), new Vector2(yi, Sheer + 0.05f), new Vector2(yi, Sheer) };
        }, true);
        return s.Make("GAL_trim");
    }

    // A half-section outline (y, z) at each station swept along her on both sides; `outward`
    // faces each face to the right of the outline's run (out of her, for a run from her keel
    // up to her sheer), else to its left.
    static void Sweep(Shape s, List<float> xs, Func<float, Vector2[]> outline, bool outward)
    {
        for (int k = 0; k + 1 < xs.Count; k++)
        {
            Vector2[] a = outline(xs[k]), b = outline(xs[k + 1]);
            for (int i = 0; i + 1 < a.Length; i++)
            {
                Vector2 t = (a[i + 1] - a[i]) + (b[i + 1] - b[i]);
                Vector2 n = outward ? new Vector2(t.y, -t.x) : new Vector2(-t.y, t.x);
                foreach (float side in new[] { -1f, 1f })
                    s.Quad(P(xs[k], a[i], side), P(xs[k + 1], b[i], side), P(xs[k + 1], b[i + 1], side), P(xs[k], a[i + 1], side), new Vector3(0f, n.x * side, n.y));
            }
        }
    }

    static Vector3 P(float x, Vector2 yz, float side)
    {
        return new Vector3(x, yz.x * side, yz.y);
    }

    // Her deck pieces, by name.
    static Mesh Piece(string name)
    {
        Shape s = new Shape();
        switch (name)
        {
            case "GAL_deck_main":
                // Planked from her transom to her stem, her hatch and skylight openings left open.
                List<float> xs = Stations();
                xs.AddRange(new[] { Fore.x, Fore.y, Aft.x, Aft.y, Sky.x, Sky.y });
                xs.Sort();
                for (int k = 0; k + 1 < xs.Count; k++)
                {
                    float xa = xs[k], xb = xs[k + 1];
                    if (xb - xa < 0.001f) continue;
                    float wa = InnerHalf(xa, DeckTop), wb = InnerHalf(xb, DeckTop);
                    float hy = -1f;
                    foreach (Vector3 h in new[] { Fore, Aft, Sky })
                        if (xa >= h.x - 0.001f && xb <= h.y + 0.001f) hy = h.z;
                    // Across her: from side to side, or from each side in to the opening.
                    foreach (Vector2 y in hy < 0f ? new[] { new Vector2(-1f, 1f) } : new[] { new Vector2(-1f, -hy), new Vector2(hy, 1f) })
                    {
                        Vector3 a = new Vector3(xa, y.x == -1f ? -wa : y.x, 0f), b = new Vector3(xb, y.x == -1f ? -wb : y.x, 0f);
                        Vector3 c = new Vector3(xb, y.y == 1f ? wb : y.y, 0f), d = new Vector3(xa, y.y == 1f ? wa : y.y, 0f);
                        Vector3 top = new Vector3(0f, 0f, DeckTop), under = new Vector3(0f, 0f, DeckUnder);
                        s.Quad(a + top, b + top, c + top, d + top, Vector3.forward);
                        s.Quad(a + under, b + under, c + under, d + under, Vector3.back);
                    }
                }
                // Her deck beams under the planks, about every 0.9 m, cut short at her hatches.
                for (float x = -6.3f; x < 6.4f; x += 0.9f)
                {
                    float w = InnerHalf(x, 0.52f), hy = 0f;
                    if (w < 0.2f) continue;
                    foreach (Vector3 h in new[] { Fore, Aft, Sky })
                        if (x > h.x - 0.05f && x < h.y + 0.05f) hy = h.z;
                    foreach (Vector2 y in hy > 0f ? new[] { new Vector2(-w, -hy), new Vector2(hy, w) } : new[] { new Vector2(-w, w) })
                        s.Beam(new Vector3(x - 0.04f, y.x, 0.52f), new Vector3(x + 0.04f, y.y, DeckUnder));
                }
                break;
            case "GAL_deck_tender":
                // The beams under her hatches' inner ends, her aft hatch's forward one among them.
                s.Box(new Vector3(Aft.y, -Aft.z, 0.30f), new Vector3(Aft.y + 0.10f, Aft.z, DeckUnder));
                s.Box(new Vector3(Fore.x - 0.10f, -Fore.z, 0.30f), new Vector3(Fore.x, Fore.z, DeckUnder));
                break;
            case "GAL_aft_hatchbase":
                Trunk(s, Aft);
                break;
            case "GAL_fore_hatchbase":
                Trunk(s, Fore);
                break;
            case "GAL_skylight":
                // Her skylight's frame: a coaming standing inside its opening, and its ridge.
                s.Box(new Vector3(Sky.x, -Sky.z, DeckUnder), new Vector3(Sky.x + 0.04f, Sky.z, Sheer));
                s.Box(new Vector3(Sky.y - 0.04f, -Sky.z, DeckUnder), new Vector3(Sky.y, Sky.z, Sheer));
                foreach (float side in new[] { -1f, 1f })
                    s.Box(new Vector3(Sky.x, side > 0f ? Sky.z - 0.04f : -Sky.z, DeckUnder), new Vector3(Sky.y, side > 0f ? Sky.z : -Sky.z + 0.04f, Sheer));
                s.Box(new Vector3(Sky.x, -0.02f, 1.03f), new Vector3(Sky.y, 0.02f, 1.07f));
                break;
            case "GAL_stairs":
                // Her stock stern stairs, down from the aft hatch to the hold floor.
                Vector3 head = new Vector3(-3.58f, 0f, 0.44f), foot = new Vector3(-2.70f, 0f, InnerFloor(-2.70f));
                for (int i = 1; i <= 6; i++)
                {
                    Vector3 c = Vector3.Lerp(foot, head, i / 7f);
                    s.Box(c - new Vector3(0.055f, 0.27f, 0.03f), c + new Vector3(0.055f, 0.27f, 0f));
                }
                foreach (float y in new[] { -0.29f, 0.29f })
                {
                    Vector3 a = foot + new Vector3(0f, y, 0f), b = head + new Vector3(0f, y, 0f), up = new Vector3(0.06f, 0f, 0.1f);
                    s.Quad(a, b, b + up, a + up, new Vector3(0f, y, 0f));
                    s.Quad(a, b, b + up, a + up, new Vector3(0f, -y, 0f));
                }
                break;
        }
        return s.Make(name);
    }

    // Her skylight's glass: two panes leaning together from its coaming to its ridge.
    static Mesh Panes()
    {
        Shape s = new Shape();
        foreach (float side in new[] { -1f, 1f })
        {
            Vector3 a = new Vector3(Sky.x, side * Sky.z, Sheer), b = new Vector3(Sky.y, side * Sky.z, Sheer), c = new Vector3(Sky.y, 0f, 1.05f), d = new Vector3(Sky.x, 0f, 1.05f);
            s.Quad(a, b, c, d, new Vector3(0f, side, 1f));
            s.Quad(a, b, c, d, new Vector3(0f, -side, -1f));
        }
        return s.Make("GAL_glass");
    }

    // A hatch's trunk: four walls round its opening, from under her deck up to the coaming, the
    // part under her deck and the part above it one block each.
    static void Trunk(Shape s, Vector3 h)
    {
        foreach (Vector2 z in new[] { new Vector2(0.30f, DeckUnder), new Vector2(DeckUnder, Coaming) })
        {
            s.Box(new Vector3(h.y, -h.z, z.x), new Vector3(h.y + 0.04f, h.z, z.y));
            s.Box(new Vector3(h.x - 0.04f, -h.z, z.x), new Vector3(h.x, h.z, z.y));
            foreach (float side in new[] { -1f, 1f })
                s.Box(new Vector3(h.x - 0.04f, side > 0f ? h.z : -h.z - 0.04f, z.x), new Vector3(h.y + 0.04f, side > 0f ? h.z + 0.04f : -h.z, z.y));
        }
    }

    // A sliding hatch lid over an opening, lying on its coaming, with its walk box in her walk copy.
    // Turned so that its own y runs along her, the way it slides.
    static void Trapdoor(Transform setup, Transform walkSetup, string name, Vector3 h, float turn, Material m)
    {
        Shape s = new Shape();
        s.Box(new Vector3(-h.z - 0.04f, -(h.y - h.x) * 0.5f - 0.04f, 0f), new Vector3(h.z + 0.04f, (h.y - h.x) * 0.5f + 0.04f, 0.04f));
        Mesh lid = s.Make(name);
        Transform t = Seen(setup, name, lid, m);
        t.localPosition = new Vector3((h.x + h.y) * 0.5f, 0f, Coaming);
        t.localRotation = Quaternion.AngleAxis(turn, Vector3.forward);
        BoxCollider box = t.gameObject.AddComponent<BoxCollider>();
        box.center = lid.bounds.center;
        box.size = lid.bounds.size;
        Transform w = Child(walkSetup, name);
        w.localPosition = t.localPosition;
        w.localRotation = t.localRotation;
        BoxCollider wbox = w.gameObject.AddComponent<BoxCollider>();
        wbox.center = box.center;
        wbox.size = box.size;
        GPButtonTrapdoor door = t.gameObject.AddComponent<GPButtonTrapdoor>();
        door.slideDistance = h.y - h.x + 0.05f;
        door.walkCol = w;
        door.description = "hatch";
        door.lookText = "open / close";
    }

    static BoatPartOption Option(GameObject go, string name, int price, int fit, int mass)
    {
        BoatPartOption o = go.AddComponent<BoatPartOption>();
        o.optionName = name;
        o.basePrice = price;
        o.installCost = fit;
        o.mass = mass;
        return o;
    }

    static Mesh Block(string name, Vector3 lo, Vector3 hi)
    {
        Shape s = new Shape();
        s.Box(lo, hi);
        return s.Make(name);
    }

    static Transform Child(Transform parent, string name)
    {
        GameObject g = new GameObject(name);
        g.transform.SetParent(parent, false);
        return g.transform;
    }

    static Transform Seen(Transform parent, string name, Mesh mesh, Material m)
    {
        Transform t = Child(parent, name);
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = m;
        return t;
    }

    static Transform Solid(Transform parent, string name, Mesh mesh)
    {
        Transform t = Child(parent, name);
        t.gameObject.AddComponent<MeshCollider>().sharedMesh = mesh;
        return t;
    }

    // A mesh being built of four-cornered faces, each with its own corners.
    sealed class Shape
    {
        readonly List<Vector3> p = new List<Vector3>(), n = new List<Vector3>();
        readonly List<Vector2> u = new List<Vector2>();
        readonly List<int> t = new List<int>();
        // A corner's picture place, from the corner and its face's middle.
        public Func<Vector3, Vector3, Vector2> Uv = (q, c) => new Vector2(q.x / 2.4f, (q.y + q.z) / 1.2f);

        // The face a-b-c-d, wound so that it faces `toward`.
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 toward)
        {
            Vector3 f = Vector3.Cross(b - a, c - a) + Vector3.Cross(c - a, d - a);
            if (Vector3.Dot(f, toward) < 0f)
            {
                Vector3 e = b;
                b = d;
                d = e;
                f = -f;
            }
            Vector3 normal = f.sqrMagnitude > 1e-14f ? f.normalized : toward.normalized;
            int i = p.Count;
            Vector3 middle = (a + b + c + d) / 4f;
            foreach (Vector3 q in new[] { a, b, c, d })
            {
                p.Add(q);
                n.Add(normal);
                u.Add(Uv(q, middle));
            }
            t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }

        public void Box(Vector3 lo, Vector3 hi)
        {
            Beam(lo, hi);
            Side(lo, hi, 2, 1f);
        }

        // A box without its top face (a beam under planking).
        public void Beam(Vector3 lo, Vector3 hi)
        {
            for (int axis = 0; axis < 3; axis++)
                foreach (float end in new[] { 0f, 1f })
                    if (axis != 2 || end == 0f) Side(lo, hi, axis, end);
        }

        void Side(Vector3 lo, Vector3 hi, int axis, float end)
        {
            Vector3 c0 = lo, c1 = lo, c2 = lo, c3 = lo, dir = Vector3.zero;
            int a1 = (axis + 1) % 3, a2 = (axis + 2) % 3;
            c0[axis] = c1[axis] = c2[axis] = c3[axis] = end > 0f ? hi[axis] : lo[axis];
            c1[a1] = c2[a1] = hi[a1];
            c2[a2] = c3[a2] = hi[a2];
            dir[axis] = end > 0f ? 1f : -1f;
            Quad(c0, c1, c2, c3, dir);
        }

        public Mesh Make(string name)
        {
            Mesh m = new Mesh();
            m.name = name;
            m.SetVertices(p);
            m.SetNormals(n);
            m.SetUVs(0, u);
            m.SetTriangles(t, 0);
            return m;
        }
    }
}
