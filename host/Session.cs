/*
 * Builds a throwaway BepInEx tree in the temp folder, points the console at one line-splitting
 * writer, makes the player and starts the plugins, then answers text commands against that scene.
 * Run splits a line into words, dispatches the lowercased verb through Do and gathers in the _run
 * buffer every console line written meanwhile, followed by the answer. Usage errors are thrown as
 * Mistake and come back as the answer, so a bad command never ends the session. Only one session
 * lives at a time: constructing one disposes the one before, and Dispose strips the Harmony
 * patches, the pre-cull hook and the scene roots before giving the console back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GallusHost
{
    // The start: lays out a BepInEx folder with the plugins, makes the scene the game would (camera,
    // player, pointer), runs the chainloader and one frame, then does the host's commands on the
    // stand-in game. Everything written to the console meanwhile (the plugins' log lines, Unity's)
    // is kept in Log and handed back with each command's answer.
    public sealed class Session : IDisposable
    {
        /// <summary>
        /// The plugin's GUID: the key looked up in Chainloader.PluginInfos by Plugin, and the name
        /// of its config file under Paths.ConfigPath.
        /// </summary>
        public const string Guid = "com.alsatra.sailwind.gallusholdfix";

        /// <summary>
        /// The live session; a new one disposes it first, so two never share the console or the
        /// scene.
        /// </summary>
        private static Session _current;
        /// <summary>
        /// The console writers from before the capture, put back in Dispose.
        /// </summary>
        private readonly TextWriter _out, _err;
        /// <summary>
        /// Lines written during the current Run; cleared as each Run starts, so construction's
        /// lines reach the caller only through Log.
        /// </summary>
        private readonly StringBuilder _run = new StringBuilder();

        public Transform Boat { get; private set; }
        public string ConfigFile { get; }
        public string BepInExRoot { get; }
        /// <summary>
        /// Every captured line since construction, the chainloader's and the start's included;
        /// Program prints it before the first command.
        /// </summary>
        public List<string> Log { get; } = new List<string>();
        /// <summary>
        /// Makes Dispose run its teardown once.
        /// </summary>
        private bool _disposed;

        public Session() : this(null) { }

        // beforeStart gets the BepInEx root folder, to change its files before the chainloader runs.
        public Session(Action<string> beforeStart)
        {
            // Disposing the earlier session first restores the real console writers, so _out and
            // _err below are not that session's LineWriter.
            _current?.Dispose();
            _current = this;
            // The folder stays until the process ends: the plugin keeps paths into it in its statics.
            string temp = Path.Combine(Path.GetTempPath(), "gallus-host-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
            // Deletion at exit swallows every error, so a folder that cannot go never disturbs the
            // exit.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(temp, true); } catch (Exception) { } };
            BepInExRoot = Path.Combine(temp, "BepInEx");
            // CopyDir throws when plugins-staged is missing beside the host's binaries.
            CopyDir(Path.Combine(AppContext.BaseDirectory, "plugins-staged"), Path.Combine(BepInExRoot, "plugins"));
            Directory.CreateDirectory(Path.Combine(BepInExRoot, "config"));
            // Runs before Paths.SetRoot and the chainloader, so whatever it writes is in place
            // when the plugins start.
            beforeStart?.Invoke(BepInExRoot);
            Paths.SetRoot(BepInExRoot);
            // Only a path: the file exists once the plugin or beforeStart writes it.
            ConfigFile = Path.Combine(Paths.ConfigPath, Guid + ".cfg");

            _out = Console.Out;
            _err = Console.Error;
            // Out and Error share one writer, so a line from either stream becomes one entry in
            // Log; text with no newline yet waits in the writer.
            TextWriter capture = new LineWriter(Written);
            Console.SetOut(capture);
            Console.SetError(capture);

            // These statics outlive a session, so a new one resets what an earlier one may have
            // left set.
            PlayerCrouching.CrouchHeld = false;
            GameState.currentBoat = null;
            // Made before the chainloader starts, so the player is in the scene when the plugins'
            // Awake runs.
            Player.Make();      // the player's body, with the camera and the pointer
            Chainloader.Start(Paths.PluginPath);
            Engine.RunFrame();

            // Nothing here calls NANDFixes' shipyard text wrap, so the start runs it once on a long
            // text: with the plugin's wrap guard its nested call is skipped (1 run, not 2).
            Type wrap = AccessTools.TypeByName("NANDFixes.Patches.ShipyardTextWrap+OrderTextPatch");
            // Null when NANDFixes is not among the staged plugins; the step is then skipped. The
            // '+' names the nested patch class.
            if (wrap != null)
            {
                // Calls is a static counter on the patch class: the difference across the one
                // Invoke is how often Prefix ran, e.g. 7 before and 8 after prints 1.
                int before = (int)wrap.GetField("Calls").GetValue(null);
                wrap.GetMethod("Prefix").Invoke(null, new object[] { "Cargo Hatch: Deck House and Hooded Companionway over the aft hatch, 1200 crowns" });
                // Handed to Written directly, so it lands in Log like a printed line.
                Written("[Host] NANDFixes' shipyard text wrap run once: its Prefix ran " + ((int)wrap.GetField("Calls").GetValue(null) - before) + " time(s).");
            }
        }

        // Does one command and returns what it printed: log lines, then its answer.
        public string Run(string command)
        {
            _run.Clear();
            string answer;
            // A Mistake is answered by its message alone; any other exception becomes "Failed:
            // Type: message", and the session goes on.
            try
            {
                List<string> words = Split(command);
                // Only the verb is lowercased; arguments keep their case, since names and setting
                // keys are matched as given. A line of spaces gives no words and an empty answer.
                answer = words.Count == 0 ? "" : Do(words[0].ToLowerInvariant(), words.Skip(1).ToArray());
            }
            catch (Mistake m) { answer = m.Message; }
            catch (Exception e) { answer = "Failed: " + e.GetType().Name + ": " + e.Message; }
            // An empty answer adds no line, leaving only the log lines.
            if (answer.Length > 0) _run.AppendLine(answer);
            return _run.ToString();
        }

        private string Do(string verb, string[] a)
        {
            switch (verb)
            {
                case "load":
                    // One Gallus at a time: the one loaded before goes, as when the game loads a save.
                    if (Boat != null) UnityEngine.Object.DestroyImmediate(Boat.gameObject);
                    Boat = GallusShip.Spawn();
                    Engine.RunFrame();
                    return "A Gallus is loaded: '" + Boat.name + "', " + Shipyard.Parts(Boat).Count + " shipyard part(s).";
                case "parts":
                    // One line per part: index, name, then each option as "j name", "?" for a null
                    // option and " *" on the active one, e.g. "0 Cargo Hatch: 0 Cargo Hatch: Open
                    // *, 1 Cargo Hatch: Deck House".
                    return string.Join("\n", Shipyard.Parts(Loaded()).Select((p, i) => i + " " + PartName(p) + ": " + string.Join(", ", p.partOptions.Select((o, j) => j + " " + (o != null ? o.optionName : "?") + (j == p.activeOption ? " *" : "")))));
                case "buy":
                    Need(a, 2, "buy PART OPTION");
                    List<BoatPart> all = Shipyard.Parts(Loaded());
                    // Part and option are each given by position or by name; option names are
                    // matched whole, "Part: " prefix included, and a null option gets "" so no
                    // name reaches it.
                    int part = Index(a[0], all.Select(PartName).ToList(), "part");
                    int option = Index(a[1], all[part].partOptions.Select(o => o != null ? o.optionName : "").ToList(), "option of " + PartName(all[part]));
                    // Buy returns null when the fitting goes ahead, otherwise the reason it was
                    // refused.
                    string refused = Shipyard.Buy(Boat, part, option);
                    if (refused != null) return "Refused: " + refused + ".";
                    Engine.RunFrame();
                    return "Fitted '" + all[part].partOptions[option].optionName + "' (part " + part + ", option " + option + ").";
                case "click":
                    Need(a, 1, "click NAME");
                    // Only active objects carrying a GoPointerButton; when several share the name,
                    // the first in All's order is clicked.
                    Transform button = All().FirstOrDefault(t => t.name == a[0] && t.gameObject.activeInHierarchy && t.GetComponent<GoPointerButton>() != null);
                    if (button == null) throw new Mistake("No active object named '" + a[0] + "' with a button.");
                    UnityEngine.Object.FindObjectOfType<GoPointer>().Click(button.gameObject);
                    Engine.RunFor(2f);
                    return "Clicked '" + a[0] + "'; ran 2 s of game time so it finishes moving.";
                case "board":
                    Player.Board(Loaded());
                    Engine.RunFrame();
                    return "The body is aboard her, feet at " + Body.transform.position.ToString("F2") + ".";
                case "ashore":
                    Player.Ashore();
                    Engine.RunFrame();
                    return "The body is ashore, feet at " + Body.transform.position.ToString("F2") + ".";
                case "crouch":
                    // OnOff accepts exactly the lowercase words on and off.
                    PlayerCrouching.CrouchHeld = OnOff(a, "crouch on|off");
                    Engine.RunFrame();
                    return "Crouch key " + (PlayerCrouching.CrouchHeld ? "held" : "let go") + "; body height " + Body.height.ToString("F2") + " m.";
                case "ground":
                    Body.isGrounded = OnOff(a, "ground on|off");
                    Engine.RunFrame();
                    return "The body is " + (Body.isGrounded ? "on its feet" : "in the air") + "; height " + Body.height.ToString("F2") + " m.";
                case "walk":
                    Vector3 by = Point(a);
                    // Splits the move into frames of at most 1.5 m/s: (3,0,0) at a 0.02 s frame
                    // gives ceil(3 / 0.03) = 100 frames; a zero move still runs one frame.
                    int steps = Mathf.Max(1, Mathf.CeilToInt(by.magnitude / (1.5f * Time.deltaTime)));
                    OVRPlayerController driver = Body.GetComponent<OVRPlayerController>();
                    // The velocity makes the steps together cover by exactly: 3 / (100 * 0.02) =
                    // 1.5 m/s, and it is zeroed afterwards so the body stops.
                    driver.Drive(by / (steps * Time.deltaTime));
                    Engine.RunFrames(steps);
                    driver.Drive(Vector3.zero);
                    return "Walked " + steps + " frame(s); feet at " + Body.transform.position.ToString("F2") + ", body height " + Body.height.ToString("F2") + " m.";
                case "moveboat":
                    Vector3 shift = Point(a);
                    Loaded().position += shift;
                    Engine.RunFrame();
                    return "She is moved by " + shift.ToString("F2") + " to " + Boat.position.ToString("F2") + ".";
                case "rain":
                    Vector3 at = Point(a);
                    Rain rain = UnityEngine.Object.FindObjectOfType<Rain>();
                    rain.Splash(at);
                    Engine.RunFrame();
                    return "A splash at " + at.ToString("F2") + "; " + rain.GetComponentInChildren<ParticleSystem>().particleCount + " splash particle(s) left.";
                case "hold":
                    Need(a, 2, "hold NAME SCALE");
                    // The collider must be on the named object itself; the first active one of
                    // that name that has one is used.
                    Collider against = All().Where(t => t.name == a[0] && t.gameObject.activeInHierarchy).Select(t => t.GetComponent<Collider>()).FirstOrDefault(c => c != null);
                    if (against == null) throw new Mistake("No active object named '" + a[0] + "' with a collider.");
                    return Hold(against, Number(a[1]));
                case "key":
                    Need(a, 1, "key KEYS (e.g. key LeftAlt+Z)");
                    // Keys are KeyCode names joined by '+', read case-insensitively; an unknown
                    // name or None throws a Mistake from inside the lambda.
                    KeyCode[] keys = a[0].Split('+').Select(k => Enum.TryParse(k, true, out KeyCode c) && c != KeyCode.None ? c : throw new Mistake("Unknown key '" + k + "'.")).ToArray();
                    Input.Hold(keys);
                    Engine.RunFrames(2);
                    return "Held " + string.Join("+", keys) + " for one frame, then let go.";
                case "set":
                    Need(a, 3, "set SECTION KEY VALUE");
                    // Section and key must match exactly; Plugin throws a Mistake when the plugin
                    // did not start.
                    ConfigEntryBase entry = Plugin.Config.Where(e => e.Key.Section == a[0] && e.Key.Key == a[1]).Select(e => e.Value).FirstOrDefault();
                    if (entry == null) throw new Mistake("No setting [" + a[0] + "] " + a[1] + ".");
                    object value;
                    // Text is parsed to the setting's own type; the entry then clamps to its
                    // range, so the value echoed back is the one kept, e.g. 5 on a 0 to 2 range
                    // prints 2.
                    try { value = TomlTypeConverter.ConvertToValue(a[2], entry.SettingType); }
                    catch (Exception) { throw new Mistake("Not a " + entry.SettingType.Name + ": '" + a[2] + "'."); }
                    entry.BoxedValue = value;
                    return "[" + a[0] + "] " + a[1] + " = " + entry.GetSerializedValue();
                case "frames":
                    Need(a, 1, "frames N");
                    // Zero is accepted and runs no frames.
                    if (!int.TryParse(a[0], out int n) || n < 0) throw new Mistake("Not a count of frames: '" + a[0] + "'.");
                    Engine.RunFrames(n);
                    return "Ran " + n + " frame(s); game time " + Time.time.ToString("F2", CultureInfo.InvariantCulture) + " s.";
                case "wait":
                    Need(a, 1, "wait SECONDS");
                    // Number already rejects NaN and infinity; only negative waits are refused
                    // here.
                    float s = Number(a[0]);
                    if (s < 0f) throw new Mistake("Not a time to wait: '" + a[0] + "'.");
                    Engine.RunFor(s);
                    return "Waited " + s.ToString("0.##", CultureInfo.InvariantCulture) + " s; game time " + Time.time.ToString("F2", CultureInfo.InvariantCulture) + " s.";
                case "show":
                    Need(a, 1, "show NAME");
                    return Show(Named(a[0]));
                case "quit":
                    return "Bye.";
                default:
                    throw new Mistake("Unknown command '" + verb + "' (load, parts, buy, click, board, ashore, crouch, ground, walk, key, set, moveboat, rain, hold, frames, wait, show, quit).");
            }
        }

        private Transform Loaded()
        {
            if (Boat == null) throw new Mistake("No Gallus is loaded: say load first.");
            return Boat;
        }

        private static CharacterController Body
        {
            get { return Player.Make().GetComponent<CharacterController>(); }
        }

        private static bool OnOff(string[] a, string form)
        {
            // Any other word, or none, answers with the usage form.
            if (a.Length < 1 || (a[0] != "on" && a[0] != "off")) throw new Mistake("Usage: " + form);
            return a[0] == "on";
        }

        // A part's name: the text before ": " in its first option's name.
        private static string PartName(BoatPart p)
        {
            // A null or empty first option gives "", and a name with no ": " is kept whole; "Mast:
            // Tall" gives "Mast".
            string first = p.partOptions.Count > 0 && p.partOptions[0] != null ? p.partOptions[0].optionName ?? "" : "";
            int colon = first.IndexOf(": ", StringComparison.Ordinal);
            return colon >= 0 ? first.Substring(0, colon) : first;
        }

        // A number in the list, or a name in it.
        private static int Index(string word, List<string> names, string what)
        {
            // A word that parses as an integer is always taken as a position, never as a name.
            if (int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
            {
                if (i < 0 || i >= names.Count) throw new Mistake("No " + what + " number " + i + ".");
                return i;
            }
            // First whole-name match, ignoring case.
            i = names.FindIndex(n => string.Equals(n, word, StringComparison.OrdinalIgnoreCase));
            if (i < 0) throw new Mistake("No " + what + " named '" + word + "'.");
            return i;
        }

        // The player holds a big crate of that scale against the object: the game works out its push-out.
        private string Hold(Collider col, float scale)
        {
            GoPointer pointer = UnityEngine.Object.FindObjectOfType<GoPointer>();
            GameObject crate = new GameObject("big crate");
            // The crate starts centred on the collider's bounds, so it overlaps the object.
            crate.transform.position = col.bounds.center;
            crate.transform.localScale = Vector3.one * scale;
            crate.AddComponent<BoxCollider>();
            PickupableItem item = crate.AddComponent<PickupableItem>();
            item.big = true;
            PickupableItemCollisionChecker checker = crate.AddComponent<PickupableItemCollisionChecker>();
            // The checker is told it touches the collider before the pickup, so the frame after
            // the pickup works out a push-out against it.
            checker.Touch(col);
            pointer.PickUp(item);
            Engine.RunFrame();
            // Read while the crate is still held, before the drop and the destroy below.
            Vector3 push = checker.decollisionVector, where = crate.transform.position;
            pointer.PickUp(null);
            // Destroy is deferred; the frame after it lets the crate go before the next command.
            UnityEngine.Object.Destroy(crate);
            Engine.RunFrame();
            return "A big crate of scale " + scale.ToString("0.###", CultureInfo.InvariantCulture) + " held against '" + col.name + "' (" + col.GetType().Name + " under '" + col.transform.parent?.name + "'): push-out " + push.ToString("F3") + ", crate at " + where.ToString("F3") + ".";
        }

        // What the player would see of an object.
        private static string Show(Transform t)
        {
            StringBuilder sb = new StringBuilder();
            GameObject go = t.gameObject;
            // Three states: active; set active but under a parent that is off; or off itself.
            sb.AppendLine(go.name + ": " + (go.activeInHierarchy ? "active" : go.activeSelf ? "inactive (a parent is off)" : "inactive") + ", under '" + (t.parent != null ? t.parent.name : "-") + "'");
            sb.AppendLine("  world: position " + t.position.ToString("F3") + " rotation " + t.rotation.eulerAngles.ToString("F1") + " scale " + t.lossyScale.ToString("F3"));
            sb.AppendLine("  local: position " + t.localPosition.ToString("F3") + " rotation " + t.localRotation.eulerAngles.ToString("F1") + " scale " + t.localScale.ToString("F3"));
            MeshFilter mf = go.GetComponent<MeshFilter>();
            MeshCollider mc = go.GetComponent<MeshCollider>();
            // The MeshFilter's mesh is preferred; the MeshCollider's is used when there is none.
            Mesh mesh = mf != null && mf.sharedMesh != null ? mf.sharedMesh : mc != null ? mc.sharedMesh : null;
            // Faces are the triangle index count over three.
            if (mesh != null) sb.AppendLine("  mesh '" + mesh.name + "': size " + mesh.bounds.size.ToString("F3") + ", " + (mesh.triangles.Length / 3) + " faces");
            Renderer r = go.GetComponent<Renderer>();
            if (r != null) sb.AppendLine("  materials" + (r.enabled ? "" : " (renderer off)") + ": " + string.Join("; ", r.sharedMaterials.Select(m => m == null ? "none" : m.Describe())));
            List<string> parts = new List<string>();
            foreach (Component k in go.GetComponents<Component>())
            {
                string w = k.GetType().Name;
                // Colliders show on/off, trigger or solid, convex for mesh colliders and size for
                // boxes; other behaviours note only when they are off.
                if (k is Collider col) w += "(" + (col.enabled ? "" : "off, ") + (col.isTrigger ? "trigger" : "solid") + (k is MeshCollider m2 && m2.convex ? ", convex" : "") + (k is BoxCollider b ? ", size " + b.size.ToString("F2") : "") + ")";
                else if (k is Behaviour be && !be.enabled) w += "(off)";
                parts.Add(w);
            }
            sb.Append("  components: " + string.Join(", ", parts));
            return sb.ToString();
        }

        /// <summary>
        /// The LineWriter's target: each whole line goes both to Log and to the current Run's
        /// answer.
        /// </summary>
        private void Written(string line)
        {
            Log.Add(line);
            _run.AppendLine(line);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // A newer session has already taken _current, so it is cleared only while it is still
            // this one.
            if (_current == this) _current = null;
            try
            {
                // What the plugins did to the game and the scene goes, so another session starts clean.
                new Harmony("gallus.host").UnpatchAll();
                // Drops every pre-cull handler at once, whoever added it.
                Camera.onPreCull = null;
                foreach (Transform t in Roots()) UnityEngine.Object.DestroyImmediate(t.gameObject);
            }
            finally
            {
                // In finally, so the console comes back even when the teardown throws.
                Console.SetOut(_out);
                Console.SetError(_err);
            }
        }

        // A mistake in a command: answered with one line.
        private sealed class Mistake : Exception
        {
            public Mistake(string message) : base(message) { }
        }

        /// <summary>
        /// Spaces outside quotes split words; quotes toggle and are dropped, and "" still yields an
        /// empty word: hold "Deck House" 1.5 gives hold, Deck House, 1.5. An unclosed quote runs to
        /// the end.
        /// </summary>
        private static List<string> Split(string line)
        {
            List<string> words = new List<string>();
            StringBuilder w = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (c == ' ' && !quoted) { if (any) words.Add(w.ToString()); w.Clear(); any = false; }
                else { w.Append(c); any = true; }
            }
            if (any) words.Add(w.ToString());
            return words;
        }

        private static void CopyDir(string from, string to)
        {
            if (!Directory.Exists(from)) throw new DirectoryNotFoundException("No staged plugins at " + from + " - build the host first.");
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        private static float Number(string word)
        {
            // Invariant culture with the Float style takes "1.5" and rejects "1,5", whatever the
            // machine's locale.
            if (!float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) || float.IsNaN(f) || float.IsInfinity(f))
                throw new Mistake("Not a number: '" + word + "'.");
            return f;
        }

        private static Vector3 Point(string[] a)
        {
            // Words past the third are ignored.
            if (a.Length < 3) throw new Mistake("Three numbers are needed: X Y Z.");
            return new Vector3(Number(a[0]), Number(a[1]), Number(a[2]));
        }

        private static void Need(string[] a, int n, string form)
        {
            if (a.Length < n) throw new Mistake("Usage: " + form);
        }

        // The roots of the scene's active objects.
        private static List<Transform> Roots()
        {
            // Many objects share a root, so Distinct keeps one entry for each.
            return UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.root).Distinct().ToList();
        }

        // Every object in the scene, active or not, found from the roots of the active ones.
        private IEnumerable<Transform> All()
        {
            // The true also yields the inactive children under each root.
            foreach (Transform root in Roots())
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    yield return t;
        }

        // The object of that name or path, an active one first.
        private Transform Named(string name)
        {
            // GameObject.Find only returns active objects; the fallback below also searches
            // inactive ones.
            GameObject go = GameObject.Find(name);
            if (go != null) return go.transform;
            // Matches a trailing path: "Deck/Hatch" finds "Boat/Deck/Hatch", and the added "/"
            // keeps "Hatch" from matching "OldHatch".
            Transform t = All().FirstOrDefault(x => ("/" + PathOf(x)).EndsWith("/" + name.TrimStart('/')));
            if (t == null) throw new Mistake("No object named '" + name + "'.");
            return t;
        }

        private static string PathOf(Transform t)
        {
            return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
        }

        public BaseUnityPlugin Plugin
        {
            get
            {
                // Absent, or present with no instance, counts as not loaded.
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null) throw new Mistake("Gallus Hold Fix is not loaded.");
                return info.Instance;
            }
        }

        // A TextWriter that hands on whole lines.
        private sealed class LineWriter : TextWriter
        {
            private readonly Action<string> _line;
            private readonly StringBuilder _sb = new StringBuilder();

            public LineWriter(Action<string> line) { _line = line; }

            public override Encoding Encoding { get { return Encoding.UTF8; } }

            /// <summary>
            /// TextWriter's other Write overloads end up here, so this one override sees every
            /// character.
            /// </summary>
            public override void Write(char value)
            {
                // A trailing '\r' is trimmed, so CRLF and LF give the same line.
                if (value == '\n') { _line(_sb.ToString().TrimEnd('\r')); _sb.Clear(); }
                else _sb.Append(value);
            }
        }
    }
}
