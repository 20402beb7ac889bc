// Stand-in for BoneLib, the game's modding library, which no registry serves: the local player's
// rig (Player), the gunfire hook (Hooking) and BoneMenu's pages and elements. A Value set from
// code only shows the value; what a person does in the menu (Select, Step) calls the callback.
using System;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static Hand LeftHand { get; internal set; }
        public static Hand RightHand { get; internal set; }
        public static Transform Head { get; internal set; }
        public static RigManager RigManager { get; internal set; }

        /// <summary>The object the hand grips, or null when it is empty.</summary>
        public static GameObject GetObjectInHand(Hand hand)
        {
            return hand != null && hand.AttachedReceiver != null ? hand.AttachedReceiver.gameObject : null;
        }
    }

    public static class Hooking
    {
        public static event Action<Gun> OnPostFireGun;

        internal static void PostFireGun(Gun gun) { OnPostFireGun?.Invoke(gun); }

        internal static void Reset() { OnPostFireGun = null; }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name) { ElementName = name; }

        public string ElementName { get; }

        internal abstract string Kind { get; }
        internal virtual string Shown => "";

        /// <summary>A person presses the element: opens a page, presses a function, flips a bool.</summary>
        internal virtual void Select() { }

        /// <summary>A person steps the element down (-1) or up (+1).</summary>
        internal virtual void Step(int direction) { }
    }

    public sealed class Page : Element
    {
        private readonly System.Collections.Generic.List<Element> _elements = new System.Collections.Generic.List<Element>();

        private Page(string name, Page parent) : base(name) { Parent = parent; }

        public static Page Root { get; private set; } = NewRoot();

        internal Page Parent { get; }
        internal System.Collections.Generic.IReadOnlyList<Element> Elements => _elements;
        internal override string Kind => "page";

        internal static void Reset() { Root = NewRoot(); }

        private static Page NewRoot() { return new Page("Root", null); }

        public Page CreatePage(string name, Color color) { return Add(new Page(name, this)); }

        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback)
        {
            return Add(new BoolElement(name, startingValue, callback));
        }

        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment, float minValue, float maxValue, Action<float> callback)
        {
            return Add(new FloatElement(name, startingValue, increment, minValue, maxValue, callback));
        }

        public EnumElement CreateEnum(string name, Color color, Enum startingValue, Action<Enum> callback)
        {
            return Add(new EnumElement(name, startingValue, callback));
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            return Add(new FunctionElement(name, callback));
        }

        private T Add<T>(T element) where T : Element
        {
            _elements.Add(element);
            return element;
        }
    }

    /// <summary>An element that shows a value and hands what a person chooses to its callback.</summary>
    public abstract class ValueElement<T> : Element
    {
        private readonly Action<T> _callback;

        protected ValueElement(string name, T value, Action<T> callback) : base(name)
        {
            Value = value;
            _callback = callback;
        }

        public T Value { get; set; }

        protected void Choose(T value)
        {
            Value = value;
            _callback?.Invoke(value);
        }
    }

    public sealed class BoolElement : ValueElement<bool>
    {
        internal BoolElement(string name, bool value, Action<bool> callback) : base(name, value, callback) { }

        internal override string Kind => "bool";
        internal override string Shown => Value ? "on" : "off";

        internal override void Select() { Choose(!Value); }
    }

    public sealed class FloatElement : ValueElement<float>
    {
        private readonly float _increment, _min, _max;

        internal FloatElement(string name, float value, float increment, float min, float max, Action<float> callback) : base(name, value, callback)
        {
            _increment = increment;
            _min = min;
            _max = max;
        }

        internal override string Kind => "float";
        internal override string Shown => Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>A step moves by the increment, held within min..max; the sum is rounded so steps don't drift.</summary>
        internal override void Step(int direction)
        {
            Choose(Mathf.Clamp(MathF.Round(Value + _increment * direction, 4), _min, _max));
        }
    }

    public sealed class EnumElement : ValueElement<Enum>
    {
        internal EnumElement(string name, Enum value, Action<Enum> callback) : base(name, value, callback) { }

        internal override string Kind => "enum";
        internal override string Shown => Value.ToString();

        /// <summary>A step cycles through the enum type's values, wrapping at either end.</summary>
        internal override void Step(int direction)
        {
            Array values = Enum.GetValues(Value.GetType());
            int index = Array.IndexOf(values, Value);
            Choose((Enum)values.GetValue((index + direction + values.Length) % values.Length));
        }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _callback;

        internal FunctionElement(string name, Action callback) : base(name) { _callback = callback; }

        internal override string Kind => "function";

        internal override void Select() { _callback?.Invoke(); }
    }
}
