/*
 * Adds camera recoil, a comfort vignette and an optional forced one-hand release to shots fired by
 * the local player, with every setting stored in one MelonPreferences category and edited through
 * BoneMenu pages. Startup creates the per-class tuning entries, recreates saved per-gun profiles
 * from a JSON index, builds the menu, and subscribes to the post-fire gun hook and the render
 * pipeline's begin and end camera callbacks. Each shot from a held gun resolves a per-gun profile,
 * may detach the gun from a one-handed grip, scales and accumulates a rotation kick, pushes the
 * gun's rigidbody back and raises the vignette alpha. Every late update decays the kick and
 * vignette, samples player movement, forgets guns no longer held and refreshes the chosen view
 * camera. The kick is applied to the camera's parent just before that camera renders and undone
 * after it renders, so between frames the transforms hold their own values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

[assembly: MelonInfo(typeof(BelnoLio.FroznsRecoilMod), "Garlador's Recoil", "1.3.5", "BelnoLio")]

namespace BelnoLio
{
    /// <summary>
    /// Single mod class that holds all state; the fields below are shared between the fire hook,
    /// the late update and the render callbacks.
    /// </summary>
    public sealed class FroznsRecoilMod : MelonMod
    {
        /// <summary>
        /// Set in OnInitializeMelon after the global entries exist, and cleared to null on
        /// deinitialization.
        /// </summary>
        internal static FroznsRecoilMod Instance { get; private set; }
        private static readonly Color MenuColor = new Color(0.90f, 0.40f, 0.20f);
        private static readonly Color GeneralColor = new Color(0.35f, 0.82f, 1.00f);
        private static readonly Color PresetColor = new Color(0.88f, 0.55f, 1.00f);
        private static readonly Color RecoilColor = new Color(1.00f, 0.55f, 0.28f);
        private static readonly Color ComfortColor = new Color(0.35f, 1.00f, 0.68f);

        /// <summary>
        /// One category holds every entry, including the per-gun entries whose names are built with
        /// a "Gun_&lt;id&gt;_" prefix at runtime.
        /// </summary>
        private MelonPreferences_Category _prefs;
        private MelonPreferences_Entry<bool> _enabled;
        private MelonPreferences_Entry<bool> _vignetteEnabled;
        private MelonPreferences_Entry<bool> _dynamicEnabled;
        private MelonPreferences_Entry<float> _dynamicIntensity;
        private MelonPreferences_Entry<bool> _oneHandDropEnabled;
        private MelonPreferences_Entry<float> _defaultReleaseForce;
        /// <summary>
        /// JSON list of GunProfileRecord objects (id, name, class number); it is the only record of
        /// which per-gun entries exist, so startup reads it to recreate them.
        /// </summary>
        private MelonPreferences_Entry<string> _gunProfileIndex;
        /// <summary>
        /// Migration marker: 0 means MigrateReleaseBehavior has not yet rewritten saved profiles,
        /// and it becomes 1 once that pass has run.
        /// </summary>
        private MelonPreferences_Entry<int> _releaseBehaviorVersion;
        /// <summary>
        /// Holds the RecoilPreset as an integer; every read clamps it into the Custom..Action range
        /// before casting.
        /// </summary>
        private MelonPreferences_Entry<int> _globalPreset;
        /// <summary>
        /// Menu element references are kept so ResetAllSettings and ApplyPresetToAll can push new
        /// values back into the visible controls.
        /// </summary>
        private BoolElement _enabledElement;
        private BoolElement _vignetteElement;
        private BoolElement _dynamicElement;
        private FloatElement _dynamicIntensityElement;
        private BoolElement _globalReleaseElement;
        private FloatElement _defaultReleaseForceElement;
        private EnumElement _globalPresetElement;
        private Page _page;
        private Page _handlingRoot;
        private Page _individualGunRoot;

        /// <summary>
        /// Live per-class tuning. The Tuning objects are changed in place by Set, ApplyPresetValues
        /// and ResetAllSettings; new gun profiles and ResetGunRecoil copy values from here.
        /// </summary>
        private readonly Dictionary<WeaponClass, Tuning> _tuning = new Dictionary<WeaponClass, Tuning>();
        /// <summary>
        /// Six saved floats per class in the fixed order Snap, Shake, Recovery, Vignette,
        /// VignetteDuration, Randomization; the same index addresses _sliders and the Set index
        /// argument.
        /// </summary>
        private readonly Dictionary<WeaponClass, MelonPreferences_Entry<float>[]> _entries = new Dictionary<WeaponClass, MelonPreferences_Entry<float>[]>();
        private readonly Dictionary<WeaponClass, FloatElement[]> _sliders = new Dictionary<WeaponClass, FloatElement[]>();

        private Camera _camera;
        private Transform _cameraTransform;
        /// <summary>
        /// Transform that actually receives the kick: the camera's parent when it has one,
        /// otherwise the camera itself.
        /// </summary>
        private Transform _recoilTarget;
        private Transform _overlay;
        private Material _overlayMaterial;
        private Texture2D _overlayTexture;
        private Il2CppSystem.Action<ScriptableRenderContext, Camera> _beginCameraRenderingCallback;
        private Il2CppSystem.Action<ScriptableRenderContext, Camera> _endCameraRenderingCallback;
        /// <summary>
        /// The _previous fields snapshot the target and camera just before a kick is applied, so
        /// RestoreCameraOffset can write back exactly those values.
        /// </summary>
        private Quaternion _previousRotationOffset = Quaternion.identity;
        private Vector3 _previousTargetPosition;
        private Quaternion _previousTargetRotation = Quaternion.identity;
        private Quaternion _previousCameraRotation = Quaternion.identity;
        /// <summary>
        /// Accumulated Euler kick in degrees. Each shot drives x negative down to -11 and adds
        /// jitter to y (clamped to ±8) and z (±6); OnLateUpdate decays all three toward zero.
        /// </summary>
        private Vector3 _rotationKick;
        /// <summary>
        /// Exponential decay rate for the kick, replaced by the firing gun's Recovery on each shot;
        /// 7 applies only until the first shot.
        /// </summary>
        private float _recoveryRate = 7f;
        /// <summary>
        /// Vignette alpha set by shots and faded in OnLateUpdate; the timer counts down the
        /// slow-fade phase.
        /// </summary>
        private float _vignetteAlpha;
        private float _vignetteTimer;
        /// <summary>
        /// True only between ApplyCameraKick and RestoreCameraOffset, so a restore never writes
        /// snapshots when no kick is in place.
        /// </summary>
        private bool _isApplying;
        private bool _renderOverrideLogged;
        /// <summary>
        /// When true the vignette overlay is never built or updated, though camera recoil still
        /// runs.
        /// </summary>
        private bool _standaloneAndroid;
        private bool _firstShotLogged;
        /// <summary>
        /// Countdown to the next camera search; OnLateUpdate resets it to 0.5 seconds after each
        /// search.
        /// </summary>
        private float _cameraSearchTimer;
        /// <summary>
        /// Per-gun state: saved entries, a live Tuning copy that firing reads, and menu elements
        /// that stay null until AddGunProfilePage builds the gun's page.
        /// </summary>
        private sealed class GunProfile
        {
            public string Id;
            public string Name;
            public WeaponClass Type;
            public Tuning Tuning;
            /// <summary>
            /// Same six-entry order as the class entries, so Entries[i] pairs with Sliders[i + 4].
            /// </summary>
            public MelonPreferences_Entry<float>[] Entries;
            public MelonPreferences_Entry<bool> AllowRelease;
            public MelonPreferences_Entry<float> ShotsBeforeRelease;
            public MelonPreferences_Entry<float> ReleaseForce;
            public MelonPreferences_Entry<float> HandlingMultiplier;
            public MelonPreferences_Entry<float> ArmKickForce;
            public MelonPreferences_Entry<int> HandlingPreset;
            public MelonPreferences_Entry<int> RecoilPreset;
            /// <summary>
            /// Ten slots: 0 shots before release, 1 release force, 2 recoil scale, 3 arm kick, 4 to
            /// 9 the six tuning values; slot 0 stays null for shotguns.
            /// </summary>
            public FloatElement[] Sliders;
            public BoolElement ReleaseToggle;
            public EnumElement HandlingPresetElement;
            public EnumElement RecoilPresetElement;
            public Page Page;
        }

        /// <summary>
        /// Serialized shape of one entry in GunProfileIndex; public get/set properties are what
        /// System.Text.Json reads and writes by default.
        /// </summary>
        private sealed class GunProfileRecord
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public int Type { get; set; }
        }

        /// <summary>
        /// Keyed by the normalized id from GunProfileId with ordinal comparison, so names that
        /// differ only in case, punctuation or a "(Clone)" suffix share one profile.
        /// </summary>
        private readonly Dictionary<string, GunProfile> _gunProfiles = new Dictionary<string, GunProfile>(StringComparer.Ordinal);
        /// <summary>
        /// This and the next dictionaries are keyed by Unity instance id, so they follow one
        /// spawned gun object rather than a profile.
        /// </summary>
        private readonly Dictionary<int, Gun> _trackedReleaseGuns = new Dictionary<int, Gun>();
        /// <summary>
        /// Time of the previous shot per gun, used by TrackShotCadence's 0.65 second link window.
        /// </summary>
        private readonly Dictionary<int, float> _lastShotTimes = new Dictionary<int, float>();
        /// <summary>
        /// Time of the previous shot counted toward release, used by TryReleaseGun's 0.32 second
        /// chain window.
        /// </summary>
        private readonly Dictionary<int, float> _lastReleaseShotTimes = new Dictionary<int, float>();
        private readonly Dictionary<int, int> _shotStreaks = new Dictionary<int, int>();
        /// <summary>
        /// One-hand chained shot count per gun; reset by two-hand grips, releases and dropping the
        /// gun.
        /// </summary>
        private readonly Dictionary<int, int> _shotsSinceRelease = new Dictionary<int, int>();
        /// <summary>
        /// Running estimate of standing head height above the rig root. It only moves upward,
        /// toward samples between itself and 2.5, and sets the crouch threshold.
        /// </summary>
        private float _standingHeadHeight = 1.55f;
        private Vector3 _lastRigPosition;
        private bool _hasMovementSample;
        private float _horizontalSpeed;
        private float _verticalSpeed;
        /// <summary>
        /// Movement state from the latest UpdatePlayerMovement, read by GetDynamicScale; starts as
        /// Still, the enum's first value.
        /// </summary>
        private PlayerMovement _movement;

        public override void OnInitializeMelon()
        {
            // Only this flag changes behavior by platform: it turns off the vignette overlay.
            _standaloneAndroid = Application.platform == RuntimePlatform.Android;
            const string legacyCategoryId = "BodyCamRecoil";
            // Checked before any new entry is created, so MigrateLegacyCategory runs only when old
            // settings actually existed.
            bool hadLegacySettings = MelonPreferences.HasEntry(legacyCategoryId, "Enabled");

            _prefs = MelonPreferences.CreateCategory("FroznsRecoil", "Garlador's Recoil");
            // LegacyValue supplies the old category's value as the default for the new entry; an
            // already saved value in the new category still takes precedence.
            _enabled = _prefs.CreateEntry("Enabled", LegacyValue(legacyCategoryId, "Enabled", true));
            _vignetteEnabled = _prefs.CreateEntry("ComfortVignette", LegacyValue(legacyCategoryId, "ComfortVignette", true));
            _dynamicEnabled = _prefs.CreateEntry("DynamicRecoil", true);
            _dynamicIntensity = _prefs.CreateEntry("DynamicIntensity", 1f);
            // Any saved intensity within 0.001 of 0.65 is rewritten to 1 on every start.
            if (Mathf.Abs(_dynamicIntensity.Value - 0.65f) < 0.001f)
                _dynamicIntensity.Value = 1f;
            _oneHandDropEnabled = _prefs.CreateEntry("OneHandDropEnabled", true);
            _defaultReleaseForce = _prefs.CreateEntry("DefaultReleaseForce", 0.6f);
            _gunProfileIndex = _prefs.CreateEntry("GunProfileIndex", "");
            _releaseBehaviorVersion = _prefs.CreateEntry("ReleaseBehaviorVersion", 0);
            _globalPreset = _prefs.CreateEntry("AllGunsPreset", LegacyValue(legacyCategoryId, "AllGunsPreset", 2));

            Instance = this;

            // Creates six entries per class, named by class plus field (for example PistolSnap),
            // each defaulting to a legacy value or the class's hardcoded Defaults.
            foreach (WeaponClass type in Enum.GetValues(typeof(WeaponClass)))
            {
                Tuning d = Defaults(type);
                string name = type.ToString();
                var entries = new[]
                {
                    _prefs.CreateEntry(name + "Snap", LegacyValue(legacyCategoryId, name + "Snap", d.Snap)),
                    _prefs.CreateEntry(name + "Shake", LegacyValue(legacyCategoryId, name + "Shake", d.Shake)),
                    _prefs.CreateEntry(name + "Recovery", LegacyValue(legacyCategoryId, name + "Recovery", d.Recovery)),
                    _prefs.CreateEntry(name + "Vignette", LegacyValue(legacyCategoryId, name + "Vignette", d.Vignette)),
                    _prefs.CreateEntry(name + "VignetteDuration", LegacyValue(legacyCategoryId, name + "VignetteDuration", d.Duration)),
                    _prefs.CreateEntry(name + "Randomization", LegacyValue(legacyCategoryId, name + "Randomization", d.Randomization))
                };
                // Runs before the 0.65 check and before _tuning is filled, so a saved set that
                // matches an older preset formula is converted first.
                MigrateSavedPreset(type, entries);
                // entries[5] is Randomization; a value within 0.001 of 0.65 is reset to the class
                // default.
                if (Mathf.Abs(entries[5].Value - 0.65f) < 0.001f)
                    entries[5].Value = d.Randomization;
                _entries[type] = entries;
                // Separate in-memory copy of the entries that Set and the preset functions update
                // together with the entries.
                _tuning[type] = new Tuning
                {
                    Snap = entries[0].Value,
                    Shake = entries[1].Value,
                    Recovery = entries[2].Value,
                    Vignette = entries[3].Value,
                    Duration = entries[4].Value,
                    Randomization = entries[5].Value
                };
            }

            // Profiles load while _individualGunRoot is still null, so GetOrCreateGunProfile skips
            // page creation; the loop after BuildMenu adds their pages.
            LoadSavedGunProfiles();
            // Must follow LoadSavedGunProfiles, since it rewrites the loaded profiles' entries.
            MigrateReleaseBehavior();
            BuildMenu();
            foreach (GunProfile profile in _gunProfiles.Values.ToArray())
                AddGunProfilePage(profile);
            // OnGunFired runs for every gun the hook reports and filters out guns the local player
            // is not holding.
            Hooking.OnPostFireGun += OnGunFired;

            try
            {
                // Managed delegates are converted to Il2Cpp Action objects before joining the
                // render pipeline events; the converted instances are kept so the same objects can
                // be removed later.
                _beginCameraRenderingCallback = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ScriptableRenderContext, Camera>>(
                    new Action<ScriptableRenderContext, Camera>(OnBeginCameraRendering));
                _endCameraRenderingCallback = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ScriptableRenderContext, Camera>>(
                    new Action<ScriptableRenderContext, Camera>(OnEndCameraRendering));
                RenderPipelineManager.beginCameraRendering += _beginCameraRenderingCallback;
                RenderPipelineManager.endCameraRendering += _endCameraRenderingCallback;
            }
            catch (Exception ex)
            {
                // Null callbacks tell OnDeinitializeMelon to skip unsubscribing. Settings,
                // vignette and gun release keep working, but ApplyCameraKick is reached only
                // through these callbacks, so no camera rotation happens.
                _beginCameraRenderingCallback = null;
                _endCameraRenderingCallback = null;
                LoggerInstance.Warning("VR camera recoil hooks could not initialize; the game will continue without camera rotation: " + ex.Message);
            }

            if (_standaloneAndroid)
                LoggerInstance.Warning("Standalone Android detected: camera recoil is enabled; comfort vignette overlay is disabled for display safety.");
            // Runs last so every migrated value sits in the new category before
            // MigrateLegacyCategory saves and strips the old section.
            if (hadLegacySettings)
                MigrateLegacyCategory();

            LoggerInstance.Msg("Garlador's Recoil v1.3.5 loaded. Recoil and Gun Handling settings are under BoneMenu → Garlador's Recoil.");
        }

        /// <summary>
        /// Unsubscribes the fire hook and any registered render callbacks, takes off a kick still
        /// applied, then destroys the overlay objects.
        /// </summary>
        public override void OnDeinitializeMelon()
        {
            Hooking.OnPostFireGun -= OnGunFired;
            if (_beginCameraRenderingCallback != null)
                RenderPipelineManager.beginCameraRendering -= _beginCameraRenderingCallback;
            if (_endCameraRenderingCallback != null)
                RenderPipelineManager.endCameraRendering -= _endCameraRenderingCallback;
            RestoreCameraOffset();
            DestroyOverlay();
            Instance = null;
        }

        /// <summary>
        /// Builds four sections under one root page. Each control callback writes its preference
        /// and saves at once, and element references are kept for code that changes values from
        /// outside the menu.
        /// </summary>
        private void BuildMenu()
        {
            _page = Page.Root.CreatePage("Garlador's Recoil", MenuColor);
            Page generalPage = _page.CreatePage("01 · General & Dynamics", GeneralColor);
            _enabledElement = generalPage.CreateBool("Recoil Enabled", RecoilColor, _enabled.Value, value => { _enabled.Value = value; Save(); });
            _vignetteElement = generalPage.CreateBool("Comfort Vignette", ComfortColor, _vignetteEnabled.Value, value => { _vignetteEnabled.Value = value; Save(); });
            _dynamicElement = generalPage.CreateBool("Dynamic Recoil", GeneralColor, _dynamicEnabled.Value, value => { _dynamicEnabled.Value = value; Save(); });
            // Step 0.05 over 0 to 2, the same range OnGunFired clamps the intensity to.
            _dynamicIntensityElement = generalPage.CreateFloat("Dynamic Intensity", GeneralColor, _dynamicIntensity.Value, 0.05f, 0f, 2f, value => { _dynamicIntensity.Value = value; Save(); });
            Page presetPage = _page.CreatePage("02 · Presets & Reset", PresetColor);
            // Changing this selector only stores the choice; nothing is applied until the "Apply
            // Preset To Every Gun" button is pressed.
            _globalPresetElement = presetPage.CreateEnum("All-Guns Preset", PresetColor, (RecoilPreset)Mathf.Clamp(_globalPreset.Value, (int)RecoilPreset.Custom, (int)RecoilPreset.Action), value => { _globalPreset.Value = Convert.ToInt32(value); Save(); });
            // Method group for the parameterless overload, which reads the stored global preset.
            presetPage.CreateFunction("Apply Preset To Every Gun", RecoilColor, ApplyPresetToAll);
            presetPage.CreateFunction("Apply Light To All", GeneralColor, () => ApplyPresetToAll(RecoilPreset.Light));
            presetPage.CreateFunction("Apply Medium To All", GeneralColor, () => ApplyPresetToAll(RecoilPreset.Medium));
            presetPage.CreateFunction("Apply Hard To All", RecoilColor, () => ApplyPresetToAll(RecoilPreset.Hard));
            presetPage.CreateFunction("Apply Action To All", PresetColor, () => ApplyPresetToAll(RecoilPreset.Action));
            presetPage.CreateFunction("Reset All Recoil & Gun Settings", ComfortColor, ResetAllSettings);
            Page classesPage = _page.CreatePage("03 · Weapon Profiles", RecoilColor);
            // One page per WeaponClass in enum order, each filled by AddTuningControls.
            foreach (WeaponClass type in Enum.GetValues(typeof(WeaponClass)))
                AddTuningControls(classesPage.CreatePage(type.ToString(), MenuColor), type);
            _handlingRoot = _page.CreatePage("04 · Gun Handling", new Color(0.95f, 0.68f, 0.24f));
            Page globalHandlingPage = _handlingRoot.CreatePage("Handling Settings", GeneralColor);
            _globalReleaseElement = globalHandlingPage.CreateBool("Enable Fast-Fire Rifle/SMG Release", RecoilColor, _oneHandDropEnabled.Value, value => { _oneHandDropEnabled.Value = value; Save(); });
            _defaultReleaseForceElement = globalHandlingPage.CreateFloat("Default Release Force For New Profiles", RecoilColor, _defaultReleaseForce.Value, 0.05f, 0f, 1.5f, value => { _defaultReleaseForce.Value = value; Save(); });
            globalHandlingPage.CreateFunction("Customize Gun In Hand", ComfortColor, ConfigureGunInHand);
            globalHandlingPage.CreateFunction("Reset Every Saved Gun Profile", PresetColor, ResetAllGunProfiles);
            _individualGunRoot = _handlingRoot.CreatePage("Individual Gun Profiles", new Color(0.95f, 0.68f, 0.24f));
            _individualGunRoot.CreateFunction("Customize Gun In Hand", ComfortColor, ConfigureGunInHand);
        }

        /// <summary>
        /// Parses the JSON index and recreates each profile's entries with saveIndex false, so
        /// loading does not rewrite the index. Records with a blank id or name are skipped; an
        /// exception stops the load and only logs a warning.
        /// </summary>
        private void LoadSavedGunProfiles()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_gunProfileIndex.Value))
                    return;
                List<GunProfileRecord> records = JsonSerializer.Deserialize<List<GunProfileRecord>>(_gunProfileIndex.Value);
                if (records == null)
                    return;
                foreach (GunProfileRecord record in records)
                {
                    if (record == null || string.IsNullOrWhiteSpace(record.Id) || string.IsNullOrWhiteSpace(record.Name))
                        continue;
                    // Clamping maps a saved class below 0 to Pistol and one above 3 to Shotgun,
                    // never an undefined enum value.
                    WeaponClass saved = (WeaponClass)Mathf.Clamp(record.Type, 0, Enum.GetValues(typeof(WeaponClass)).Length - 1);
                    // A keyword match in the name overrides the saved class; the saved class
                    // survives only when the name falls through to the Rifle catch-all.
                    GetOrCreateGunProfile(record.Id, record.Name, ClassifyKeepingSaved(record.Name, saved), false);
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Could not restore saved individual gun profiles: " + ex.Message);
            }
        }

        /// <summary>
        /// One-time pass gated by ReleaseBehaviorVersion. Pistols get release turned off, and SMG
        /// or Rifle profiles still at the old 5 or 4 shots move to 10 or 8; any other value is
        /// kept. The version is set to 1 and saved even when no profiles exist.
        /// </summary>
        private void MigrateReleaseBehavior()
        {
            if (_releaseBehaviorVersion.Value >= 1)
                return;

            foreach (GunProfile profile in _gunProfiles.Values)
            {
                if (profile.Type == WeaponClass.Pistol)
                    profile.AllowRelease.Value = false;
                else if (profile.Type == WeaponClass.SMG && Mathf.Abs(profile.ShotsBeforeRelease.Value - 5f) < 0.01f)
                    profile.ShotsBeforeRelease.Value = 10f;
                else if (profile.Type == WeaponClass.Rifle && Mathf.Abs(profile.ShotsBeforeRelease.Value - 4f) < 0.01f)
                    profile.ShotsBeforeRelease.Value = 8f;
            }

            _releaseBehaviorVersion.Value = 1;
            Save();
        }

        /// <summary>
        /// Turns a scene gun into its profile. Example: "MP5 (Clone)" becomes the name "MP5", the
        /// id "mp5" and the class SMG. Because it runs on every shot, a first-seen gun gets its
        /// entries, page and an index save right here.
        /// </summary>
        private GunProfile GetGunProfile(Gun gun)
        {
            string displayName = CleanGunName(gun != null ? gun.name : "Unknown Gun");
            string id = GunProfileId(displayName);
            WeaponClass type = _gunProfiles.TryGetValue(id, out GunProfile saved) ? ClassifyKeepingSaved(displayName, saved.Type) : Classify(displayName);
            return GetOrCreateGunProfile(id, displayName, type, true);
        }

        /// <summary>
        /// For an existing id only the class can change. When it does, ShotsBeforeRelease follows
        /// the new class default only if it still held the old one (within 0.01), pistols get
        /// release switched off, and the index is saved; recoil entries and the live Tuning stay as
        /// they were. A new id gets thirteen entries and, once the menu exists, its page.
        /// </summary>
        private GunProfile GetOrCreateGunProfile(string id, string name, WeaponClass type, bool saveIndex)
        {
            if (_gunProfiles.TryGetValue(id, out GunProfile existing))
            {
                if (existing.Type != type)
                {
                    float oldDefault = DefaultShotsBeforeRelease(existing.Type);
                    existing.Type = type;
                    if (Mathf.Abs(existing.ShotsBeforeRelease.Value - oldDefault) < 0.01f)
                        existing.ShotsBeforeRelease.Value = DefaultShotsBeforeRelease(type);
                    if (type == WeaponClass.Pistol)
                        existing.AllowRelease.Value = false;
                    SaveGunProfileIndex();
                }
                return existing;
            }

            // _tuning holds the class's current, possibly customized values rather than Defaults;
            // when an entry already exists in the file, its saved value wins over this seed.
            Tuning d = _tuning[type];
            // Entry names look like "Gun_mp5_Snap".
            string prefix = "Gun_" + id + "_";
            var profile = new GunProfile
            {
                Id = id,
                Name = name,
                Type = type,
                Entries = new[]
                {
                    _prefs.CreateEntry(prefix + "Snap", d.Snap),
                    _prefs.CreateEntry(prefix + "Shake", d.Shake),
                    _prefs.CreateEntry(prefix + "Recovery", d.Recovery),
                    _prefs.CreateEntry(prefix + "Vignette", d.Vignette),
                    _prefs.CreateEntry(prefix + "VignetteDuration", d.Duration),
                    _prefs.CreateEntry(prefix + "Randomization", d.Randomization)
                },
                AllowRelease = _prefs.CreateEntry(prefix + "AllowRelease", type != WeaponClass.Pistol),
                ShotsBeforeRelease = _prefs.CreateEntry(prefix + "ShotsBeforeRelease", DefaultShotsBeforeRelease(type)),
                ReleaseForce = _prefs.CreateEntry(prefix + "ReleaseForce", _defaultReleaseForce.Value),
                HandlingMultiplier = _prefs.CreateEntry(prefix + "HandlingMultiplier", 1f),
                ArmKickForce = _prefs.CreateEntry(prefix + "ArmKickForce", DefaultArmKick(type)),
                HandlingPreset = _prefs.CreateEntry(prefix + "HandlingPreset", (int)GunHandlingPreset.Balanced),
                RecoilPreset = _prefs.CreateEntry(prefix + "RecoilPreset", (int)RecoilPreset.Custom)
            };
            // A separate object filled from the entries, so later class tuning edits do not reach
            // this gun.
            profile.Tuning = new Tuning
            {
                Snap = profile.Entries[0].Value,
                Shake = profile.Entries[1].Value,
                Recovery = profile.Entries[2].Value,
                Vignette = profile.Entries[3].Value,
                Duration = profile.Entries[4].Value,
                Randomization = profile.Entries[5].Value
            };
            _gunProfiles[id] = profile;
            if (_individualGunRoot != null)
                AddGunProfilePage(profile);
            if (saveIndex)
                SaveGunProfileIndex();
            return profile;
        }

        /// <summary>
        /// Returns early before BuildMenu has run or when the page already exists, so repeated
        /// "Customize Gun In Hand" presses never add a second page.
        /// </summary>
        private void AddGunProfilePage(GunProfile profile)
        {
            if (_individualGunRoot == null || profile.Page != null)
                return;
            Page gunPage = _individualGunRoot.CreatePage(profile.Name, new Color(0.95f, 0.68f, 0.24f));
            profile.Page = gunPage;
            gunPage.CreateFunction("Load Gun Properties", ComfortColor, () => LoadGunProperties(profile));

            Page recoilPage = gunPage.CreatePage("01 · Recoil", RecoilColor);
            Page handlingPage = gunPage.CreatePage("02 · Handling", new Color(0.95f, 0.68f, 0.24f));
            profile.RecoilPresetElement = recoilPage.CreateEnum("Gun Recoil Preset", PresetColor,
                (RecoilPreset)Mathf.Clamp(profile.RecoilPreset.Value, (int)RecoilPreset.Custom, (int)RecoilPreset.Action),
                value => ApplyGunRecoilPreset(profile, (RecoilPreset)value));
            // The quick buttons call ApplyGunRecoilPreset, the same path as picking a value in the
            // selector.
            AddTypePresetButtons(recoilPage, profile.Type, preset => ApplyGunRecoilPreset(profile, preset));
            profile.HandlingPresetElement = handlingPage.CreateEnum("Gun Handling Preset", PresetColor,
                (GunHandlingPreset)Mathf.Clamp(profile.HandlingPreset.Value, (int)GunHandlingPreset.Custom, (int)GunHandlingPreset.Wild),
                value => ApplyGunHandlingPreset(profile, (GunHandlingPreset)value));
            // A shotgun gets an information button instead of a toggle, because TryReleaseGun
            // skips both the global toggle and the AllowRelease check for shotguns.
            if (profile.Type == WeaponClass.Shotgun)
            {
                handlingPage.CreateFunction("One-Hand Shotgun Fire Always Releases", RecoilColor, () =>
                    LoggerInstance.Msg("One-hand shotgun release is always active."));
            }
            else
            {
                profile.ReleaseToggle = handlingPage.CreateBool("Allow This Gun To Release", RecoilColor,
                    profile.AllowRelease.Value, value => { profile.AllowRelease.Value = value; Save(); });
            }
            // Slot numbers here differ from SetGunFloat's index argument: SetGunFloat uses 0 to 5
            // for tuning, 6 shots, 7 force, 8 recoil scale and 9 arm kick.
            profile.Sliders = new FloatElement[10];
            if (profile.Type != WeaponClass.Shotgun)
            {
                // The callback rounds to whole shots before storing; the slider runs from 2 to 10
                // in steps of 1.
                profile.Sliders[0] = handlingPage.CreateFloat("Rapid Shots Before Release", RecoilColor,
                    profile.ShotsBeforeRelease.Value, 1f, 2f, 10f, value => SetGunFloat(profile, 6, Mathf.Round(value)));
            }
            profile.Sliders[1] = handlingPage.CreateFloat("Release Force", RecoilColor,
                profile.ReleaseForce.Value, 0.05f, 0f, 1.5f, value => SetGunFloat(profile, 7, value));
            handlingPage.CreateFunction("Reset This Gun's Handling", ComfortColor, () => ResetGunHandling(profile));
            // Writes HandlingMultiplier, which multiplies kickDegrees in OnGunFired; it sits on
            // the recoil page and, through SetGunFloat, marks the recoil preset Custom.
            profile.Sliders[2] = recoilPage.CreateFloat("Recoil Scale", GeneralColor,
                profile.HandlingMultiplier.Value, 0.05f, 0f, 2.5f, value => SetGunFloat(profile, 8, value));
            profile.Sliders[3] = recoilPage.CreateFloat("Physical Arm Kick", GeneralColor,
                profile.ArmKickForce.Value, 0.01f, 0f, 0.8f, value => SetGunFloat(profile, 9, value));
            profile.Sliders[4] = recoilPage.CreateFloat("Snap Up", RecoilColor,
                profile.Tuning.Snap, 0.05f, 0f, 3f, value => SetGunFloat(profile, 0, value));
            profile.Sliders[5] = recoilPage.CreateFloat("Camera Shake", new Color(1f, 0.66f, 0.30f),
                profile.Tuning.Shake, 0.05f, 0f, 2f, value => SetGunFloat(profile, 1, value));
            profile.Sliders[6] = recoilPage.CreateFloat("Recovery Speed", GeneralColor,
                profile.Tuning.Recovery, 0.25f, 1f, 18f, value => SetGunFloat(profile, 2, value));
            profile.Sliders[7] = recoilPage.CreateFloat("Vignette Strength", ComfortColor,
                profile.Tuning.Vignette, 0.05f, 0f, 1f, value => SetGunFloat(profile, 3, value));
            profile.Sliders[8] = recoilPage.CreateFloat("Vignette Duration", ComfortColor,
                profile.Tuning.Duration, 0.05f, 0.05f, 1.5f, value => SetGunFloat(profile, 4, value));
            profile.Sliders[9] = recoilPage.CreateFloat("Randomization (± degrees)", PresetColor,
                profile.Tuning.Randomization, 0.1f, 0f, 5f, value => SetGunFloat(profile, 5, value));
            recoilPage.CreateFunction("Reset This Gun's Recoil", ComfortColor, () => ResetGunRecoil(profile));
        }

        /// <summary>
        /// Copies saved entries into the live Tuning and pushes every saved value into the page's
        /// controls; nothing is written back or saved.
        /// </summary>
        private void LoadGunProperties(GunProfile profile)
        {
            profile.Tuning.Snap = profile.Entries[0].Value;
            profile.Tuning.Shake = profile.Entries[1].Value;
            profile.Tuning.Recovery = profile.Entries[2].Value;
            profile.Tuning.Vignette = profile.Entries[3].Value;
            profile.Tuning.Duration = profile.Entries[4].Value;
            profile.Tuning.Randomization = profile.Entries[5].Value;
            if (profile.Sliders != null)
            {
                // Slot 0 is null for shotguns, which have no shots slider.
                if (profile.Sliders[0] != null)
                    profile.Sliders[0].Value = profile.ShotsBeforeRelease.Value;
                profile.Sliders[1].Value = profile.ReleaseForce.Value;
                profile.Sliders[2].Value = profile.HandlingMultiplier.Value;
                profile.Sliders[3].Value = profile.ArmKickForce.Value;
                // Slots 4 to 9 mirror Entries 0 to 5.
                for (int i = 0; i < 6; i++)
                    profile.Sliders[i + 4].Value = profile.Entries[i].Value;
            }
            if (profile.ReleaseToggle != null)
                profile.ReleaseToggle.Value = profile.AllowRelease.Value;
            if (profile.HandlingPresetElement != null)
                profile.HandlingPresetElement.Value = (GunHandlingPreset)Mathf.Clamp(profile.HandlingPreset.Value, (int)GunHandlingPreset.Custom, (int)GunHandlingPreset.Wild);
            if (profile.RecoilPresetElement != null)
                profile.RecoilPresetElement.Value = (RecoilPreset)Mathf.Clamp(profile.RecoilPreset.Value, (int)RecoilPreset.Custom, (int)RecoilPreset.Action);
            LoggerInstance.Msg("Loaded saved gun properties for " + profile.Name + ".");
        }

        /// <summary>
        /// Shared setter for every per-gun slider. Indexes 0 to 5 update both the entry and the
        /// live Tuning, while 6 to 9 update only their own entry. Indexes 6 and 7 mark the handling
        /// preset Custom; every other index, including 8 and 9, marks the recoil preset Custom.
        /// </summary>
        private void SetGunFloat(GunProfile profile, int index, float value)
        {
            if (index < 6)
            {
                profile.Entries[index].Value = value;
                switch (index)
                {
                    case 0: profile.Tuning.Snap = value; break;
                    case 1: profile.Tuning.Shake = value; break;
                    case 2: profile.Tuning.Recovery = value; break;
                    case 3: profile.Tuning.Vignette = value; break;
                    case 4: profile.Tuning.Duration = value; break;
                    case 5: profile.Tuning.Randomization = value; break;
                }
            }
            else if (index == 6) profile.ShotsBeforeRelease.Value = value;
            else if (index == 7) profile.ReleaseForce.Value = value;
            else if (index == 8) profile.HandlingMultiplier.Value = value;
            else if (index == 9) profile.ArmKickForce.Value = value;
            if (index >= 6 && index < 8)
            {
                profile.HandlingPreset.Value = (int)GunHandlingPreset.Custom;
                if (profile.HandlingPresetElement != null)
                    profile.HandlingPresetElement.Value = GunHandlingPreset.Custom;
            }
            else
            {
                profile.RecoilPreset.Value = (int)RecoilPreset.Custom;
                if (profile.RecoilPresetElement != null)
                    profile.RecoilPresetElement.Value = RecoilPreset.Custom;
            }
            Save();
        }

        /// <summary>
        /// Custom only records the choice and leaves the values alone. Any other preset overwrites
        /// shots, force and AllowRelease and pushes them into the controls; for example Loose on an
        /// SMG gives 8 shots and force 0.9, and Wild on a pistol gives 3 shots, force 1.2 and
        /// release off.
        /// </summary>
        private void ApplyGunHandlingPreset(GunProfile profile, GunHandlingPreset preset)
        {
            profile.HandlingPreset.Value = (int)preset;
            if (preset != GunHandlingPreset.Custom)
            {
                // Shotguns always get 1 shot. The other presets give Controlled 6/10, Balanced the
                // class default, Loose 4/8 and Wild 3/6, with the first number for pistols.
                float presetShots = profile.Type == WeaponClass.Shotgun ? 1f :
                    preset == GunHandlingPreset.Controlled ? (profile.Type == WeaponClass.Pistol ? 6f : 10f) :
                    preset == GunHandlingPreset.Balanced ? DefaultShotsBeforeRelease(profile.Type) :
                    preset == GunHandlingPreset.Loose ? (profile.Type == WeaponClass.Pistol ? 4f : 8f) :
                    (profile.Type == WeaponClass.Pistol ? 3f : 6f);
                float presetForce = preset == GunHandlingPreset.Controlled ? 0.3f :
                    preset == GunHandlingPreset.Balanced ? 0.6f :
                    preset == GunHandlingPreset.Loose ? 0.9f : 1.2f;
                profile.ShotsBeforeRelease.Value = presetShots;
                profile.ReleaseForce.Value = presetForce;
                // Overrides a manual toggle: release goes on for every non-pistol and off for
                // pistols.
                profile.AllowRelease.Value = profile.Type != WeaponClass.Pistol;
                if (profile.Sliders != null)
                {
                    if (profile.Sliders[0] != null)
                        profile.Sliders[0].Value = presetShots;
                    profile.Sliders[1].Value = presetForce;
                }
                if (profile.ReleaseToggle != null)
                    profile.ReleaseToggle.Value = profile.AllowRelease.Value;
            }
            if (profile.HandlingPresetElement != null)
                profile.HandlingPresetElement.Value = preset;
            Save();
        }

        /// <summary>
        /// Recomputes all six values from the hardcoded class Defaults, not the class's current
        /// tuning. Example, Medium on a Rifle (scale 0.72): Snap 0.69×0.72≈0.497, Shake ≈0.230,
        /// Recovery 11/0.72≈15.28, Vignette 0.50×1.044=0.522, Duration 0.18, Randomization 1.368.
        /// </summary>
        private void ApplyGunRecoilPreset(GunProfile profile, RecoilPreset preset)
        {
            profile.RecoilPreset.Value = (int)preset;
            if (preset != RecoilPreset.Custom)
            {
                Tuning defaults = Defaults(profile.Type);
                float scale = RecoilPresetScale(profile.Type, preset);
                float[] values =
                {
                    defaults.Snap * scale,
                    defaults.Shake * scale,
                    defaults.Recovery / Math.Max(0.5f, scale),
                    Mathf.Clamp01(defaults.Vignette * (0.9f + scale * 0.2f)),
                    preset == RecoilPreset.Action ? 0.14f : defaults.Duration,
                    Mathf.Clamp(defaults.Randomization * scale, 0f, 5f)
                };
                profile.Tuning = new Tuning
                {
                    Snap = values[0],
                    Shake = values[1],
                    Recovery = values[2],
                    Vignette = values[3],
                    Duration = values[4],
                    Randomization = values[5]
                };
                // Entry i and slider i+4 are kept in step with the new Tuning.
                for (int i = 0; i < values.Length; i++)
                {
                    profile.Entries[i].Value = values[i];
                    profile.Sliders[i + 4].Value = values[i];
                }
            }
            if (profile.RecoilPresetElement != null)
                profile.RecoilPresetElement.Value = preset;
            Save();
        }

        /// <summary>
        /// Runs both halves; each half saves on its own.
        /// </summary>
        private void ResetGunProfile(GunProfile profile) { ResetGunRecoil(profile); ResetGunHandling(profile); }

        /// <summary>
        /// Restores from the class's current _tuning, which may be customized, unlike the recoil
        /// presets that start from Defaults. It also resets recoil scale to 1 and arm kick to the
        /// class default, and marks the recoil preset Custom.
        /// </summary>
        private void ResetGunRecoil(GunProfile profile)
        {
            Tuning d = _tuning[profile.Type];
            float[] values = { d.Snap, d.Shake, d.Recovery, d.Vignette, d.Duration, d.Randomization };
            for (int i = 0; i < values.Length; i++) { profile.Entries[i].Value = values[i]; profile.Sliders[i + 4].Value = values[i]; }
            profile.Tuning = new Tuning
            {
                Snap = values[0], Shake = values[1], Recovery = values[2],
                Vignette = values[3], Duration = values[4], Randomization = values[5]
            };
            profile.HandlingMultiplier.Value = 1f;
            profile.ArmKickForce.Value = DefaultArmKick(profile.Type);
            profile.Sliders[2].Value = 1f;
            profile.Sliders[3].Value = profile.ArmKickForce.Value;
            profile.RecoilPreset.Value = (int)RecoilPreset.Custom;
            profile.RecoilPresetElement.Value = RecoilPreset.Custom;
            Save();
        }

        /// <summary>
        /// Release and shot count go back to class defaults, force to the current global
        /// DefaultReleaseForce, and the handling preset to Balanced.
        /// </summary>
        private void ResetGunHandling(GunProfile profile)
        {
            profile.AllowRelease.Value = profile.Type != WeaponClass.Pistol;
            profile.ShotsBeforeRelease.Value = DefaultShotsBeforeRelease(profile.Type);
            profile.ReleaseForce.Value = _defaultReleaseForce.Value;
            profile.HandlingPreset.Value = (int)GunHandlingPreset.Balanced;
            if (profile.Sliders[0] != null) profile.Sliders[0].Value = profile.ShotsBeforeRelease.Value;
            profile.Sliders[1].Value = profile.ReleaseForce.Value;
            if (profile.ReleaseToggle != null)
                profile.ReleaseToggle.Value = profile.AllowRelease.Value;
            profile.HandlingPresetElement.Value = GunHandlingPreset.Balanced;
            Save();
        }

        /// <summary>
        /// Clearing _shotsSinceRelease restarts every one-hand release count; cadence streaks are
        /// left as they are.
        /// </summary>
        private void ResetAllGunProfiles()
        {
            foreach (GunProfile profile in _gunProfiles.Values.ToArray())
                ResetGunProfile(profile);
            _shotsSinceRelease.Clear();
            Save();
        }

        /// <summary>
        /// Rewrites the whole index from the dictionary, storing each class as its enum integer,
        /// which LoadSavedGunProfiles clamps back on load.
        /// </summary>
        private void SaveGunProfileIndex()
        {
            _gunProfileIndex.Value = JsonSerializer.Serialize(_gunProfiles.Values.Select(profile =>
                new GunProfileRecord { Id = profile.Id, Name = profile.Name, Type = (int)profile.Type }).ToList());
            Save();
        }

        private static float DefaultShotsBeforeRelease(WeaponClass type)
        {
            return type == WeaponClass.Pistol ? 4f :
                type == WeaponClass.Shotgun ? 1f :
                type == WeaponClass.SMG ? 10f :
                type == WeaponClass.Rifle ? 8f : 4f;
        }

        /// <summary>
        /// Shotgun takes the final branch, 0.075.
        /// </summary>
        private static float DefaultArmKick(WeaponClass type)
        {
            return type == WeaponClass.Pistol ? 0.025f :
                type == WeaponClass.SMG ? 0.035f :
                type == WeaponClass.Rifle ? 0.05f : 0.075f;
        }

        /// <summary>
        /// Per-class multipliers shared by presets and migration. Custom is always 1; Hard runs
        /// from 1.00 for Rifle to 1.28 for Shotgun, which takes the final branch.
        /// </summary>
        private static float RecoilPresetScale(WeaponClass type, RecoilPreset preset)
        {
            if (preset == RecoilPreset.Custom)
                return 1f;
            if (type == WeaponClass.Pistol)
                return preset == RecoilPreset.Light ? 0.52f :
                    preset == RecoilPreset.Medium ? 0.75f :
                    preset == RecoilPreset.Hard ? 1.05f :
                    preset == RecoilPreset.Action ? 0.92f : 1f;
            if (type == WeaponClass.SMG)
                return preset == RecoilPreset.Light ? 0.50f :
                    preset == RecoilPreset.Medium ? 0.76f :
                    preset == RecoilPreset.Hard ? 1.02f :
                    preset == RecoilPreset.Action ? 0.90f : 1f;
            if (type == WeaponClass.Rifle)
                return preset == RecoilPreset.Light ? 0.48f :
                    preset == RecoilPreset.Medium ? 0.72f :
                    preset == RecoilPreset.Hard ? 1.00f :
                    preset == RecoilPreset.Action ? 0.88f : 1f;
            return preset == RecoilPreset.Light ? 0.42f :
                preset == RecoilPreset.Medium ? 0.70f :
                preset == RecoilPreset.Hard ? 1.28f :
                preset == RecoilPreset.Action ? 1.10f : 1f;
        }

        /// <summary>
        /// Removes every "(Clone)" occurrence, the suffix Unity gives to instantiated objects;
        /// blank names become "Unknown Gun".
        /// </summary>
        private static string CleanGunName(string name)
        {
            return string.IsNullOrWhiteSpace(name) ? "Unknown Gun" : name.Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// Example: "Desert Eagle (Clone)" becomes "desert eagle" and then "desert_eagle"; symbols
        /// at either end turn into underscores that Trim removes.
        /// </summary>
        private static string GunProfileId(string name)
        {
            string normalized = CleanGunName(name).ToLowerInvariant();
            return new string(normalized.Select(character =>
                char.IsLetterOrDigit(character) ? character : '_').ToArray()).Trim('_');
        }

        /// <summary>
        /// Checks the left hand first, so with a gun in each hand the left one is returned. Looks
        /// on the held object, then its children, then its parents; an exception on one hand is
        /// swallowed and the other hand is still tried.
        /// </summary>
        private static Gun FindHeldGun()
        {
            Hand[] hands = { Player.LeftHand, Player.RightHand };
            foreach (Hand hand in hands)
            {
                if (hand == null)
                    continue;
                try
                {
                    GameObject held = Player.GetObjectInHand(hand);
                    if (held == null)
                        continue;
                    Gun gun = held.GetComponent<Gun>() ??
                        held.GetComponentInChildren<Gun>() ??
                        held.GetComponentInParent<Gun>();
                    if (gun != null)
                        return gun;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Logs a warning and does nothing when no gun is held.
        /// </summary>
        private void ConfigureGunInHand()
        {
            Gun heldGun = FindHeldGun();
            if (heldGun == null)
            {
                LoggerInstance.Warning("Hold a gun, then select Customize Gun In Hand in the Gun Handling menu.");
                return;
            }
            GunProfile profile = GetGunProfile(heldGun);
            // Builds the page if the profile had none yet; returns at once when it already exists.
            AddGunProfilePage(profile);
            LoggerInstance.Msg("Opened saved handling and recoil properties for " + profile.Name + ".");
        }

        /// <summary>
        /// Finds class entries that still match, each value within 0.035, the numbers an older
        /// formula gave for one of the five presets, and rewrites them with the current formula for
        /// that preset. Only the first matching preset is converted; sets matching none are kept.
        /// Example: Rifle at Custom read 0.94, 0.42, 7, 1.0 (vignette clamped), 0.20, 2.0 and
        /// becomes 0.69, 0.32, 11, 0.55, 0.18, 1.90.
        /// </summary>
        private static void MigrateSavedPreset(WeaponClass type, MelonPreferences_Entry<float>[] entries)
        {
            float typeFactor = type == WeaponClass.Pistol ? 0.70f : type == WeaponClass.SMG ? 0.80f : type == WeaponClass.Rifle ? 1.00f : 1.40f;
            // Positions line up with the presets array below: Custom 1.00, Light 0.43, Medium
            // 0.94, Hard 1.38, Action 1.15.
            float[] multipliers = { 1.00f, 0.43f, 0.94f, 1.38f, 1.15f };
            RecoilPreset[] presets =
            {
                RecoilPreset.Custom, RecoilPreset.Light, RecoilPreset.Medium, RecoilPreset.Hard, RecoilPreset.Action
            };
            for (int preset = 0; preset < multipliers.Length; preset++)
            {
                float multiplier = multipliers[preset];
                float[] values =
                {
                    0.94f * typeFactor * multiplier,
                    0.42f * typeFactor * multiplier,
                    7f / Math.Max(0.5f, multiplier),
                    Mathf.Clamp01(0.95f * (0.9f + multiplier * 0.2f)),
                    presets[preset] == RecoilPreset.Action ? 0.14f : 0.20f,
                    Mathf.Clamp(2f * typeFactor * multiplier, 0f, 5f)
                };
                bool matchesPreset = true;
                for (int index = 0; index < values.Length; index++)
                    if (Mathf.Abs(entries[index].Value - values[index]) > 0.035f)
                    { matchesPreset = false; break; }
                if (matchesPreset)
                {
                    Tuning d = Defaults(type);
                    float scale = RecoilPresetScale(type, presets[preset]);
                    float[] migrated =
                    {
                        d.Snap * scale, d.Shake * scale, d.Recovery / Math.Max(0.5f, scale),
                        Mathf.Clamp01(d.Vignette * (0.9f + scale * 0.2f)),
                        presets[preset] == RecoilPreset.Action ? 0.14f : d.Duration,
                        Mathf.Clamp(d.Randomization * scale, 0f, 5f)
                    };
                    for (int index = 0; index < migrated.Length; index++)
                        entries[index].Value = migrated[index];
                    return;
                }
            }
        }

        /// <summary>
        /// Builds one class page. The selector always opens showing Medium whatever is saved, and
        /// choosing Custom changes nothing because ApplyPresetValues returns false for it.
        /// </summary>
        private void AddTuningControls(Page page, WeaponClass type)
        {
            Tuning d = _tuning[type];
            Color shake = type == WeaponClass.Pistol ? new Color(0.45f, 0.80f, 1.00f) :
                type == WeaponClass.SMG ? new Color(0.45f, 1.00f, 0.65f) :
                type == WeaponClass.Rifle ? new Color(1.00f, 0.66f, 0.30f) : new Color(1.00f, 0.38f, 0.38f);

            page.CreateEnum("Profile Preset", PresetColor, RecoilPreset.Medium,
                value => ApplyPreset(type, (RecoilPreset)value));
            AddTypePresetButtons(page, type, preset => ApplyPreset(type, preset));
            // Slider order must match entry order, because Set, ApplyPresetValues and
            // ResetAllSettings address both arrays with the same index.
            _sliders[type] = new[]
            {
                page.CreateFloat("Snap Up", RecoilColor, d.Snap, 0.05f, 0f, 3f,
                    value => Set(type, 0, value)),
                page.CreateFloat("Camera Shake", shake, d.Shake, 0.05f, 0f, 2f,
                    value => Set(type, 1, value)),
                page.CreateFloat("Recovery Speed", GeneralColor, d.Recovery, 0.25f, 1f, 18f,
                    value => Set(type, 2, value)),
                page.CreateFloat("Vignette Strength", ComfortColor, d.Vignette, 0.05f, 0f, 1f,
                    value => Set(type, 3, value)),
                page.CreateFloat("Vignette Duration", ComfortColor, d.Duration, 0.05f, 0.05f, 1.5f,
                    value => Set(type, 4, value)),
                page.CreateFloat("Randomization (± degrees)", PresetColor, d.Randomization, 0.1f, 0f, 5f,
                    value => Set(type, 5, value))
            };
        }

        /// <summary>
        /// Adds four buttons, Light through Action; the apply callback decides whether a class or a
        /// single gun receives the preset.
        /// </summary>
        private static void AddTypePresetButtons(Page page, WeaponClass type, Action<RecoilPreset> apply)
        {
            Color color = type == WeaponClass.Shotgun ? new Color(1.00f, 0.38f, 0.38f) : PresetColor;
            page.CreateFunction("Quick Apply " + type + "Light", color, () => apply(RecoilPreset.Light));
            page.CreateFunction("Quick Apply " + type + "Medium", color, () => apply(RecoilPreset.Medium));
            page.CreateFunction("Quick Apply " + type + "Hard", color, () => apply(RecoilPreset.Hard));
            page.CreateFunction("Quick Apply " + type + "Action", color, () => apply(RecoilPreset.Action));
        }

        /// <summary>
        /// Updates the class entry and the live class Tuning; any index above 4 goes to
        /// Randomization. Existing gun profiles keep their own copies, so only guns created
        /// afterwards take the new value as their seed.
        /// </summary>
        private void Set(WeaponClass type, int index, float value)
        {
            _entries[type][index].Value = value;
            Tuning d = _tuning[type];
            switch (index)
            {
                case 0: d.Snap = value; break;
                case 1: d.Shake = value; break;
                case 2: d.Recovery = value; break;
                case 3: d.Vignette = value; break;
                case 4: d.Duration = value; break;
                default: d.Randomization = value; break;
            }
            Save();
        }

        /// <summary>
        /// Applies the preset to the class, then to every profile of that class through
        /// ApplyGunRecoilPreset; Custom leaves both untouched.
        /// </summary>
        private void ApplyPreset(WeaponClass type, RecoilPreset preset)
        {
            if (!ApplyPresetValues(type, preset))
                return;
            foreach (GunProfile profile in _gunProfiles.Values.Where(profile => profile.Type == type).ToArray())
                ApplyGunRecoilPreset(profile, preset);
            Save();
            LoggerInstance.Msg("Applied " + preset + " preset to " + type + ".");
        }

        /// <summary>
        /// Same formula as ApplyGunRecoilPreset, written into the class's live Tuning in place, its
        /// entries and its sliders; returns false for Custom so callers skip the rest.
        /// </summary>
        private bool ApplyPresetValues(WeaponClass type, RecoilPreset preset)
        {
            if (preset == RecoilPreset.Custom)
                return false;
            float m = RecoilPresetScale(type, preset);
            Tuning d = Defaults(type); Tuning t = _tuning[type];
            t.Snap = d.Snap * m; t.Shake = d.Shake * m; t.Recovery = d.Recovery / Math.Max(0.5f, m);
            t.Vignette = Mathf.Clamp01(d.Vignette * (0.9f + m * 0.2f));
            t.Duration = preset == RecoilPreset.Action ? 0.14f : d.Duration;
            t.Randomization = Mathf.Clamp(d.Randomization * m, 0f, 5f);
            for (int i = 0; i < 6; i++)
            {
                _entries[type][i].Value = i == 0 ? t.Snap : i == 1 ? t.Shake : i == 2 ? t.Recovery :
                    i == 3 ? t.Vignette : i == 4 ? t.Duration : t.Randomization;
            }
            for (int i = 0; i < 6; i++) _sliders[type][i].Value = _entries[type][i].Value;
            return true;
        }

        /// <summary>
        /// Uses the stored global preset; a stored Custom makes the call do nothing.
        /// </summary>
        private void ApplyPresetToAll() { ApplyPresetToAll((RecoilPreset)Mathf.Clamp(_globalPreset.Value, (int)RecoilPreset.Custom, (int)RecoilPreset.Action)); }

        /// <summary>
        /// Overwrites every class tuning and every gun profile, customized or not, and records the
        /// preset as the global choice in both the entry and its selector.
        /// </summary>
        private void ApplyPresetToAll(RecoilPreset preset)
        {
            if (preset == RecoilPreset.Custom)
                return;
            _globalPreset.Value = (int)preset;
            _globalPresetElement.Value = preset;
            foreach (WeaponClass type in Enum.GetValues(typeof(WeaponClass)))
                ApplyPresetValues(type, preset);
            foreach (GunProfile profile in _gunProfiles.Values.ToArray())
                ApplyGunRecoilPreset(profile, preset);
            Save();
            LoggerInstance.Msg("Applied " + preset + " preset to all gun classes.");
        }

        /// <summary>
        /// Resets globals and their controls, the class tunings to Defaults, the live kick and
        /// vignette, then every gun profile. Order matters: class tunings and DefaultReleaseForce
        /// are reset before ResetGunProfile, because ResetGunRecoil copies from _tuning and
        /// ResetGunHandling reads the release force.
        /// </summary>
        private void ResetAllSettings()
        {
            _enabled.Value = true;
            _vignetteEnabled.Value = true;
            _dynamicEnabled.Value = true;
            _dynamicIntensity.Value = 1f;
            _oneHandDropEnabled.Value = true;
            _defaultReleaseForce.Value = 0.6f;
            _globalPreset.Value = (int)RecoilPreset.Medium;
            _enabledElement.Value = true;
            _vignetteElement.Value = true;
            _dynamicElement.Value = true;
            _dynamicIntensityElement.Value = 1f;
            _globalReleaseElement.Value = true;
            _defaultReleaseForceElement.Value = 0.6f;
            _globalPresetElement.Value = RecoilPreset.Medium;

            foreach (WeaponClass type in Enum.GetValues(typeof(WeaponClass)))
            {
                Tuning d = Defaults(type);
                Tuning t = _tuning[type];
                t.Snap = d.Snap;
                t.Shake = d.Shake;
                t.Recovery = d.Recovery;
                t.Vignette = d.Vignette;
                t.Duration = d.Duration;
                t.Randomization = d.Randomization;
                float[] values = { t.Snap, t.Shake, t.Recovery, t.Vignette, t.Duration, t.Randomization };
                for (int i = 0; i < values.Length; i++)
                {
                    _entries[type][i].Value = values[i];
                    _sliders[type][i].Value = values[i];
                }
            }
            // Clearing the live kick and vignette makes the reset take effect on the next frame
            // instead of after the current decay.
            _rotationKick = Vector3.zero;
            _vignetteAlpha = 0f;
            _vignetteTimer = 0f;
            foreach (GunProfile profile in _gunProfiles.Values.ToArray())
                ResetGunProfile(profile);
            // Clears shot counts, streaks and timers so cadence and release counting start over;
            // _trackedReleaseGuns is left for ResetReleaseCountsForDroppedGuns to prune.
            _shotsSinceRelease.Clear();
            _shotStreaks.Clear();
            _lastShotTimes.Clear();
            _lastReleaseShotTimes.Clear();
            Save();
            LoggerInstance.Msg("All recoil and comfort settings reset to defaults.");
        }

        /// <summary>
        /// Fixed baseline that never changes at runtime. Presets, migration and ResetAllSettings
        /// start from these values, while new gun profiles and ResetGunRecoil start from _tuning;
        /// Shotgun is the final branch.
        /// </summary>
        private static Tuning Defaults(WeaponClass type)
        {
            return type == WeaponClass.Pistol ? new Tuning { Snap = 0.48f, Shake = 0.22f, Recovery = 15f, Vignette = 0.48f, Duration = 0.14f, Randomization = 1.35f }
                : type == WeaponClass.SMG ? new Tuning { Snap = 0.52f, Shake = 0.27f, Recovery = 13f, Vignette = 0.48f, Duration = 0.16f, Randomization = 1.65f }
                : type == WeaponClass.Rifle ? new Tuning { Snap = 0.69f, Shake = 0.32f, Recovery = 11f, Vignette = 0.50f, Duration = 0.18f, Randomization = 1.90f }
                : new Tuning { Snap = 0.93f, Shake = 0.38f, Recovery = 9f, Vignette = 0.54f, Duration = 0.22f, Randomization = 2.10f };
        }

        /// <summary>
        /// HasEntry is checked first, so a missing old entry yields the given fallback.
        /// </summary>
        private static T LegacyValue<T>(string category, string name, T fallback)
        {
            return MelonPreferences.HasEntry(category, name)
                ? MelonPreferences.GetEntryValue<T>(category, name)
                : fallback;
        }

        /// <summary>
        /// Saves first so the new category, holding the migrated values, is on disk, then removes
        /// the old section from MelonPreferences.cfg in the user data directory. A failure only
        /// logs, since the values have already been copied.
        /// </summary>
        private void MigrateLegacyCategory()
        {
            try
            {
                MelonPreferences.Save();
                string path = System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
                MelonPreferences.RemoveCategoryFromFile(path, "BodyCamRecoil");
                LoggerInstance.Msg("Migrated existing recoil settings to the Garlador's Recoil category.");
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Could not remove the old settings section: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes all preferences to disk; called after every change, including every slider
        /// callback.
        /// </summary>
        private void Save() { MelonPreferences.Save(); }

        /// <summary>
        /// Per-shot pipeline. The profile is resolved first, release is attempted before any kick,
        /// then cadence and dynamic scale feed both the camera kick and the arm kick.
        /// </summary>
        private void OnGunFired(Gun gun)
        {
            if (gun == null || !IsHeldByLocalPlayer(gun)) return;
            GunProfile profile = GetGunProfile(gun);
            // Firing reads the profile's live Tuning; class-level tuning plays no part here.
            Tuning settings = profile.Tuning;
            // Sits before the _enabled check, so release counting and detaching happen even with
            // recoil turned off.
            TryReleaseGun(gun, profile);
            float cadenceScale = TrackShotCadence(gun);
            float dynamicScale = _dynamicEnabled.Value ? GetDynamicScale(gun) : 1f;
            // With dynamic recoil off the intensity is 0, which makes the next line give exactly
            // 1.
            float intensity = _dynamicEnabled.Value ? Mathf.Clamp(_dynamicIntensity.Value, 0f, 2f) : 0f;
            // Example: dynamic scale 1.6 at intensity 0.5 gives 1 + 0.6×0.5 = 1.3; the result is
            // kept within 0.45 to 3.
            dynamicScale = Mathf.Clamp(1f + (dynamicScale - 1f) * intensity, 0.45f, 3f);
            // The latest shot's gun sets the decay rate for all kick still in flight.
            _recoveryRate = settings.Recovery;
            if (!_firstShotLogged)
            {
                LoggerInstance.Msg("Local player gunfire detected (" + gun.name + "); applying rotational recoil.");
                _firstShotLogged = true;
            }
            if (_enabled.Value)
            {
                // Example: Rifle Snap 0.69, dynamic 1.3, recoil scale 1 and the third linked shot
                // (cadence 1.13) give about 1.01 degrees.
                float kickDegrees = settings.Snap * dynamicScale * profile.HandlingMultiplier.Value * cadenceScale;
                // Randomization is blended 80 percent toward the dynamic scale: dynamic 1.3 and
                // Randomization 1.9 give 1.9×1.24≈2.36, capped at 5.
                float jitterRange = kickDegrees > 0f ? Mathf.Clamp(settings.Randomization * Mathf.Lerp(1f, dynamicScale, 0.8f), 0f, 5f) : 0f;
                // Continuing the example, 1.01×5.8≈5.88 stays under the 6.5 cap, jitter of up to
                // ±2.36 is added, and the sum is clamped to 0.15..6.5, so a shot with any kick
                // lifts at least 0.15 degrees.
                float verticalSpike = kickDegrees > 0f ? Mathf.Clamp(Mathf.Min(kickDegrees * 5.8f, 6.5f) + UnityEngine.Random.Range(-jitterRange, jitterRange), 0.15f, 6.5f) : 0f;
                if (verticalSpike > 0f)
                    _rotationKick.x = Mathf.Max(_rotationKick.x - verticalSpike, -11f);
                _rotationKick.y = Mathf.Clamp(_rotationKick.y + UnityEngine.Random.Range(-jitterRange, jitterRange), -8f, 8f);
                // Roll jitter is scaled by 0.4 plus Shake; this is the only place firing uses
                // Shake.
                _rotationKick.z = Mathf.Clamp(_rotationKick.z + UnityEngine.Random.Range(-jitterRange, jitterRange) * (0.4f + settings.Shake), -6f, 6f);
                TryApplyArmKick(gun, profile, dynamicScale, cadenceScale);
            }
            // Outside the _enabled check, so the vignette still triggers with recoil turned off.
            if (_vignetteEnabled.Value && settings.Vignette > 0f)
            {
                // Example: Vignette 0.5 gives alpha 0.85; Max keeps a stronger fade already in
                // progress, and each shot restarts the timer at Duration.
                _vignetteAlpha = Mathf.Max(_vignetteAlpha, Mathf.Clamp01(settings.Vignette * 1.7f));
                _vignetteTimer = settings.Duration;
            }
        }

        /// <summary>
        /// Shots on the same gun object within 0.65 seconds of the previous one extend the streak;
        /// a longer gap restarts it at 1. The window uses unscaled time, so time scale does not
        /// change it. The streak also records the gun for release-state pruning.
        /// </summary>
        private float TrackShotCadence(Gun gun)
        {
            int id = gun.GetInstanceID();
            float now = Time.unscaledTime;
            _trackedReleaseGuns[id] = gun;
            bool rapidLink = _lastShotTimes.TryGetValue(id, out float previous) && now - previous <= 0.65f;
            _shotStreaks[id] = rapidLink ? (_shotStreaks.TryGetValue(id, out int streak) ? streak : 1) + 1 : 1;
            _lastShotTimes[id] = now;

            // Rapid shootouts build up visibly, and dropping back to slower fire resets the link.
            return 1f + Mathf.Min((_shotStreaks[id] - 1) * 0.065f, 0.52f);
        }


        /// <summary>
        /// Product of grip, aim and movement factors, clamped to 0.55..3. Grip is 0.90 with both
        /// hands, otherwise a class factor taken from the gun name through Classify rather than the
        /// profile class. Example: one-handed Rifle 1.50, aimed 30 degrees up (1 + 18/45×0.62 ≈
        /// 1.248), running 1.48 gives about 2.77.
        /// </summary>
        private float GetDynamicScale(Gun gun)
        {
            WeaponClass type = Classify(gun.name);
            float grip = Player.LeftHand != null && Player.RightHand != null &&
                IsHeldByLocalHand(gun, Player.LeftHand) && IsHeldByLocalHand(gun, Player.RightHand)
                ? 0.90f
                : type == WeaponClass.Pistol ? 1.05f : type == WeaponClass.SMG ? 1.35f : type == WeaponClass.Rifle ? 1.50f : 1.70f;
            // The dot of forward with up is the sine of elevation, so Asin gives degrees above or
            // below horizontal; the following Abs treats up and down aim alike.
            float aimAngle = Mathf.Asin(Mathf.Clamp(Vector3.Dot(gun.transform.forward.normalized, Vector3.up), -1f, 1f)) * Mathf.Rad2Deg;
            // Within 12 degrees the factor is 0.78; past that it starts at 1 and rises linearly to
            // 1.62 at 57 degrees and beyond.
            float aim = Mathf.Abs(aimAngle) <= 12f ? 0.78f : 1f + Mathf.Clamp01((Mathf.Abs(aimAngle) - 12f) / 45f) * 0.62f;
            // Still, and any state not listed, gives 0.92.
            float movement = _movement == PlayerMovement.Crouching ? 0.82f :
                _movement == PlayerMovement.Walking ? 1.18f :
                _movement == PlayerMovement.Running ? 1.48f :
                _movement == PlayerMovement.Jumping ? 1.72f : 0.92f;
            return Mathf.Clamp(grip * aim * movement, 0.55f, 3.00f);
        }

        /// <summary>
        /// Forces a one-handed gun out of the hand. Pistols need AllowRelease; non-shotguns also
        /// need the global toggle; shotguns release on every one-handed shot. Other guns need a
        /// chain of shots each at most 0.32 seconds apart, and the shot reaching ShotsBeforeRelease
        /// triggers it: at 8, the eighth chained shot releases, and a longer gap restarts at 1.
        /// </summary>
        private void TryReleaseGun(Gun gun, GunProfile profile)
        {
            // Either the raw gun name or the saved class can mark a gun as a pistol or a shotgun.
            bool isPistol = IsPistolName(gun.name) || profile.Type == WeaponClass.Pistol;
            bool isShotgun = Classify(gun.name) == WeaponClass.Shotgun || profile.Type == WeaponClass.Shotgun;
            if (isPistol && !profile.AllowRelease.Value)
                return;
            if (!isShotgun && (!_oneHandDropEnabled.Value || !profile.AllowRelease.Value))
                return;

            int gunId = gun.GetInstanceID();
            Hand hand;
            // Left hand is tested first; a gun held in both hands resets its count and never
            // releases.
            if (IsHeldByLocalHand(gun, Player.LeftHand))
            {
                if (IsHeldByLocalHand(gun, Player.RightHand))
                {
                    _shotsSinceRelease[gunId] = 0;
                    _lastReleaseShotTimes.Remove(gunId);
                    return;
                }
                hand = Player.LeftHand;
            }
            else if (IsHeldByLocalHand(gun, Player.RightHand)) hand = Player.RightHand;
            else return;

            float now = Time.unscaledTime;
            _trackedReleaseGuns[gunId] = gun;
            int shotCount;
            if (isShotgun)
            {
                shotCount = 1;
                _shotsSinceRelease[gunId] = 1;
            }
            else
            {
                // With no earlier chained shot the delay is float.MaxValue, so a chain's first
                // shot counts as 1 and returns before any release for non-shotguns.
                float quickDelay = _lastReleaseShotTimes.TryGetValue(gunId, out float lastReleaseShot) ? now - lastReleaseShot : float.MaxValue;
                shotCount = quickDelay <= 0.32f && _shotsSinceRelease.TryGetValue(gunId, out int previousCount)
                    ? previousCount + 1 : 1;
                _shotsSinceRelease[gunId] = shotCount;
                _lastReleaseShotTimes[gunId] = now;
                // Rounded and clamped to 1..10 whatever the saved value.
                int requiredShots = Mathf.Clamp(Mathf.RoundToInt(profile.ShotsBeforeRelease.Value), 1, 10);
                if (quickDelay > 0.32f || shotCount < requiredShots)
                    return;
            }

            try
            {
                // Release needs the hand's attached receiver to be a Grip; TryCast is the Il2Cpp
                // type check and gives null for other types.
                if (!hand.HasAttachedObject()) return;
                Grip grip = hand.AttachedReceiver != null ? hand.AttachedReceiver.TryCast<Grip>() : null;
                if (grip == null) return;
                Rigidbody gunBody = FindGunRigidbody(gun);

                // ForceDetach drops the grip; an impulse along the barrel, tilted up by a quarter,
                // then pushes the gun away with force capped at 1.5.
                grip.ForceDetach(true);
                if (gunBody != null && profile.ReleaseForce.Value > 0f)
                {
                    Vector3 releaseDirection = (gun.transform.forward + Vector3.up * 0.25f).normalized;
                    gunBody.AddForce(releaseDirection * Mathf.Clamp(profile.ReleaseForce.Value, 0f, 1.5f), ForceMode.Impulse);
                }
                // Count and chain timer reset after a release so a regrab starts from zero.
                _shotsSinceRelease[gunId] = 0;
                _lastReleaseShotTimes.Remove(gunId);
                LoggerInstance.Msg("Released " + profile.Name + " after " + shotCount + " one-hand shot(s).");
            }
            catch (Exception ex)
            {
                // Failures only log, and the count stays where it was.
                LoggerInstance.Warning("Could not release " + profile.Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Walks up from the gun and stops before the rig manager's transform, returning the first
        /// rigidbody found on the way; if none is found, takes the first rigidbody at or below the
        /// gun.
        /// </summary>
        private static Rigidbody FindGunRigidbody(Gun gun)
        {
            if (gun == null)
                return null;
            Transform rigRoot = Player.RigManager != null ? Player.RigManager.transform : null;
            Transform current = gun.transform;
            while (current != null && current != rigRoot)
            {
                Rigidbody ownBody = current.GetComponent<Rigidbody>();
                if (ownBody != null)
                    return ownBody;
                current = current.parent;
            }
            return gun.GetComponentInChildren<Rigidbody>();
        }

        /// <summary>
        /// Pushes the gun backward and slightly up; reached only while recoil is enabled. Example:
        /// Rifle arm kick 0.05 at dynamic 1.3 and cadence 1.13 gives an impulse of about 0.073.
        /// </summary>
        private static void TryApplyArmKick(Gun gun, GunProfile profile, float dynamicScale, float cadenceScale)
        {
            if (profile.ArmKickForce.Value <= 0f)
                return;
            Rigidbody gunBody = FindGunRigidbody(gun);
            if (gunBody == null)
                return;
            Vector3 kickDirection = (-gun.transform.forward + Vector3.up * 0.30f).normalized;
            gunBody.AddForce(kickDirection * profile.ArmKickForce.Value * dynamicScale * cadenceScale, ForceMode.Impulse);
        }

        private static bool IsHeldByLocalPlayer(Gun gun)
        {
            if (gun == null) return false;
            return IsHeldByLocalHand(gun, Player.LeftHand) || IsHeldByLocalHand(gun, Player.RightHand);
        }

        /// <summary>
        /// Matches when the hand's object is the gun, one of its ancestors or one of its children,
        /// the same relations FindHeldGun searches.
        /// </summary>
        private static bool IsHeldByLocalHand(Gun gun, Hand hand)
        {
            if (hand == null) return false;
            GameObject held = Player.GetObjectInHand(hand);
            if (held == null) return false;
            return held.transform == gun.transform || gun.transform.IsChildOf(held.transform) || held.transform.IsChildOf(gun.transform);
        }

        /// <summary>
        /// Lower-cased substring tests in priority order, shotgun then SMG then pistol keywords,
        /// with Rifle as the catch-all; "machine pistol" therefore classifies as SMG.
        /// </summary>
        private static WeaponClass Classify(string name)
        {
            string n = (name ?? string.Empty).ToLowerInvariant();
            if (n.Contains("shotgun") || n.Contains("shot gun") || n.Contains("shotty") || n.Contains("spas") || n.Contains("mossberg") || n.Contains("benelli") || n.Contains("870")) return WeaponClass.Shotgun;
            if (n.Contains("smg") || n.Contains("submachine") || n.Contains("machine pistol") || n.Contains("mp5") || n.Contains("mp7") || n.Contains("uzi") || n.Contains("p90") || n.Contains("mac10") || n.Contains("vector") || n.Contains("tec9")) return WeaponClass.SMG;
            if (IsPistolName(n)) return WeaponClass.Pistol;
            return WeaponClass.Rifle;
        }

        /// <summary>
        /// Rifle is read as "no keyword matched", so only then does the saved class win.
        /// </summary>
        private static WeaponClass ClassifyKeepingSaved(string name, WeaponClass saved)
        {
            WeaponClass detected = Classify(name);
            return detected == WeaponClass.Rifle ? saved : detected;
        }

        /// <summary>
        /// Also called directly by TryReleaseGun on the raw gun name.
        /// </summary>
        private static bool IsPistolName(string name)
        {
            string n = (name ?? string.Empty).ToLowerInvariant();
            return n.Contains("pistol") || n.Contains("handgun") || n.Contains("glock") || n.Contains("g17") || n.Contains("g18") || n.Contains("m9") || n.Contains("1911") || n.Contains("revolver") || n.Contains("beretta") || n.Contains("deagle") || n.Contains("desert eagle") || n.Contains("five seven") || n.Contains("snub");
        }
        /// <summary>
        /// Per-frame step. Delta time is unscaled and capped at 0.05 seconds so a long frame cannot
        /// remove the whole kick at once; a zero delta skips the frame.
        /// </summary>
        public override void OnLateUpdate()
        {
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.05f);
            if (dt <= 0f) return;
            UpdatePlayerMovement(dt);
            ResetReleaseCountsForDroppedGuns();

            _cameraSearchTimer -= dt;
            // Frame-rate-independent exponential decay: after t seconds exp(-rate×t) of the kick
            // remains, about 33 percent after 0.1 seconds at Recovery 11.
            _rotationKick = Vector3.Lerp(_rotationKick, Vector3.zero, 1f - Mathf.Exp(-_recoveryRate * dt));
            _vignetteTimer = Mathf.Max(0f, _vignetteTimer - dt);
            // Alpha fades at 0.2 per second while the timer runs, then at 3 per second, so 0.85
            // clears in about 0.28 seconds once the timer ends.
            _vignetteAlpha = Mathf.MoveTowards(_vignetteAlpha, 0f, dt * (_vignetteTimer > 0f ? 0.2f : 3f));

            // Takes off any kick left from a render whose end callback never ran, before the
            // camera may be swapped.
            RestoreCameraOffset();
            // Searches every 0.5 seconds, or at once when the current camera is disabled.
            if (_cameraSearchTimer <= 0f || (_camera != null && !_camera.isActiveAndEnabled))
            {
                _cameraSearchTimer = 0.5f;
                Camera selectedCamera = FindViewCamera();
                if (_camera != selectedCamera)
                {
                    // The overlay is parented to the old camera, so it is destroyed and later
                    // rebuilt on the new one.
                    DestroyOverlay();
                    _camera = selectedCamera;
                    _cameraTransform = _camera != null ? _camera.transform : null;
                    _recoilTarget = _cameraTransform != null && _cameraTransform.parent != null
                        ? _cameraTransform.parent : _cameraTransform;
                }
                if (_camera != null)
                {
                    _cameraTransform = _camera.transform;
                    if (!_renderOverrideLogged) LoggerInstance.Msg("VR recoil override attached to camera: " + _camera.name);
                }
            }

            if (!_standaloneAndroid && _cameraTransform != null) UpdateOverlay();
        }

        /// <summary>
        /// Drops release state for every tracked gun no longer held, including destroyed ones; an
        /// exception during the check counts as not held. Iterates a copy because entries are
        /// removed inside the loop.
        /// </summary>
        private void ResetReleaseCountsForDroppedGuns()
        {
            foreach (var tracked in _trackedReleaseGuns.ToArray())
            {
                try { if (tracked.Value != null && IsHeldByLocalPlayer(tracked.Value)) continue; }
                catch { }
                _shotsSinceRelease.Remove(tracked.Key);
                _lastReleaseShotTimes.Remove(tracked.Key);
                _trackedReleaseGuns.Remove(tracked.Key);
            }
        }

        /// <summary>
        /// Classifies movement from rig root motion and head height, in priority order: upward
        /// speed over 1.15 units per second is Jumping, head below 78 percent of standing height is
        /// Crouching, horizontal speed of 2.2 or more is Running, 0.25 or more is Walking, else
        /// Still. With standing height 1.55 the crouch threshold is about 1.21.
        /// </summary>
        private void UpdatePlayerMovement(float dt)
        {
            try
            {
                if (Player.RigManager == null || Player.Head == null)
                    return;

                Vector3 rigPosition = Player.RigManager.transform.position;
                float headHeight = Player.Head.position.y - rigPosition.y;
                if (headHeight > _standingHeadHeight && headHeight < 2.5f)
                    _standingHeadHeight = Mathf.Lerp(_standingHeadHeight, headHeight, 0.03f);

                // Speed needs two samples, so the first call only stores the position.
                if (!_hasMovementSample)
                {
                    _lastRigPosition = rigPosition;
                    _hasMovementSample = true;
                    return;
                }

                Vector3 delta = rigPosition - _lastRigPosition;
                _horizontalSpeed = new Vector2(delta.x, delta.z).magnitude / dt;
                _verticalSpeed = delta.y / dt;
                _lastRigPosition = rigPosition;

                if (_verticalSpeed > 1.15f)
                    _movement = PlayerMovement.Jumping;
                else if (headHeight < _standingHeadHeight * 0.78f)
                    _movement = PlayerMovement.Crouching;
                else if (_horizontalSpeed >= 2.2f)
                    _movement = PlayerMovement.Running;
                else if (_horizontalSpeed >= 0.25f)
                    _movement = PlayerMovement.Walking;
                else
                    _movement = PlayerMovement.Still;
            }
            catch
            {
                // Any error falls back to Still, the 0.92 movement factor.
                _movement = PlayerMovement.Still;
            }
        }

        /// <summary>
        /// Prefers an active camera named "Headset", then the last active stereo camera in the
        /// list, then Camera.main.
        /// </summary>
        private static Camera FindViewCamera()
        {
            Camera stereo = null;
            foreach (Camera candidate in Camera.allCameras)
            {
                if (candidate == null || !candidate.isActiveAndEnabled) continue;
                if (string.Equals(candidate.name, "Headset", StringComparison.OrdinalIgnoreCase)) return candidate;
                if (candidate.stereoEnabled) stereo = candidate;
            }
            return stereo ?? Camera.main;
        }
        private void OnCameraPreRender(Camera camera) { ApplyCameraKick(camera); }

        /// <summary>
        /// Runs just before the tracked camera renders. It restores any earlier offset, snapshots
        /// the target, rotates it by the kick, then shifts it so the camera's world position is
        /// unchanged; the kick therefore pivots around the camera instead of the parent's origin.
        /// </summary>
        internal void ApplyCameraKick(Camera camera)
        {
            if (camera == null || !_enabled.Value) return;
            // Every other camera renders without the kick.
            if (camera != _camera) return;
            RestoreCameraOffset();

            _cameraTransform = camera.transform;
            _previousRotationOffset = Quaternion.Euler(_rotationKick);
            // Picks the target again when the camera's parent has changed since it was chosen.
            if (_recoilTarget == null || (_recoilTarget != _cameraTransform.parent && _cameraTransform.parent != null))
                _recoilTarget = _cameraTransform.parent != null ? _cameraTransform.parent : _cameraTransform;
            _previousTargetRotation = _recoilTarget.rotation;
            _previousTargetPosition = _recoilTarget.position;
            _previousCameraRotation = _cameraTransform.rotation;

            Vector3 cameraPosition = _cameraTransform.position;
            _recoilTarget.rotation = _recoilTarget.rotation * _previousRotationOffset;
            _recoilTarget.position += cameraPosition - _cameraTransform.position;

            if (_recoilTarget == _cameraTransform)
                _cameraTransform.rotation = _previousCameraRotation * _previousRotationOffset;
            _isApplying = true;
            if (!_renderOverrideLogged) { LoggerInstance.Msg("Applied VR camera rotation on " + camera.name + "."); _renderOverrideLogged = true; }
        }

        /// <summary>
        /// Restores only when the camera that finished rendering is the one that was kicked.
        /// </summary>
        private void OnCameraPostRender(Camera camera) { if (camera != null && camera.transform == _cameraTransform) RestoreCameraOffset(); }

        /// <summary>
        /// Restores only for the tracked camera; any other camera is ignored.
        /// </summary>
        internal void RestoreCameraOffsetFromDriver(Camera camera)
        {
            if (camera != null && camera == _camera) RestoreCameraOffset();
        }

        /// <summary>
        /// On an exception the kick is removed and both pipeline callbacks are unsubscribed, so
        /// camera rotation stays off until the mod is initialized again.
        /// </summary>
        private void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            try { OnCameraPreRender(camera); }
            catch (Exception ex) { RestoreCameraOffset(); LoggerInstance.Warning("Camera recoil was disabled after a render-hook error: " + ex.Message); RenderPipelineManager.beginCameraRendering -= _beginCameraRenderingCallback; RenderPipelineManager.endCameraRendering -= _endCameraRenderingCallback; }
        }

        /// <summary>
        /// Errors here are logged, but the callbacks stay registered.
        /// </summary>
        private void OnEndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            try { OnCameraPostRender(camera); }
            catch (Exception ex) { RestoreCameraOffset(); LoggerInstance.Warning("Camera recoil restore recovered from a render-hook error: " + ex.Message); }
        }

        /// <summary>
        /// Writes the snapshot back only while a kick is marked applied, then clears the mark.
        /// </summary>
        private void RestoreCameraOffset()
        {
            if (!_isApplying || _cameraTransform == null) return;
            if (_recoilTarget != null)
            {
                _recoilTarget.rotation = _previousTargetRotation;
                _recoilTarget.position = _previousTargetPosition;
            }
            if (_recoilTarget == _cameraTransform)
                _cameraTransform.rotation = _previousCameraRotation;
            _isApplying = false;
        }

        /// <summary>
        /// Places the quad 0.30 units in front of the camera each frame and sets its alpha, at most
        /// 0.78 and 0 when the vignette is off.
        /// </summary>
        private void UpdateOverlay()
        {
            if (_overlay == null) CreateOverlay();
            if (_overlay == null || _overlayMaterial == null) return;
            _overlay.SetPositionAndRotation(_cameraTransform.position + _cameraTransform.forward * 0.30f, _cameraTransform.rotation);
            _overlay.localScale = new Vector3(1.15f, 1.15f, 1f);
            _overlayMaterial.color = new Color(1f, 1f, 1f, _vignetteEnabled.Value ? Mathf.Min(_vignetteAlpha, 0.78f) : 0f);
        }

        /// <summary>
        /// Builds a camera-parented quad with a generated 64×64 radial alpha texture. Pixels nearer
        /// the center than radius 0.22 are clear; at radius 0.61 alpha is 0.5 before the 0.68 power
        /// and about 0.62 after; corners clamp to 1.
        /// </summary>
        private void CreateOverlay()
        {
            if (_cameraTransform == null)
                return;
            try
            {
                GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                quad.name = "FroznsRecoil_ComfortVignette";
                quad.transform.SetParent(_cameraTransform, false);
                quad.transform.localPosition = new Vector3(0f, 0f, 0.30f);
                quad.transform.localRotation = Quaternion.identity;
                quad.transform.localScale = new Vector3(1.15f, 1.15f, 1f);
                // Removes the primitive's collider so the overlay takes no part in physics.
                Collider existing = quad.GetComponent<Collider>();
                if (existing != null) UnityEngine.Object.Destroy(existing);

                _overlayTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        // Maps pixel coordinates 0..63 to -1..1 around the center at 31.5.
                        float nx = (x - 31.5f) / 31.5f;
                        float ny = (y - 31.5f) / 31.5f;
                        float r = Mathf.Sqrt(nx * nx + ny * ny);
                        float alpha = Mathf.Clamp01((r - 0.22f) / 0.78f);
                        _overlayTexture.SetPixel(x, y, new Color(0f, 0f, 0f, Mathf.Pow(alpha, 0.68f)));
                    }
                }
                _overlayTexture.Apply();

                Renderer renderer = quad.GetComponent<Renderer>();
                // Both shaders tint by the material color, whose alpha fades the vignette.
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null) shader = Shader.Find("UI/Default");
                // With neither shader found, everything built here is destroyed and _overlay stays
                // null, so UpdateOverlay tries again next frame.
                if (shader == null)
                {
                    UnityEngine.Object.Destroy(quad);
                    UnityEngine.Object.Destroy(_overlayTexture);
                    _overlayTexture = null;
                    return;
                }
                _overlayMaterial = new Material(shader);
                _overlayMaterial.mainTexture = _overlayTexture;
                // 4000 is Unity's Overlay render queue, after the default transparent queue.
                _overlayMaterial.renderQueue = 4000;
                renderer.material = _overlayMaterial;
                _overlay = quad.transform;
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Could not create comfort vignette: " + ex.Message);
            }
        }

        /// <summary>
        /// Destroys the quad, material and texture and nulls the fields, so the next UpdateOverlay
        /// builds a fresh overlay.
        /// </summary>
        private void DestroyOverlay()
        {
            if (_overlay != null) UnityEngine.Object.Destroy(_overlay.gameObject);
            if (_overlayMaterial != null) UnityEngine.Object.Destroy(_overlayMaterial);
            if (_overlayTexture != null) UnityEngine.Object.Destroy(_overlayTexture);
            _overlay = null;
            _overlayMaterial = null;
            _overlayTexture = null;
        }

        /// <summary>
        /// Reference type whose fields are changed in place, so code holding a _tuning entry sees
        /// every update.
        /// </summary>
        private sealed class Tuning
        {
            public float Snap = 1f, Shake = 0.45f, Recovery = 7f, Vignette = 0.55f, Duration = 0.20f, Randomization = 1.4f;
        }

        /// <summary>
        /// Saved profile records store the class as 0..3, and the menus list it in this order.
        /// </summary>
        private enum WeaponClass { Pistol, SMG, Rifle, Shotgun }

        /// <summary>
        /// Custom is 0 and Action is 4; preference entries store these integers and the clamps rely
        /// on that range.
        /// </summary>
        private enum RecoilPreset { Custom, Light, Medium, Hard, Action }

        /// <summary>
        /// Custom is 0 and Wild is 4, the range the handling preset clamps use.
        /// </summary>
        private enum GunHandlingPreset { Custom, Controlled, Balanced, Loose, Wild }

        /// <summary>
        /// Still is 0, so it is the state before the first movement sample.
        /// </summary>
        private enum PlayerMovement { Still, Walking, Running, Crouching, Jumping }
    }
}
