using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using GallusHost;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GallusTests
{
    // The jobs whole in the first commit that act on the player: the crouch body, the step lift's
    // hook, the probe key, the item guard and the wrap guard.
    [Collection("Gallus")]
    public class BodyTests
    {
        private readonly Session _s;

        public BodyTests(GallusFixture fixture)
        {
            _s = fixture.Session;
        }

        // Standing and crouched by the settings times her height factor (1.2 as enlarged), never under
        // the game's largest step plus 0.12, and the game's body handed back ashore.
        [Fact]
        public void CrouchBodyAboardAndAshore()
        {
            _s.Run("load");
            string board = _s.Run("board");
            try
            {
                // Standing and crouched are already scaled by her height factor here; the game's
                // own 1.10 m body is named so the message shows both.
                Assert.Contains("aboard the Gallus - standing 1.98 m, crouched 0.72 m (the game's body is 1.10).", board);
                Assert.Contains("body height 0.72 m", _s.Run("crouch on"));
                Assert.Contains("body height 1.98 m", _s.Run("crouch off"));
                _s.Run("set Crouch \"Crouched height on the Gallus (m)\" 0.8");
                // The crouched setting of 0.8 gives 0.8 × 1.2 = 0.96 m, so the setting is read
                // afresh on the next crouch.
                Assert.Contains("body height 0.96 m", _s.Run("crouch on"));
                _s.Run("crouch off");
                Assert.Contains("off the Gallus - body back to the game's 1.10 m.", _s.Run("ashore"));
            }
            finally
            {
                // The session is shared by the whole "Gallus" collection, so the setting, the
                // crouch key and the shore are put back even when an assert fails.
                _s.Run("set Crouch \"Crouched height on the Gallus (m)\" 0.5");
                _s.Run("crouch off");
                _s.Run("ashore");
            }
        }

        /// <summary>
        /// A bare plugin carrying the tweaks mod's GUID; it is entered into Chainloader.PluginInfos
        /// by hand so the host sees that mod as loaded.
        /// </summary>
        [BepInPlugin("com.nandbrew.nandtweaks", "NANDTweaks", "1.0.0")]
        public class Tweaks : BaseUnityPlugin
        {
        }

        // With the tweaks mod's crouch patch on, a crouching body is handed back at its 0.5 m; the setting
        // off hands the body back too.
        [Fact]
        public void BodyHandedBackToTheTweaksCrouchAndWhenSwitchedOff()
        {
            GameObject go = new GameObject("tweaks");
            Tweaks tweaks = go.AddComponent<Tweaks>();
            // The tweaks mod's crouch patch setting, bound true, is what turns the 0.50 m
            // hand-back on.
            tweaks.Config.Bind("Crouch", "Crouch patch", true, "");
            Chainloader.PluginInfos["com.nandbrew.nandtweaks"] = tweaks.Info;
            try
            {
                _s.Run("load");
                _s.Run("board");
                _s.Run("crouch on");
                // Ashore while crouched with the tweaks crouch on gives back 0.50 m, not the
                // game's 1.10 m.
                Assert.Contains("body back to the game's 0.50 m.", _s.Run("ashore"));
                _s.Run("crouch off");
                _s.Run("board");
                // The switch-off message may only come on the next frame, so both outputs are
                // searched together.
                Assert.Contains("body back to the game's 1.10 m.", _s.Run("set Crouch \"Crouch to go below on the Gallus\" false") + _s.Run("frames 1"));
            }
            finally
            {
                // If this entry were left behind, later tests would still see the tweaks mod.
                Chainloader.PluginInfos.Remove("com.nandbrew.nandtweaks");
                Object.DestroyImmediate(go);
                _s.Run("set Crouch \"Crouch to go below on the Gallus\" true");
                _s.Run("crouch off");
                _s.Run("ashore");
            }
        }

        // In the air the body is held; still for a second it gets the game's body back; from 2 s it is
        // lifted every 3 s, at most 5 times; the hook on the driver's moves goes on once.
        [Fact]
        public void AirborneHoldRescueAndTheStepLiftHook()
        {
            _s.Run("load");
            _s.Run("board");
            try
            {
                Assert.Contains("Gallus crouch body: airborne - body held at 1.98 m until you land.", _s.Run("ground off"));
                // 1.5 s is past the one still second that hands the game's body back.
                Assert.Contains("frozen in the air for a second at 1.98 m (step 0.40) - back to the game's 1.10 m body.", _s.Run("wait 1.5"));
                string air = _s.Run("wait 20");
                // Twenty seconds leaves room for more than five lifts at one every 3 s, so exactly
                // 5 shows the cap.
                Assert.Equal(5, Regex.Matches(air, "Rescue number").Count);
                Assert.Contains("body switched off and on and lifted 5 cm (0.050 m moved)", air);
                Assert.Contains("Gallus rescue: on your feet again after 5 rescue(s).", _s.Run("ground on"));
                _s.Run("ashore");
                _s.Run("board");
                // The body boards a second time, and the hook must still be logged once in the
                // whole session log.
                _s.Run("frames 2");
                Assert.Single(_s.Log, l => l.Contains("Gallus crouch body: watching each move"));
            }
            finally
            {
                _s.Run("ground on");
                _s.Run("ashore");
            }
        }

        /// <summary>
        /// Before a key is bound, Alt+Z gives no probe. The binding names the keys in the other
        /// order from the press.
        /// </summary>
        [Fact]
        public void ProbeKeyReportsAndArmsTheRecorder()
        {
            Assert.DoesNotContain("GALLUS PROBE", _s.Run("key LeftAlt+Z"));
            _s.Run("set General \"What stops me key (Alt)\" \"Z + LeftAlt\"");
            try
            {
                // The extra second lets the half-second self-test report come in.
                string probe = _s.Run("key LeftAlt+Z") + _s.Run("wait 1");
                Assert.Contains("Gallus probe: hit recorder ARMED for 20 s", probe);
                Assert.Contains("=== GALLUS PROBE === body player", probe);
                Assert.Contains("  self-test: asked the body to move 5 cm ahead and 2 cm down", probe);
                Assert.Contains("  self-test, half a second on:", probe);
                Assert.Contains("=== END GALLUS PROBE ===", probe);
            }
            finally { _s.Run("set General \"What stops me key (Alt)\" None"); }
        }

        // A held crate at scale 0 gets a push-out that is not a number from the game: the guard makes it finite.
        [Fact]
        public void ItemGuardGivesAFinitePushOut()
        {
            _s.Run("load");
            // The crate is held at scale 0, which gives a push-out that is not a number; scale 1
            // must give no guard message.
            string held = _s.Run("hold GAL_hull 0");
            Assert.Contains("Gallus item guard: the push-out for 'big crate' was not a number", held);
            Assert.Contains("push-out (0.000, 0.000, 0.000)", held);
            Assert.DoesNotContain("item guard", _s.Run("hold GAL_hull 1"));
        }

        // NANDFixes' wrap calls itself on the text it made; with the guard the nested call is skipped.
        [Fact]
        public void WrapGuardSkipsTheNestedCall()
        {
            Assert.Contains(_s.Log, l => l.Contains("Gallus wrap guard: NANDFixes' shipyard text wrap can no longer call itself"));
            // The whole log line must match exactly, so a second Prefix run would fail this.
            Assert.Contains("[Host] NANDFixes' shipyard text wrap run once: its Prefix ran 1 time(s).", _s.Log);
        }
    }
}
