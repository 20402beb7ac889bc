// The stand-in game and mod loader. It loads the mod as MelonLoader does (found through its
// [assembly: MelonInfo]), builds a player rig with the "Headset" camera, and plays frames of 1/90 s
// from typed commands: the rig moves, OnLateUpdate runs, then each camera renders between the
// render pipeline's begin and end callbacks. It is no game: nothing is drawn and guns only fire.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace StandInGame
{
    /// <summary>
    /// Unlike MelonLoader, which loads every mod in its Mods folder, this loader takes only the
    /// first assembly beside the executable that carries MelonInfo, makes one instance of it and
    /// skips any file that is not a .NET assembly.
    /// </summary>
    public sealed class Game
    {
        private const float FrameSeconds = 1f / 90f;
        private const float StandingHeight = 1.7f;

        private readonly MelonMod _mod;
        private readonly List<Gun> _guns = new List<Gun>();
        private GameObject _rig;
        private Camera _headset;
        private Gun _lastSpawned;
        private Page _page;
        private Vector3 _rigVelocity;
        private bool _unloaded;

        public Game(bool android = false)
        {
            Time.Reset();
            Camera.Reset();
            Page.Reset();
            Hooking.Reset();
            RenderPipelineManager.Reset();
            Application.platform = android ? RuntimePlatform.Android : RuntimePlatform.WindowsPlayer;
            MelonPreferences.Load();
            BuildRig();
            _page = Page.Root;

            MelonInfoAttribute info = FindMod();
            _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            _mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            _mod.OnInitializeMelon();
        }

        /// <summary>The view as the headset camera last rendered it.</summary>
        public Quaternion ViewRotation { get; private set; } = Quaternion.identity;
        public Vector3 Eye { get; private set; }
        public Vector3 ViewAngles => Angles(ViewRotation);
        public Transform Head => Player.Head;

        /// <summary>The comfort vignette's alpha as drawn, or null when the camera has no overlay.</summary>
        public float? VignetteAlpha
        {
            get
            {
                Renderer overlay = _headset != null ? _headset.GetComponentInChildren<Renderer>() : null;
                return overlay != null && overlay.material != null ? overlay.material.drawnAlpha : null;
            }
        }

        public Vector3 Velocity(string gunName)
        {
            return _guns.Last(gun => gun.name == gunName).GetComponent<Rigidbody>().velocity;
        }

        /// <summary>The name of the gun in the left or right hand, or "empty".</summary>
        public string Held(string which)
        {
            Gun gun = GunIn(Hands(which)[0]);
            return gun != null ? gun.name : "empty";
        }

        /// <summary>Pitch (up is positive), yaw and roll in degrees.</summary>
        private static Vector3 Angles(Quaternion rotation)
        {
            Vector3 forward = rotation * Vector3.forward;
            Vector3 right = rotation * Vector3.right;
            Vector3 up = rotation * Vector3.up;
            return new Vector3(Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg,
                MathF.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, MathF.Atan2(right.y, up.y) * Mathf.Rad2Deg);
        }

        /// <summary>Runs one command line; false once the game has quit.</summary>
        public bool Execute(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return true;
            string rest = string.Join(' ', words.Skip(1));
            switch (words[0])
            {
                case "grab": Grab(words[1], string.Join(' ', words.Skip(2))); break;
                case "drop": foreach (Hand hand in Hands(words[1])) hand.AttachedReceiver = null; break;
                case "fire": Fire(words.Length > 1 ? int.Parse(words[1]) : 1, words.Length > 2 ? Number(words[2]) : 0.1f); break;
                case "wait": Frames(Number(rest)); break;
                case "aim": foreach (Gun gun in HeldGuns()) gun.transform.rotation = Quaternion.Euler(-Number(rest), 0f, 0f); break;
                case "move": _rigVelocity = new Vector3(0f, words.Length > 2 ? Number(words[2]) : 0f, Number(words[1])); break;
                case "height": Player.Head.localPosition = new Vector3(0f, Number(rest), 0f); break;
                case "level": LoadLevel(); break;
                case "menu": ShowMenu(); break;
                case "select": Select(Item(rest)); break;
                case "left": Step(Item(rest), -1); break;
                case "right": Step(Item(rest), 1); break;
                case "back": _page = _page.Parent ?? _page; ShowMenu(); break;
                case "status": ShowStatus(); break;
                case "quit": Quit(); return false;
                default: Console.WriteLine("Unknown command: " + words[0]); break;
            }
            return true;
        }

        /// <summary>Unloads the mod once, as the loader does when the game closes.</summary>
        public void Quit()
        {
            if (_unloaded)
                return;
            _unloaded = true;
            _mod.OnDeinitializeMelon();
        }

        private static MelonInfoAttribute FindMod()
        {
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    MelonInfoAttribute info = Assembly.LoadFrom(file).GetCustomAttribute<MelonInfoAttribute>();
                    if (info != null)
                        return info;
                }
                catch (BadImageFormatException)
                {
                }
            }
            throw new InvalidOperationException("No assembly with [assembly: MelonInfo] beside the game.");
        }

        private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

        private void BuildRig()
        {
            _rig = new GameObject("PlayerRig");
            Player.RigManager = _rig.AddComponent<RigManager>();
            var head = new GameObject("Headset");
            head.transform.SetParent(_rig.transform, false);
            head.transform.localPosition = new Vector3(0f, StandingHeight, 0f);
            _headset = head.AddComponent<Camera>();
            _headset.stereoEnabled = true;
            Player.Head = head.transform;
            Player.LeftHand = NewHand("LeftHand", -0.25f);
            Player.RightHand = NewHand("RightHand", 0.25f);
        }

        private Hand NewHand(string name, float side)
        {
            var hand = new GameObject(name);
            hand.transform.SetParent(_rig.transform, false);
            hand.transform.localPosition = new Vector3(side, 1.2f, 0.35f);
            return hand.AddComponent<Hand>();
        }

        /// <summary>A level load destroys the rig, and everything lying in the level, and builds a new rig.</summary>
        private void LoadLevel()
        {
            // No mod hook runs on a level load here; MelonLoader calls scene callbacks such as
            // OnSceneWasLoaded on every mod.
            UnityEngine.Object.Destroy(_rig);
            foreach (Gun gun in _guns)
                UnityEngine.Object.Destroy(gun.gameObject);
            _guns.Clear();
            _lastSpawned = null;
            BuildRig();
            Console.WriteLine("Loaded a new level.");
        }

        private static Hand[] Hands(string which)
        {
            return which == "left" ? new[] { Player.LeftHand } : which == "right" ? new[] { Player.RightHand } : new[] { Player.LeftHand, Player.RightHand };
        }

        private static Gun GunIn(Hand hand)
        {
            GameObject held = Player.GetObjectInHand(hand);
            return held != null ? held.GetComponentInParent<Gun>() : null;
        }

        private IEnumerable<Gun> HeldGuns()
        {
            return new[] { Player.RightHand, Player.LeftHand }.Select(GunIn).Where(gun => gun != null).Distinct();
        }

        /// <summary>Spawns a gun (a body with Gun and Rigidbody, a child with Grip) into the hand(s).</summary>
        private void Grab(string which, string name)
        {
            Hand[] hands = Hands(which);
            var body = new GameObject(name);
            body.transform.position = hands[0].transform.position;
            Gun gun = body.AddComponent<Gun>();
            body.AddComponent<Rigidbody>();
            var gripObject = new GameObject("Grip");
            gripObject.transform.SetParent(body.transform, false);
            Grip grip = gripObject.AddComponent<Grip>();
            foreach (Hand hand in hands)
                hand.AttachedReceiver = grip;
            _guns.Add(gun);
            _lastSpawned = gun;
        }

        /// <summary>Fires the held gun (else the last one spawned) COUNT times, SECONDS of frames apart.</summary>
        private void Fire(int count, float seconds)
        {
            Gun gun = HeldGuns().FirstOrDefault() ?? _lastSpawned;
            if (gun == null)
            {
                Console.WriteLine("There is no gun to fire.");
                return;
            }
            for (int shot = 1; shot <= count; shot++)
            {
                gun.Fire();
                Frames(shot < count ? seconds : FrameSeconds);
            }
        }

        private void Frames(float seconds)
        {
            for (int frame = Math.Max(1, (int)MathF.Round(seconds / FrameSeconds)); frame > 0; frame--)
            {
                Time.Advance(FrameSeconds);
                _rig.transform.position += _rigVelocity * FrameSeconds;
                // MelonLoader also calls OnUpdate and OnFixedUpdate on each mod; only OnLateUpdate
                // runs here.
                if (!_unloaded)
                    _mod.OnLateUpdate();
                foreach (Camera camera in Camera.allCameras)
                {
                    RenderPipelineManager.RenderCamera(camera, () =>
                    {
                        ViewRotation = camera.transform.rotation;
                        Eye = camera.transform.position;
                    });
                }
            }
        }

        private Element Item(string number) { return _page.Elements[int.Parse(number) - 1]; }

        private static string Describe(Element element)
        {
            return "[" + element.Kind + "] " + element.ElementName + (element.Shown.Length > 0 ? " = " + element.Shown : "");
        }

        private static void Step(Element element, int direction)
        {
            element.Step(direction);
            Console.WriteLine(Describe(element));
        }

        private void Select(Element element)
        {
            if (element is Page page)
            {
                _page = page;
                ShowMenu();
                return;
            }
            element.Select();
            if (element is BoolElement)
                Console.WriteLine(Describe(element));
        }

        private void ShowMenu()
        {
            Console.WriteLine("Page: " + _page.ElementName);
            for (int i = 0; i < _page.Elements.Count; i++)
                Console.WriteLine((i + 1) + ". " + Describe(_page.Elements[i]));
        }

        private void ShowStatus()
        {
            Console.WriteLine("view: " + Pose(ViewRotation, Eye));
            Console.WriteLine("head: " + Pose(Head.rotation, Head.position));
            float? alpha = VignetteAlpha;
            Console.WriteLine(alpha.HasValue ? "vignette: alpha " + Text(alpha.Value) : "vignette: none");
            Console.WriteLine("left hand: " + Held("left") + ", right hand: " + Held("right"));
            foreach (Gun gun in _guns)
                Console.WriteLine("gun " + gun.name + ": velocity " + Text(gun.GetComponent<Rigidbody>().velocity));
        }

        private static string Pose(Quaternion rotation, Vector3 position)
        {
            Vector3 angles = Angles(rotation);
            return "pitch " + Text(angles.x) + " yaw " + Text(angles.y) + " roll " + Text(angles.z) + " at " + Text(position);
        }

        private static string Text(float value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }

        private static string Text(Vector3 v) { return "(" + Text(v.x) + ", " + Text(v.y) + ", " + Text(v.z) + ")"; }
    }
}
