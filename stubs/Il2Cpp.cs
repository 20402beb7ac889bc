// Stand-in for the IL2CPP side of the host, which no registry serves: Il2CppInterop's delegate
// conversion, Il2CppSystem's Action, and the game's SLZ Marrow types (Gun, Hand, Grip, RigManager).
// Here the "IL2CPP" types are plain .NET types, so conversion only re-binds the delegate.
using System;
using BoneLib;
using UnityEngine;

namespace Il2CppSystem
{
    public delegate void Action<T1, T2>(T1 arg1, T2 arg2);
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Delegate
        {
            return (TIl2Cpp)Delegate.CreateDelegate(typeof(TIl2Cpp), @delegate.Target, @delegate.Method);
        }
    }
}

namespace Il2CppSLZ.Marrow
{
    public sealed class Gun : MonoBehaviour
    {
        /// <summary>The gun goes off; BoneLib's hook is raised after it has fired.</summary>
        public void Fire() { Hooking.PostFireGun(this); }
    }

    public sealed class Hand : MonoBehaviour
    {
        /// <summary>What the hand grips; the game attaches a Grip.</summary>
        public MonoBehaviour AttachedReceiver { get; internal set; }

        public bool HasAttachedObject() { return AttachedReceiver != null; }
    }

    public sealed class Grip : MonoBehaviour
    {
        /// <summary>Lets go of the grip in every hand that holds it.</summary>
        public void ForceDetach(bool immediate)
        {
            foreach (Hand hand in new[] { Player.LeftHand, Player.RightHand })
                if (hand != null && hand.AttachedReceiver == this)
                    hand.AttachedReceiver = null;
        }
    }

    public sealed class RigManager : MonoBehaviour
    {
    }
}
