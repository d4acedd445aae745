// Stand-in for BoneLib, the modding library: the player's parts (set by the game's part when it
// spawns the player), the level-loaded hook, and BoneMenu pages whose elements keep their name,
// colour and value and can be listed and operated as a player would.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static Transform Head { get; set; }
        public static UIRig UIRig { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
    }

    public struct LevelInfo
    {
    }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;

        /// <summary>Raised by the game's part once a level has loaded.</summary>
        public static void LevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name) => ElementName = name;

        public string ElementName { get; }
    }

    public sealed class Page : Element
    {
        private Page(string name) : base(name) { }

        public static Page Root { get; } = new("Root");
        public List<Element> Elements { get; } = new();

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }

        /// <summary>
        /// Every Create method in this stub drops its colour argument, so elements keep only their
        /// name and value; BoneLib's menu elements keep the colour they are given.
        /// </summary>
        public Page CreatePage(string name, Color color) => Add(new Page(name));

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
            Add(new BoolElement(name, startValue, callback));

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback) =>
            Add(new FloatElement(name, startValue, increment, minValue, maxValue, callback));

        public FunctionElement CreateFunction(string name, Color color, Action callback) =>
            Add(new FunctionElement(name, callback));

        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) =>
            Add(new EnumElement(name, value, callback));
    }

    public sealed class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        internal BoolElement(string name, bool value, Action<bool> callback) : base(name)
        {
            Value = value;
            _callback = callback;
        }

        public bool Value { get; private set; }

        public void Toggle()
        {
            Value = !Value;
            _callback(Value);
        }
    }

    public sealed class FloatElement : Element
    {
        private readonly Action<float> _callback;

        internal FloatElement(string name, float value, float increment, float min, float max, Action<float> callback) : base(name)
        {
            Value = value;
            Increment = increment;
            MinValue = min;
            MaxValue = max;
            _callback = callback;
        }

        public float Value { get; private set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }

        /// <summary>Kept within the element's bounds, as its slider is.</summary>
        public void SetValue(float value)
        {
            Value = Math.Clamp(value, MinValue, MaxValue);
            _callback(Value);
        }

        public void Increase() => SetValue(Value + Increment);
        public void Decrease() => SetValue(Value - Increment);
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _callback;
        internal FunctionElement(string name, Action callback) : base(name) => _callback = callback;
        public void Press() => _callback();
    }

    public sealed class EnumElement : Element
    {
        private readonly Action<Enum> _callback;

        internal EnumElement(string name, Enum value, Action<Enum> callback) : base(name)
        {
            Value = value;
            _callback = callback;
        }

        public Enum Value { get; private set; }

        /// <summary>The next member, back to the first after the last.</summary>
        public void Next()
        {
            Array members = Enum.GetValues(Value.GetType());
            Value = (Enum)members.GetValue((Array.IndexOf(members, Value) + 1) % members.Length);
            _callback(Value);
        }
    }
}
