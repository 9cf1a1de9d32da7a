// Stand-in for BepInEx's KeyboardShortcut: a main key and its modifiers, read through Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            // Modifiers keep the order they are given in, so Equals and Serialize depend on that
            // order. BepInEx sorts modifiers by key code.
            _keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None).Distinct().ToArray();
            if (mainKey == KeyCode.None) _keys = new KeyCode[0];
        }

        public KeyCode MainKey { get { return _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None; } }
        public IEnumerable<KeyCode> Modifiers { get { return (_keys ?? new KeyCode[0]).Skip(1); } }

        // The main key went down this frame with every modifier held.
        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        public bool IsPressed()
        {
            return MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);
        }

        // "Z + LeftAlt"; "None" when empty.
        public string Serialize()
        {
            return MainKey == KeyCode.None ? "None" : string.Join(" + ", _keys.Select(k => k.ToString()));
        }

        public static KeyboardShortcut Deserialize(string str)
        {
            // An unknown key name throws here. BepInEx logs an error and returns Empty instead.
            KeyCode[] keys = (str ?? "").Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut other)
        {
            return (_keys ?? new KeyCode[0]).SequenceEqual(other._keys ?? new KeyCode[0]);
        }

        public override bool Equals(object obj) { return obj is KeyboardShortcut k && Equals(k); }
        public override int GetHashCode() { return (_keys ?? new KeyCode[0]).Aggregate(17, (h, k) => h * 31 + (int)k); }
        public override string ToString() { return Serialize(); }
    }
}
