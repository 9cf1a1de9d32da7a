using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace GallusHoldFix
{
    // Her two finish parts at the shipyard. Wood and Paint: her own look, or a livery that charts her hull,
    // trim, keel and rudder afresh (GallusPlanks) and dresses them, her topsides and her bottom meeting at the
    // waterline, with its own deck wood (teak through GallusTeakDeck) and spruce spars. Protective Coat: the
    // sheen on every wood and paint surface of hers, inside and out; tar takes none. Each option is a
    // GameObject the shipyard switches on when it is bought, so she is saved with it as with any part.
    internal static class GallusLivery
    {
        // Where her topsides finish meets her bottom finish, as a share of her depth from the bottom of her keel.
        internal static float WaterlineShare = 0.5f;
        // Her masts, spars and bowsprit in spruce on every livery but Default.
        internal static bool SpruceMasts = true;

        // The high gloss of spar varnish.
        private const float Varnish = 0.85f;
        // A piece of her trim that keeps within this of her middle line is her keel, stem or sternpost (m).
        private const float KeelHalf = 0.15f;
        /// <summary>
        /// Her bottom in tar, which never takes a coat.
        /// </summary>
        private const string Tar = "livery_tar.png";

        // A livery: the picture on each of her surfaces, by file, and her deck.
        private class Livery
        {
            public string Name, Top, Bottom, Trim, Deck, Inside;
            public bool Painted;   // her trim in paint (its own chart kept), else timber grain
            /// <summary>
            /// Teak 2 also puts her spars in weathered spruce.
            /// </summary>
            public int Teak;       // her laid deck: 0 none, 1 new teak, 2 weathered
            public int Price;
        }

        /// <summary>
        /// Index 0 has no pictures. Wood 0 means her own meshes and materials throughout.
        /// </summary>
        private static readonly Livery[] Liveries =
        {
            new Livery { Name = "Wood and Paint: Default" },
            new Livery { Name = "A Cedar with oak trim", Top = "livery_cedar.png", Bottom = "livery_cedar.png", Trim = "livery_oak.png", Teak = 1, Price = 420 },
            new Livery { Name = "B Cedar over white with cedar trim", Top = "livery_cedar.png", Bottom = "livery_paint_white.png", Trim = "livery_cedar.png", Deck = "gallus_deck.png", Price = 380 },
            new Livery { Name = "C Oak with oak trim and an oak inside", Top = "livery_oak.png", Bottom = "livery_oak.png", Trim = "livery_oak.png", Deck = "deck_oak.png", Inside = "livery_oak.png", Price = 460 },
            new Livery { Name = "D Black paint over tar with white trim", Top = "livery_paint_black.png", Bottom = Tar, Trim = "livery_paint_white.png", Painted = true, Teak = 1, Price = 300 },
            new Livery { Name = "E Cedar over tar with red trim", Top = "livery_cedar.png", Bottom = Tar, Trim = "livery_paint_red.png", Painted = true, Deck = "gallus_deck.png", Price = 340 },
            new Livery { Name = "F White with black trim", Top = "livery_paint_white.png", Bottom = "livery_paint_white.png", Trim = "livery_paint_black.png", Painted = true, Teak = 1, Price = 300 },
            new Livery { Name = "G Weathered cedar with oak trim", Top = "livery_cedar_weathered.png", Bottom = "livery_cedar_weathered.png", Trim = "livery_oak_weathered.png", Teak = 2, Price = 260 },
            new Livery { Name = "H Weathered oak over tar", Top = "livery_oak_weathered.png", Bottom = Tar, Trim = "livery_oak_weathered.png", Teak = 2, Price = 240 },
        };

        private static readonly string[] Coats = { "Protective Coat: None", "Linseed Oil and Wax", "Spar Marine Varnish" };
        /// <summary>
        /// Prices are in the same order as Coats.
        /// </summary>
        private static readonly int[] CoatPrice = { 0, 60, 140 };

        private static readonly HashSet<int> _registered = new HashSet<int>();
        private static readonly List<Dressing> _all = new List<Dressing>();
        /// <summary>
        /// Loaded pictures are shared by every ship.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _tex = new Dictionary<string, Texture2D>();

        // Offers Wood and Paint and Protective Coat for her at the shipyard, once per ship.
        internal static void Register(Transform root, Transform boat, ManualLogSource log, float deckGloss, float insideGloss)
        {
            try
            {
                // Returns for a null root or boat, or for a root already registered, since Add is
                // false for a repeat id.
                if (root == null || boat == null || !_registered.Add(root.GetInstanceID())) return;
                BoatCustomParts custom = root.GetComponent<BoatCustomParts>();
                if (custom == null || custom.availableParts == null)
                {
                    log.LogWarning("Gallus livery: '" + root.name + "' has no shipyard parts - no liveries offered.");
                    return;
                }
                Dressing d = new Dressing { Root = root, Log = log, DeckGloss = deckGloss, InsideGloss = insideGloss };
                _all.Add(d);
                GameObject[] wood = Part(custom, boat, d, 0, "GALLUS_LIVERY_", Liveries.Length, i => Liveries[i].Name, i => Liveries[i].Price);
                GameObject[] coat = Part(custom, boat, d, 1, "GALLUS_COAT_", Coats.Length, i => Coats[i], i => CoatPrice[i]);
                wood[0].SetActive(true);
                coat[0].SetActive(true);
                // Both parts start at option 0, and a new Dressing already holds Wood 0 and Coat
                // 0, so the OnEnable calls above return early. Only this forced Apply dresses her
                // the first time.
                d.Apply(0, 0, true);   // no coat: her white ash and cedar in the game's own sheen
                List<string> names = new List<string>();
                foreach (Livery l in Liveries) names.Add(l.Name.Replace("Wood and Paint: ", ""));
                // The two parts were just appended in this order, so they are the last two.
                log.LogInfo("Gallus livery: '" + root.name + "' offers 'Wood and Paint' (part " + (custom.availableParts.Count - 2) + ": " + string.Join(", ", names.ToArray())
                    + ") and 'Protective Coat' (part " + (custom.availableParts.Count - 1) + ": None, Linseed Oil and Wax, Spar Marine Varnish) in the shipyard.");
            }
            catch (Exception ex) { log.LogWarning("Gallus livery: " + ex.Message + "\n" + ex.StackTrace); }
        }

        private static GameObject[] Part(BoatCustomParts custom, Transform boat, Dressing d, int part, string prefix, int n, Func<int, string> name, Func<int, int> price)
        {
            GameObject[] gos = new GameObject[n];
            List<BoatPartOption> options = new List<BoatPartOption>();
            for (int i = 0; i < n; i++)
            {
                gos[i] = new GameObject(prefix + i);
                // It is switched off before Pick is added, so OnEnable cannot run before Dressing,
                // Part and Index are set. It runs only when the shipyard switches the option on.
                gos[i].SetActive(false);
                gos[i].transform.SetParent(boat, false);
                // The second price is a quarter by integer division: 420 gives 105.
                options.Add(GallusMesh.InitOption(gos[i], null, name(i), price(i), price(i) / 4, 0));
                Pick p = gos[i].AddComponent<Pick>();
                p.Dressing = d; p.Part = part; p.Index = i;
            }
            // activeOption 0 matches the option switched on below.
            custom.availableParts.Add(new BoatPart { category = 1, activeOption = 0, partOptions = options });
            return gos;
        }

        // The waterline setting has changed: every Gallus in a livery is charted again at once.
        internal static void WaterlineChanged()
        {
            // Ships whose root has been destroyed are dropped.
            _all.RemoveAll(d => d.Root == null);
            foreach (Dressing d in _all)
            {
                // Default has no chart to move.
                if (d.Wood == 0) continue;
                try { d.Apply(d.Wood, d.Coat, true); }
                catch (Exception ex) { d.Log.LogWarning("Gallus livery: " + ex.Message); }
            }
        }

        private static Texture2D Tex(string file, ManualLogSource log)
        {
            Texture2D t;
            // A cached texture that has since been destroyed reads as null and is loaded again.
            if (_tex.TryGetValue(file, out t) && t != null) return t;
            t = GallusDress.LoadTex(file, log);
            // Failed loads are not cached, so they are tried again.
            if (t != null) _tex[file] = t;
            return t;
        }

        private static float GlossOf(Material m)
        {
            // A material without _Glossiness counts as 0.
            return m != null && m.HasProperty("_Glossiness") ? m.GetFloat("_Glossiness") : 0f;
        }

        // The game's flat finish of a material of hers: for her white ash and cedar, that of the game's own under them.
        private static float FlatOf(Material m)
        {
            Material game;
            return GlossOf(m != null && GallusDress.GameMats.TryGetValue(m, out game) ? game : m);
        }

        // Sits on each option's GameObject: the shipyard switching it on puts it on her.
        internal class Pick : MonoBehaviour
        {
            internal Dressing Dressing;
            internal int Part, Index;

            private void OnEnable()
            {
                if (Dressing == null || Dressing.Root == null) return;
                try
                {
                    // Part 0 changes the wood and keeps the coat. Part 1 changes the coat and
                    // keeps the wood.
                    if (Part == 0) Dressing.Apply(Index, Dressing.Coat);
                    else Dressing.Apply(Dressing.Wood, Index);
                }
                catch (Exception ex) { Dressing.Log.LogWarning("Gallus livery: " + ex.Message + "\n" + ex.StackTrace); }
            }
        }

        // What one renderer of hers wore as built.
        private class Kept
        {
            public MeshFilter Filter;
            public Mesh Mesh, Charted;   // as built, and charted for a livery
            public Material[] Mats;
        }

        // One Gallus's finish: what she wears now and what she wore as built.
        internal class Dressing
        {
            public Transform Root;
            public ManualLogSource Log;
            public float DeckGloss, InsideGloss;
            public int Wood, Coat;
            private readonly Dictionary<Renderer, Kept> _kept = new Dictionary<Renderer, Kept>();
            private readonly Dictionary<string, Material> _mats = new Dictionary<string, Material>();
            private readonly HashSet<Mesh> _made = new HashSet<Mesh>();   // the meshes charted here for her
            private Mesh _hull, _trim;
            private float _deckFlat;
            private float _hullWl = float.NaN, _trimWl = float.NaN;
            private bool _trimPainted;

            internal void Apply(int wood, int coat, bool again = false)
            {
                // Nothing is redone unless the wood or coat changed, or again forces it.
                if (wood == Wood && coat == Coat && !again) return;
                bool newWood = wood != Wood;
                Wood = wood; Coat = coat;
                // An index out of range is clamped to the first or last livery.
                Livery lv = Liveries[Mathf.Clamp(wood, 0, Liveries.Length - 1)];
                // Coat 1 takes the deck and inside gloss given at registration. Any higher coat
                // takes Varnish.
                float outside = coat == 0 ? -1f : coat == 1 ? DeckGloss : Varnish;   // -1: the game's own flat finish
                float inside = coat == 0 ? -1f : coat == 1 ? InsideGloss : Varnish;
                List<string> said = new List<string>();

                MeshFilter hullF = GallusMesh.HullFilter(Root);
                GallusPlanks.Frame fr = new GallusPlanks.Frame();
                float depth = 0f;
                // Default is never charted, so the frame stays empty and depth stays 0.
                if (hullF != null && wood != 0) fr = Frame(hullF, out depth);

                // her hull: topsides above the waterline, bottom below, stem and sternpost bands in the trim's finish
                if (hullF != null)
                {
                    MeshRenderer r = hullF.GetComponent<MeshRenderer>();
                    Kept k = Keep(r);
                    Mesh mesh = null;
                    if (wood != 0)
                    {
                        // The chart is rebuilt only when the waterline has moved. The NaN start
                        // never equals a waterline, so the first livery always charts.
                        if (_hull == null || _hullWl != fr.wl)
                        {
                            string report;
                            Forget(_hull);
                            _hull = GallusPlanks.Hull(k.Mesh, hullF.transform, Root, fr, out report);
                            _hullWl = fr.wl;
                            said.Add("hull: " + report);
                        }
                        mesh = _hull;
                    }
                    // One picture per submesh, in order. Dress repeats the last one for any
                    // submesh beyond five.
                    Dress(r, mesh, wood == 0 ? null : new[] { lv.Top, lv.Bottom, lv.Trim, lv.Trim, lv.Bottom }, outside);
                    // Each scupper cut's OnEnable is run again on the mesh just put on her.
                    foreach (GallusFittings.ScupperCut cut in Root.GetComponentsInChildren<GallusFittings.ScupperCut>()) cut.OnEnable();
                }

                // her trim: rails and timbers in the trim's finish, her keel below the waterline in the bottom's
                MeshRenderer trimR = GallusMesh.SeenRenderer(Root, "GAL_trim");
                if (trimR != null && trimR.GetComponent<MeshFilter>() != null)
                {
                    Kept k = Keep(trimR);
                    Mesh mesh = null;
                    string[] tex = null;
                    if (wood != 0)
                    {
                        // Painted and timber trim are charted by different methods, so switching
                        // between them charts again.
                        if (_trim == null || _trimWl != fr.wl || _trimPainted != lv.Painted)
                        {
                            Forget(_trim);
                            _trim = lv.Painted ? GallusPlanks.Trim(k.Mesh, trimR.transform, Root, fr, KeelHalf, out _)
                                               : GallusPlanks.TrimTimber(k.Mesh, trimR.transform, Root, fr, KeelHalf);
                            _trimWl = fr.wl; _trimPainted = lv.Painted;
                        }
                        mesh = _trim;
                        int subs = mesh != null ? mesh.subMeshCount : k.Mats.Length;
                        tex = new string[subs];
                        // The last submesh is her keel in the bottom's picture, and the rest take
                        // the trim's. Three submeshes give trim, trim, bottom. With no chart,
                        // every material is in the trim's picture.
                        for (int i = 0; i < subs; i++) tex[i] = i == subs - 1 && mesh != null ? lv.Bottom : lv.Trim;
                    }
                    Dress(trimR, mesh, tex, outside);
                }

                // her rudder, and her masts and spars
                int spars = 0;
                foreach (MeshRenderer r in Root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (r == null || GallusMesh.UnderWalk(r.transform) || r.GetComponent<MeshFilter>() == null) continue;
                    string n = r.gameObject.name;
                    if (n.StartsWith("GAL_rudder"))
                    {
                        Kept k = Keep(r);
                        // The rudder chart is made once and kept, since it depends only on her
                        // length axis, not on the waterline.
                        if (wood != 0 && k.Charted == null) k.Charted = GallusPlanks.Rudder(k.Mesh, r.transform, Root, fr.L);
                        Dress(r, wood != 0 ? k.Charted : null, wood != 0 ? new[] { lv.Bottom } : null, outside);
                    }
                    else if (n.StartsWith("GAL_mast") || n.StartsWith("GAL_bowsprit"))
                    {
                        Kept k = Keep(r);
                        bool spruce = wood != 0 && SpruceMasts;
                        // A spar whose mesh is unreadable gets no chart and keeps her own mesh, in
                        // spruce.
                        if (spruce && k.Charted == null) k.Charted = Spar(k.Mesh);
                        // The weathered liveries (Teak 2) take weathered spruce.
                        Dress(r, spruce ? k.Charted : null, spruce ? new[] { lv.Teak == 2 ? "spruce_weathered.png" : "spruce.png" } : null, outside);
                        if (spruce) spars++;
                    }
                }

                // her decks: the livery's deck wood, or her own under the laid teak
                int decks = 0;
                foreach (MeshRenderer r in Root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (r == null || GallusMesh.UnderWalk(r.transform) || r.GetComponent<MeshFilter>() == null) continue;
                    Kept k;
                    bool known = _kept.TryGetValue(r, out k);
                    // Once a renderer is kept, its as-built first material is checked. Its current
                    // one may be a livery copy named "GAL_livery_…", which would no longer match
                    // "GAL_deck" after the first dressing.
                    Material first = known ? k.Mats[0] : r.sharedMaterial;
                    if (first == null || !first.name.StartsWith("GAL_deck")) continue;
                    // The first deck's as-built flat gloss is kept for the teak deck when there is
                    // no coat.
                    if (decks++ == 0) _deckFlat = FlatOf(first);
                    Dress(r, null, wood != 0 && lv.Deck != null ? new[] { lv.Deck } : null, outside);
                }
                foreach (MeshRenderer r in Root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // The laid teak pieces sit under GALLUS_TEAK_DECK. Their shared material takes
                    // the coat's sheen directly.
                    if (r == null || r.sharedMaterial == null || r.transform.parent == null || r.transform.parent.name != "GALLUS_TEAK_DECK") continue;
                    Material m = r.sharedMaterial;
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", outside < 0f ? _deckFlat : outside);
                }
                // The teak look changes only with the wood, so a coat-only change leaves it as it
                // is.
                if (newWood) GallusTeakDeck.SetLook(Root, wood != 0 ? lv.Teak : 0, wood != 0 && lv.Teak == 2);

                // her inside: the lining and the bulkheads that wear it
                foreach (MeshRenderer r in Root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (r == null || GallusMesh.UnderWalk(r.transform)) continue;
                    string n = r.gameObject.name;
                    if (n != "GALLUS_LINING" && !n.StartsWith("GALLUS_BULKHEAD")) continue;
                    Dress(r, null, wood != 0 && lv.Inside != null ? new[] { lv.Inside } : null, inside);
                }

                string look = wood == 0 ? "her own look" : lv.Name;
                string coatName = coat == 0 ? "no coat (the game's flat finish)" : Coats[coat] + " (sheen " + outside.ToString("F2") + " outside and on deck, " + inside.ToString("F2") + " inside)";
                Log.LogInfo("Gallus livery: '" + Root.name + "' in " + look + " under " + coatName
                    + (wood != 0 ? "; waterline at " + WaterlineShare.ToString("F2") + " of her " + depth.ToString("F2") + " m depth (y " + fr.wl.ToString("F2") + ")" : "")
                    + "; " + decks + " deck mesh(es) in " + (wood == 0 ? "her own wood" : lv.Teak == 2 ? "weathered teak" : lv.Teak == 1 ? "teak" : lv.Deck.Replace(".png", ""))
                    + "; " + spars + " spar(s) in spruce" + (wood != 0 && !SpruceMasts ? " (Spruce masts and spars is off)" : "")
                    + (said.Count > 0 ? "; " + string.Join("; ", said.ToArray()) : "") + (newWood || again ? "" : " (coat only)") + ".");
            }

            // Her hull's frame in her root's space: length and beam axes, her bow, and the waterline.
            private GallusPlanks.Frame Frame(MeshFilter hull, out float depth)
            {
                Kept k = Keep(hull.GetComponent<MeshRenderer>());
                Bounds b = GallusDress.Bounds(Root, hull.transform, k.Mesh);
                float bottom = b.min.y;
                MeshRenderer trim = GallusMesh.SeenRenderer(Root, "GAL_trim");
                MeshFilter tf = trim != null ? trim.GetComponent<MeshFilter>() : null;
                if (tf != null && tf.sharedMesh != null)
                {
                    // The kept, uncut mesh is used so a chart already put on her trim cannot move
                    // the keel bottom.
                    bottom = Mathf.Min(bottom, GallusDress.Bounds(Root, trim.transform, Keep(trim).Mesh).min.y);   // the bottom of her keel
                }
                GallusPlanks.Frame fr = new GallusPlanks.Frame();
                // Her length axis is the longer horizontal one: z (2) if z is not shorter than x,
                // else x (0).
                fr.L = b.size.z >= b.size.x ? 2 : 0;
                fr.B = fr.L == 2 ? 0 : 2;
                fr.midL = b.center[fr.L];
                fr.midB = b.center[fr.B];
                // Her bow is the hull's local +x, turned into her root's space. Its sign along the
                // length axis gives bowSign.
                Vector3 bow = Root.InverseTransformDirection(hull.transform.TransformDirection(Vector3.right));
                fr.bowSign = bow[fr.L] >= 0f ? 1f : -1f;
                depth = b.max.y - bottom;
                // For example, bottom -1.2, top 0.8 and share 0.5 give depth 2.0 and a waterline
                // at y -0.2.
                fr.wl = bottom + WaterlineShare * depth;
                return fr;
            }

            // A mesh charted here for an earlier waterline or trim is let go.
            private void Forget(Mesh m)
            {
                if (m == null) return;
                _made.Remove(m);
                // Destroy takes effect at the end of the frame.
                UnityEngine.Object.Destroy(m);
            }

            private Kept Keep(Renderer r)
            {
                Kept k;
                if (_kept.TryGetValue(r, out k)) return k;
                MeshFilter f = r.GetComponent<MeshFilter>();
                // The mesh is taken without scupper cuts, and the materials are those she wears at
                // first touch. A renderer must be kept before anything here dresses it, or a
                // livery copy would be kept as her own.
                k = new Kept { Filter = f, Mesh = f != null ? GallusFittings.ScupperCut.Uncut(f.sharedMesh) : null, Mats = r.sharedMaterials };
                _kept[r] = k;
                return k;
            }

            // Puts a charted mesh (or, for none, her own back in place of one charted here) and a finish for each
            // of its submeshes on a renderer of hers, under the coat's sheen (gloss below 0: the game's own).
            // No pictures: her own materials, coated. A mesh another fitting has put on her is left to it.
            private void Dress(Renderer r, Mesh mesh, string[] tex, float gloss)
            {
                Kept k = Keep(r);
                // Meshes charted here are recorded so Dress can tell them apart from another
                // fitting's.
                if (mesh != null) _made.Add(mesh);
                Mesh m = k.Filter != null ? k.Filter.sharedMesh : null;
                if (mesh != null) m = mesh;
                else if (m != null && _made.Contains(GallusFittings.ScupperCut.Uncut(m))) m = k.Mesh;
                if (k.Filter != null && k.Filter.sharedMesh != m) k.Filter.sharedMesh = m;
                // With pictures, there is one material per submesh of the mesh worn (at least
                // one). Without, there is one per as-built material.
                int subs = tex != null ? (m != null ? Mathf.Max(1, m.subMeshCount) : tex.Length) : k.Mats.Length;
                Material[] mats = new Material[subs];
                for (int i = 0; i < subs; i++)
                {
                    // Submeshes beyond her as-built materials reuse the last one. With two
                    // materials, submesh 4 copies material 1.
                    Material src = k.Mats.Length > 0 ? k.Mats[Mathf.Min(i, k.Mats.Length - 1)] : null;
                    string t = tex != null ? tex[Mathf.Min(i, tex.Length - 1)] : null;
                    // Tar always keeps the game's flat finish, whatever the coat.
                    mats[i] = Coated(src, t, t == Tar ? -1f : gloss);
                }
                r.sharedMaterials = mats;
            }

            private Material Coated(Material src, string tex, float gloss)
            {
                // her white ash and cedar uncoated: a copy in the game's own sheen
                if (src == null || (tex == null && gloss < 0f && !GallusDress.GameMats.ContainsKey(src))) return src;
                // Copies are shared by source material, picture and gloss to three decimals, so
                // dressing again reuses them.
                string key = src.GetInstanceID() + "|" + tex + "|" + gloss.ToString("F3");
                Material m;
                if (_mats.TryGetValue(key, out m) && m != null) return m;
                m = new Material(src);
                m.name = tex == null && gloss < 0f ? src.name : "GAL_livery_" + (tex != null ? tex.Replace(".png", "").Replace("livery_", "") : "coat") + (gloss >= 0f ? "_coated" : "");
                Texture2D t = tex != null ? Tex(tex, Log) : null;
                float g = gloss >= 0f ? gloss : FlatOf(src);
                if (t != null) GallusDress.Dress(m, t, g);
                else
                {
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", g);
                    // The gloss-map scale is set too, so a material whose smoothness comes from a
                    // map also takes the coat.
                    if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", g);
                }
                _mats[key] = m;
                return m;
            }

            // A spar charted with the grain along its length.
            private static Mesh Spar(Mesh src)
            {
                if (src == null || !src.isReadable) return null;
                Mesh m = UnityEngine.Object.Instantiate(src);
                m.name = src.name + "_spruce";
                Vector3 s = src.bounds.size;
                // The grain runs along the longest axis. Ties go to x, then y.
                int a = s.x >= s.y && s.x >= s.z ? 0 : s.y >= s.z ? 1 : 2;
                Vector3[] p = src.vertices;
                Vector2[] uv = new Vector2[p.Length];
                for (int i = 0; i < p.Length; i++)
                    uv[i] = new Vector2((p[i][(a + 1) % 3] + p[i][(a + 2) % 3]) / GallusPlanks.TimberTile, p[i][a] / GallusPlanks.LengthTile);
                m.uv = uv;
                return m;
            }
        }
    }
}
