using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace GallusHoldFix {
	internal static class GallusBowLadder {
		// A ladder under each loft hatch. It stands while its hatch is open and folds away
		// under the hatch when the hatch closes; clicking the ladder works the hatch.

		const float RailT = 0.025f, RailD = 0.08f;                       // rail stiffener, and its offset along the ladder's in-board depth
		const float TreadD = 0.11f, TreadT = 0.03f;                      // stock 'Dodger stairs' tread size
		const float StowDown = 3f;                                       // stowed hang angle below horizontal
		const string Name = "GALLUS_LOFT_LADDER";
		const float KneeKeep = 0.06f;                                    // overlap between the two panels at the fold

		// Builds the ladders on every setup of the boat: a visible copy on each hatch and,
		// where the walk copy holds the same setup, a walkable copy of its treads.
		internal static void Apply(Transform root, Transform walk, ManualLogSource log) {
			int made = 0;
			foreach (Transform setup in Setups(root)) {
				Transform walkSetup = walk != null ? FindDeep(walk, setup.name) : null;
				Material plain = PlainMaterial(setup);
				foreach (Spec sp in new Spec[] { Bow, Stern }) {
					GPButtonTrapdoor door = Hatch(setup, sp.hatch);
					// An existing ladder of this name is skipped before its walk copy is built, so
					// running Apply again adds no duplicates.
					if (door == null || setup.Find(Name + "_" + sp.key) != null) continue;

					GameObject walkGroup = walkSetup != null ? BuildWalk(walkSetup, sp) : null;
					BuildSeen(setup, sp, plain, walkGroup, door, root);
					made++;
					log.LogInfo("Gallus loft ladder: '" + root.name + "' " + setup.name + " " + sp.key.ToLower()
						+ " hatch - " + sp.treads + " treads, stows under the hatch and works with it"
						+ (walkSetup != null ? ", walkable" : ", NO walk copy found (seen only)") + ".");
				}
				// Where she has a stern hatch, the stern ladder replaces her stock stern stairs.
				if (Hatch(setup, Stern.hatch) != null) PutAwayStockStairs(setup, walkSetup, log);
			}
			// This also fires on a re-run when every ladder already existed.
			if (made == 0) log.LogWarning("Gallus loft ladder: no hatches found on '" + root.name + "' - no ladders.");
		}

		// Hides the stock stern stairs (the GAL_stairs meshes) and their walk colliders,
		// along with the foot ramp.
		static void PutAwayStockStairs(Transform setup, Transform walkSetup, ManualLogSource log) {
			int n = 0;
			foreach (MeshRenderer mr in setup.GetComponentsInChildren<MeshRenderer>(true)) {
				MeshFilter mf = mr.GetComponent<MeshFilter>();
				if (mf != null && mf.sharedMesh != null && mf.sharedMesh.name.StartsWith("GAL_stairs")) {
					mr.enabled = false;
					n++;
				}
			}
			// and its floor-bearing stand-in, which GallusHoldFix fits under every hatch
			if (walkSetup != null) foreach (Collider col in walkSetup.GetComponentsInChildren<Collider>(true)) {
				MeshCollider mc = col as MeshCollider;
				if ((mc != null && mc.sharedMesh != null && mc.sharedMesh.name.StartsWith("GAL_stairs"))
					|| col.gameObject.name == "GALLUS_HOLDFIX_RAMP") { col.enabled = false; n++; }
			}
			log.LogInfo("Gallus loft ladder: " + setup.name + " - her stock stern stairs and the foot ramp put away (" + n + " part(s)).");
		}

		static GPButtonTrapdoor Hatch(Transform setup, string key) {
			// Only the pleasure and fisher setups are limited to their own hatch. Any other setup
			// takes the first matching hatch anywhere under the boat's root.
			string variant = setup.name.EndsWith("pleasure") ? "_P_" : setup.name.EndsWith("fisher") ? "_F_" : "";
			foreach (GPButtonTrapdoor t in setup.root.GetComponentsInChildren<GPButtonTrapdoor>(true)) {
				if (t == null || !t.gameObject.name.Contains(key)) continue;
				if (variant != "" && !t.gameObject.name.Contains(variant)) continue; // the setup's own variant only
				return t;
			}
			return null;
		}

		static List<Transform> Setups(Transform root) {
			List<Transform> ss = new List<Transform>();
			foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) {
				if (!t.name.StartsWith("SETUP ")) continue;
				bool inWalk = false;
				// Setups inside a WALK copy are left out, so only visible setups get a seen
				// ladder.
				for (Transform p = t; p != null; p = p.parent) if (p.name.StartsWith("WALK ")) inWalk = true;
				if (!inWalk) ss.Add(t);
			}
			return ss;
		}

		static Transform FindDeep(Transform t, string name) {
			if (t.name == name) return t;
			foreach (Transform c in t) { Transform r = FindDeep(c, name); if (r != null) return r; }
			return null;
		}

		// A copy of this boat's own trim material, untextured and plank brown, so no
		// variant texture reaches the ladder.
		static Material PlainMaterial(Transform setup) {
			foreach (MeshRenderer mr in setup.root.GetComponentsInChildren<MeshRenderer>(true)) {
				if (mr == null || mr.gameObject.name != "GAL_trim" || mr.sharedMaterial == null) continue;
				// The shared trim material is copied, so recolouring it leaves the boat's own trim
				// alone. With no GAL_trim found this returns null and the pieces keep the default
				// material.
				Material m = new Material(mr.sharedMaterial);
				m.name = "GAL_loft_ladder_plain";
				m.mainTexture = null;
				if (m.HasProperty("_Color")) m.color = new Color(0.45f, 0.32f, 0.22f);
				return m;
			}
			return null;
		}

		// Along the ladder's own axis, and its thickness axis.
		static Vector3 Along(Spec sp) { return (sp.top - sp.foot).normalized; }
		/// <summary>
		/// This is the horizontal perpendicular to the ladder, Along turned 90 degrees about y.
		/// </summary>
		static Vector3 Depth(Spec sp) { Vector3 a = Along(sp); return new Vector3(-a.z, 0f, a.x); }

		// Either the walk stand-in or one part of the visible copy: stringers both sides and
		// the treads that fall inside the s0..s1 stretch.
		static List<Box> Section(Spec sp, float s0, float s1, bool forWalk, bool rails = true) {
			List<Box> bs = new List<Box>();
			Vector3 a = Along(sp), d = Depth(sp), up = new Vector3(0f, 1f, 0f);
			Vector3 p0 = sp.foot + (sp.top - sp.foot) * s0, p1 = sp.foot + (sp.top - sp.foot) * s1;
			float halfLength = (p1 - p0).magnitude * 0.5f;

			// the two stringers, on the visible copy only, unless left out
			if (!forWalk && rails) foreach (float side in new[] { -1f, 1f }) {
				// Stringers sit just past the tread ends along y, half + RailT/2 out, over the
				// full section length.
				bs.Add(new Box { c = (p0 + p1) * 0.5f + up * (side * (sp.half + RailT * 0.5f)),
					a = a, b = up, d = d, h = new Vector3(halfLength, RailT * 0.5f, RailD * 0.5f) });
			}

			// which way along x the ladder climbs
			float right = Mathf.Sign(sp.top.x - sp.foot.x);
			for (int i = 0; i < sp.treads; i++) {
				// Treads are spread evenly from first to the top. The bow gives 0.10, 0.28, 0.46,
				// 0.64, 0.82 and 1.00; the stern gives sixths from 1/6 to 1. Max(1, ...) keeps a
				// single tread from dividing by zero.
				float f = sp.first + i * (1f - sp.first) / Mathf.Max(1, sp.treads - 1);
				// A section holds treads above s0 and up to s1, so a tread at exactly 0.5 goes to
				// the lower panel. The stern's 0.44..0.5 rung section gets that tread alone.
				if (f <= s0 + 0.0001f || f > s1 + 0.0001f) continue;
				Vector3 c = sp.foot + (sp.top - sp.foot) * f;
				// Walk treads are 0.24 deep instead of 0.11 and are moved 0.04 toward the foot's
				// side in x.
				float w = forWalk ? 0.24f : TreadD;              // walk copy is sized separately for solid underfoot read
				float x = forWalk ? c.x - 0.04f * right : c.x;
				bs.Add(new Box {
					c = new Vector3(x, 0f, c.z - TreadT * 0.5f),
					a = Vector3.right, b = up, d = new Vector3(0f, 0f, 1f),
					h = new Vector3(w * 0.5f, sp.half, TreadT * 0.5f)
				});
			}
			return bs;
		}

		// The visible copy: an upper panel hung from the hatch, and a lower panel on a knee
		// at the middle of the ladder that folds up against it when stowed.
		static void BuildSeen(Transform setup, Spec sp, Material mat, GameObject walkGroup, GPButtonTrapdoor door, Transform boat) {
			GameObject g = new GameObject(Name + "_" + sp.key);
			g.layer = setup.gameObject.layer;
			g.transform.SetParent(setup, false);
			g.transform.localPosition = sp.top;
			// Stowed, the ladder hangs 3 degrees below horizontal along her fore-and-aft line.
			{
				Vector3 down = (sp.foot - sp.top).normalized;
				float lean = StowDown * Mathf.Deg2Rad;
				// With 3 degrees this is (±0.9986, 0, -0.0523): level along x toward the foot's
				// side, tipped slightly toward -z.
				Vector3 ideal = new Vector3(Mathf.Sign(down.x) * Mathf.Cos(lean), 0f, -Mathf.Sin(lean));
				Quaternion flip = Quaternion.FromToRotation(down, ideal);
				Vector3 inward = Depth(sp); if ((flip * inward).z > 0f) inward = -inward;

				GameObject upper = MeshPiece(g.transform,
					Name + "_" + sp.key + "_UPPER", sp.top, Section(sp, 0.5f, 1f, false, true), mat);
				// The knee pivot sits RailD off the ladder line on the side that faces -z when
				// stowed, so the lower panel folds about that point.
				Vector3 throughLower = sp.foot + (sp.top - sp.foot) * 0.5f + inward * RailD;
				GameObject knee = new GameObject(Name + "_" + sp.key + "_KNEE");
				knee.layer = setup.gameObject.layer;
				knee.transform.SetParent(g.transform, false);
				knee.transform.localPosition = throughLower - sp.top;
				GameObject lower = MeshPiece(knee.transform,
					Name + "_" + sp.key + "_LOWER", throughLower, Section(sp, 0f, 0.5f, false, true), mat);
				LadderFold fold = g.AddComponent<LadderFold>();
				fold.walkGroup = walkGroup; fold.knee = knee.transform; fold.door = door;
				fold.upperStowed = flip;
				fold.hang = down;                      // upper panel direction as built
				fold.kneeStowed = Quaternion.AngleAxis(180f, new Vector3(0f, 1f, 0f));
				// which way the knee swings to stow, fixed here once per ladder
				Vector3 hangAxis = new Vector3(0f, 1f, 0f);
				// 0.22 matches the upper panel's swing when the knee is at 90 degrees: Pose turns
				// the knee halfway at _t = 0.3125, where SmoothStep gives about 0.23. The knee's
				// sign is picked from the side whose lower panel then lies lower in z.
				Quaternion sample = Quaternion.Slerp(flip, Quaternion.identity, 0.22f);
				float cw = (sample * (Quaternion.AngleAxis(90f, hangAxis) * down)).z;
				float ccw = (sample * (Quaternion.AngleAxis(-90f, hangAxis) * down)).z;
				fold.kneeSign = cw < ccw ? 1f : -1f;

				// The stern ladder carries a spare rung at its middle, shown when an aft-cabin
				// deck cuts it down to its top half; the lower walk treads go with the lower half.
				GameObject rungPiece = null;
				if (sp.key == Stern.key) {
					List<Box> rung = Section(sp, 0.44f, 0.5f, false, false);
					if (rung.Count > 0) {
						rungPiece = MeshPiece(g.transform, Name + "_" + sp.key + "_RUNG", sp.top, rung, mat);
						rungPiece.SetActive(false);
					}
					fold.boat = boat; fold.rung = rungPiece;
					fold.lowerWalk = new List<GameObject>();
					if (walkGroup != null) {
						for (int i = 0; i < sp.treads && i < walkGroup.transform.childCount; i++) {
							float f = sp.first + i * (1f - sp.first) / Mathf.Max(1, sp.treads - 1);
							// Child i of the walk group is tread i, because the walk section has
							// no stringers and every f lies in 0..1. On the stern this takes the
							// 1/6 and 1/3 treads; the 0.5 tread stays, matching the spare rung.
							if (f <= 0.44f + 0.0001f) fold.lowerWalk.Add(walkGroup.transform.GetChild(i).gameObject);
						}
					}
				}

				foreach (GameObject p in new GameObject[] { upper, lower, rungPiece }) {
					if (p == null) continue;
					LadderFoldButton b = p.AddComponent<LadderFoldButton>();
					if (b != null) { b.lookText = ""; b.description = ""; b.fold = fold; }
				}
			}
		}

		// Her stern ladder, found under the boat. Null when she has none.
		internal static LadderFold SternLadder(Transform boat) {
			if (boat == null) return null;
			// Only active ladders are searched, and only stern ladders have boat set, so a bow
			// ladder never matches.
			foreach (LadderFold f in boat.GetComponentsInChildren<LadderFold>(false))
				if (f != null && f.boat == boat) return f;
			return null;
		}

		// The walkable copy: one box collider per tread, under the setup's walk copy.
		static GameObject BuildWalk(Transform walkSetup, Spec sp) {
			GameObject w = new GameObject(Name + "_" + sp.key);
			w.layer = walkSetup.gameObject.layer;
			w.transform.SetParent(walkSetup, false);
			int i = 0;
			foreach (Box bx in Section(sp, 0f, 1f, true)) {
				GameObject p = new GameObject(w.name + "_" + i++);
				p.layer = walkSetup.gameObject.layer;
				p.transform.SetParent(w.transform, false);
				p.transform.localPosition = bx.c;
				// Local z goes to d and local y to d × a, which is b for these axes, so the
				// collider's size follows the Box's h.
				p.transform.localRotation = Quaternion.LookRotation(bx.d, Vector3.Cross(bx.d, bx.a));
				p.AddComponent<BoxCollider>().size = bx.h * 2f;
			}
			return w;
		}

		// A box of solid geometry: local x along a, y along b, z along d, centre c, half-size h.
		struct Box { public Vector3 c, a, b, d, h; }
		static readonly Spec Bow = new Spec { key = "BOW", hatch = "fore_hatch",
			top = new Vector3(4.46f, 0f, 0.70f), foot = new Vector3(3.62f, 0f, -0.80f), treads = 6, half = 0.25f, first = 0.10f };
		static readonly Spec Stern = new Spec { key = "STERN", hatch = "aft_hatch",
			top = new Vector3(-3.58f, 0f, 0.44f), foot = new Vector3(-2.70f, 0f, -1.16f), treads = 6, half = 0.27f, first = 0.50f / 3f };

		struct Spec {
			public string key, hatch; public Vector3 top, foot; public int treads; public float half, first;
		}

		internal class LadderFold : MonoBehaviour {

			// Swings the ladder between stowed and standing with its hatch; the lower
			// panel folds on its knee.
			public GameObject walkGroup;
			public Transform knee;
			public GPButtonTrapdoor door;
			public Quaternion upperStowed, kneeStowed;
			public Vector3 hang;
			static System.Reflection.MethodInfo _activate;
			static System.Reflection.FieldInfo _inMotion;
			GallusCargoHatch.LidFold _hatch;
			Quaternion _stowHatch;
			public Transform boat; public GameObject rung;
			public List<GameObject> lowerWalk;
			internal bool lift;
			static System.Reflection.FieldInfo _walkColField;
			float _nextWalkCheck;
			internal float Down01 { get { return Mathf.Clamp01(_t); } }
			void Half() {
				if (boat == null) return;
				bool cabin = GallusPlatforms.AftCabinFitted(boat);
				// _half starts at -1, so the first Update always applies the cabin state; after
				// that it only acts on a change.
				if ((cabin ? 1 : 0) == _half) return;
				_half = cabin ? 1 : 0;
				if (knee != null && knee.gameObject.activeSelf == cabin) knee.gameObject.SetActive(!cabin);
				if (rung != null && rung.activeSelf != cabin) rung.SetActive(cabin);
				if (lowerWalk != null) foreach (GameObject t in lowerWalk) {
					if (t != null && t.activeSelf == cabin) t.SetActive(!cabin);
				}
				if (GallusHoldFixPlugin.Log != null) GallusHoldFixPlugin.Log.LogInfo("Gallus loft ladder: the stern ladder is " +
					(cabin ? "its top half only - an aft-cabin deck is fitted under it, the lower half and " + (lowerWalk != null ? lowerWalk.Count : 0).ToString() + " lower tread(s) put away" : "whole - no aft-cabin deck under it") + ".");
			}
			internal void SetCompanionway(GallusCargoHatch.LidFold hatch, Vector3 face) {
				// With a hatch lid carrying the ladder, the trapdoor is put away.
				_hatch = hatch;
				// The lid's stowed pose turns the as-built hang onto the lid face. It needs a
				// nonzero hang.
				if (hatch != null && hang.sqrMagnitude > 0f) _stowHatch = Quaternion.FromToRotation(hang, face.normalized);
				if (door != null && door.gameObject.activeSelf != (hatch == null)) door.gameObject.SetActive(hatch == null);
				TrapdoorWalk(hatch == null);
				// Before the first Update, _t is negative and Update does the first pose.
				if (_t >= 0f) Pose();
			}
			void TrapdoorWalk(bool on) {
				if (door == null) return;
				// the loft trapdoor's walkable collider copy
				if (_walkColField == null) _walkColField = typeof(GPButtonTrapdoor).GetField("walkCol", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
				Transform wc = _walkColField != null ? _walkColField.GetValue(door) as Transform : null;
				if (wc != null && wc.gameObject.activeSelf != on) wc.gameObject.SetActive(on);
			}
			internal void Click() {
				if (_hatch != null) { _hatch.Click(); return; }
				if (door == null) return;
				if (_inMotion == null) _inMotion = typeof(GPButtonTrapdoor).GetField("inMotion", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
				// Clicks are ignored while the trapdoor is moving. If the field can't be found,
				// this check is skipped.
				if (_inMotion != null && (bool)_inMotion.GetValue(door)) return;
				if (_activate == null) _activate = typeof(GPButtonTrapdoor).GetMethod("OnActivate", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
				if (_activate != null) _activate.Invoke(door, null);
			}
			void Update() {
				Half();
				// With no trapdoor the ladder counts as open; lift always stows it.
				bool open = (_hatch != null ? _hatch.open : (door == null || door.IsOpen())) && !lift;
				// While a lid carries the ladder, the trapdoor's walk collider is forced off again
				// once a second.
				if (_hatch != null && Time.time > _nextWalkCheck) { _nextWalkCheck = Time.time + 1f; TrapdoorWalk(false); }
				float target = open ? 1f : 0f;
				// The first pose snaps to the target; later changes move at full travel per 1.2 s.
				if (_t < 0f) { _t = target; Pose(); }
				else if (_t != target) { _t = Mathf.MoveTowards(_t, target, Time.deltaTime / 1.2f); Pose(); }
				// the walkable treads only while the ladder stands fully
				bool stand = _t >= 0.999f;
				// The treads are walkable only once _t reaches 0.999.
				if (walkGroup != null && walkGroup.activeSelf != stand) walkGroup.SetActive(stand);
			}
			void Pose() {
				float s = Mathf.SmoothStep(0f, 1f, _t);
				transform.localRotation = Quaternion.Slerp(_hatch != null ? _stowHatch : upperStowed, Quaternion.identity, s);
				// the knee unfolds over the first part of the swing
				float r = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_t * 1.6f));
				if (knee != null) knee.localRotation = Quaternion.AngleAxis(kneeSign * 180f * (1f - r), new Vector3(0f, 1f, 0f));
			}
			float _t = -1f;
			public float kneeSign = 1f; int _half = -1;
		}

		// Clicking the ladder itself works her hatch.
		internal class LadderFoldButton : GoPointerButton {
			internal LadderFold fold;
			public override void OnActivate(GoPointer activatingPointer) { if (fold != null) fold.Click(); }
		}

		static GameObject MeshPiece(Transform parent, string name, Vector3 origin, List<Box> boxes, Material mat) {
			GameObject g = new GameObject(name);
			g.layer = parent.gameObject.layer;
			g.transform.SetParent(parent, false);
			List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
			List<Vector2> u = new List<Vector2>(); List<int> t = new List<int>();
			foreach (Box bx0 in boxes) {
				// Vertices are made relative to origin, which must equal the parent's position in
				// setup space. That is sp.top for the upper panel and rung, and throughLower for
				// the knee.
				Box bx = bx0; bx.c -= origin;
				AddBox(bx, v, n, u, t);
			}
			Mesh m = new Mesh();
			m.name = "GAL_loft_ladder";
			m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, u); m.SetTriangles(t, 0);
			m.RecalculateBounds();
			g.AddComponent<MeshFilter>().sharedMesh = m;
			MeshRenderer mr = g.AddComponent<MeshRenderer>();
			if (mat != null) mr.sharedMaterial = mat;
			BoxCollider col = g.AddComponent<BoxCollider>();
			// The trigger is padded 0.02 per side beyond the mesh bounds.
			col.center = m.bounds.center; col.size = m.bounds.size + new Vector3(0.04f, 0.04f, 0.04f);
			col.isTrigger = true; // points at it, not across it
			return g;
		}

		static void AddBox(Box bx, List<Vector3> P, List<Vector3> N, List<Vector2> U, List<int> T) {
			Vector3[] axes = { bx.a, bx.b, bx.d };
			float[] half = { bx.h.x, bx.h.y, bx.h.z };
			// Each face is emitted twice, once per winding with the normal flipped, so it shows
			// from both sides. That gives 48 vertices and 24 triangles per box.
			for (int i = 0; i < 3; i++) for (int sgn = -1; sgn <= 1; sgn += 2) {
				Vector3 n0 = axes[i] * sgn, p0 = axes[(i + 1) % 3], p1 = axes[(i + 2) % 3];
				float h2 = half[(i + 1) % 3], h3 = half[(i + 2) % 3];
				Vector3 fc = bx.c + n0 * half[i];
				Vector3 fn = Vector3.Cross(p0, p1).normalized;
				foreach (int winding in new[] { 1, -1 }) {
					int b = P.Count;
					P.Add(fc - p0 * h2 - p1 * h3); P.Add(fc + p0 * h2 - p1 * h3);
					P.Add(fc + p0 * h2 + p1 * h3); P.Add(fc - p0 * h2 + p1 * h3);
					for (int k = 0; k < 4; k++) N.Add(fn * winding);
					// 1.2m texel
					U.Add(new Vector2(0f, 0f)); U.Add(new Vector2(h2 * 2f / 1.2f, 0f));
					U.Add(new Vector2(h2 * 2f / 1.2f, h3 * 2f / 1.2f)); U.Add(new Vector2(0f, h3 * 2f / 1.2f));
					if (winding > 0) { T.Add(b); T.Add(b + 1); T.Add(b + 2); T.Add(b); T.Add(b + 2); T.Add(b + 3); }
					else { T.Add(b); T.Add(b + 2); T.Add(b + 1); T.Add(b); T.Add(b + 3); T.Add(b + 2); }
				}
			}
		}
	}
}
