/*
 * Builds one game world with the plugin for each test and tears it down again: the constructor
 * redirects console output into Log, creates the world and loads the plugin against a temporary
 * config path, then Start wires up by reflection the patches, overlay fields, settings, stage
 * hashes and player events the overlay relies on. Static helpers give tests reflected field
 * access, frame stepping and text extraction, and create enemies and projectiles for combat tests.
 * Dispose resets the shared static state for the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.Mono;
using HarmonyLib;
using ScavlandCombatHUD;
using ScavlandHost;
using ScavlandReloadHUD;
using UnityEngine;
using UnityEngine.SceneManagement;
using Backend.SceneLoading;
using __Scripts.Guns;
using __Scripts.Systems;

// Harmony patches and the HUD's statics are process-wide.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// The example host's world and plugin, started behind the build check: the plugin refuses the
// stand-in build, so this does by reflection what Awake and ReloadOverlay.Initialize do after theirs.
sealed class Stage : IDisposable {
    /// <summary>
    /// Covers private and static members, which most reflected fields and methods here are.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    readonly TextWriter console = Console.Out;
    /// <summary>
    /// A fresh random temporary path per stage keeps tests from reading each other's config.
    /// </summary>
    readonly string configPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    internal readonly StringWriter Log = new StringWriter();
    internal readonly PlayerController Player;
    internal readonly Plugin Plugin;
    internal ReloadOverlay Overlay => Get<ReloadOverlay>(Plugin, "reloadOverlay");
    internal string ConfigFilePath => Plugin.Config.ConfigFilePath;

    internal Stage(bool start = true) {
        // Output is redirected before the world and plugin are created so their messages, such as
        // the refusal StartTests checks, land in Log.
        Console.SetOut(Log);
        Player = Program.CreateWorld();
        Plugin = Program.LoadPlugin(AppContext.BaseDirectory, configPath);
        // With start false the plugin is left exactly as loading left it.
        if (start) Start();
    }

    void Start() {
        var harmony = new Harmony(Plugin.PluginId);
        Set(Plugin, "harmony", harmony);
        harmony.PatchAll(typeof(Plugin).Assembly);
        // The handler is bound by its name; CreateDelegate throws if no matching method exists.
        SceneManager.sceneUnloaded += Delegate.CreateDelegate(typeof(Action<Scene>), Plugin, "OnSceneUnloaded") as Action<Scene>;
        var overlay = Plugin.gameObject.AddComponent<ReloadOverlay>();
        Set(Plugin, "reloadOverlay", overlay);
        overlay.Initialize(Plugin.Config, typeof(BaseUnityPlugin).GetProperty("Logger", Any).GetValue(Plugin) as ManualLogSource);
        // The overlay receives these game fields as FieldInfo objects to read at runtime.
        Set(overlay, "stopAfterInsert", typeof(Gun).GetField("_stopSingleRoundReloadAfterThisInsert", Any));
        Set(overlay, "cursorRefreshFrame", typeof(PlayerCursorManager).GetField("_lastRefreshFrame", Any));
        ConfigFile config = Plugin.Config;
        // Each Bind adds the setting with its default and description to the config file, which
        // the defaults test reads back.
        Set(overlay, "fontSetting", config.Bind("Reload", "FontSize", 12,
            "Countdown maximum size at 1080p (6 to 12). Automatically shrinks to fit the magazine bar width."));
        Set(overlay, "offsetSetting", config.Bind("Reload", "OffsetAboveHead", 8f,
            "Head mode: positive moves UP, negative DOWN, in pixels at 1080p (-300 to 300). Updates after Save."));
        Set(overlay, "horizontalSetting", config.Bind("Reload", "HeadOffsetX", 0f,
            "Head mode: negative moves left, positive right (-200 to 200)."));
        Set(overlay, "modeSetting", config.Bind("Reload", "Mode", "cursor",
            "head = lamp and countdown above the player; cursor = magazine bar and countdown beside the mouse."));
        Set(overlay, "cursorXSetting", config.Bind("Reload", "CursorOffsetX", 48f,
            "Cursor mode: horizontal gap in pixels at 1080p (-200 to 200)."));
        Set(overlay, "cursorYSetting", config.Bind("Reload", "CursorOffsetY", 40f,
            "Cursor mode: positive moves down, negative up (-200 to 200)."));
        Set(overlay, "barWidthSetting", config.Bind("Reload", "BarWidth", 40f,
            "Cursor magazine bar width at 1080p (20 to 100)."));
        // ReadSettings runs only after every setting above has been stored in the overlay.
        typeof(ReloadOverlay).GetMethod("ReadSettings", Any).Invoke(overlay, null);
        var stages = Get<string[]>(overlay, "Stages");
        // hashes is filled in place, index for index with Stages, so it must be at least as long.
        for (int i = 0; i < stages.Length; i++) Get<int[]>(overlay, "hashes")[i] = Animator.StringToHash(stages[i]);
        PlayerController.OnPlayerCreation += Delegate.CreateDelegate(typeof(Action<PlayerController>), overlay, "OnPlayer") as Action<PlayerController>;
        PlayerController.OnPlayerDestruction += Delegate.CreateDelegate(typeof(Action), overlay, "OnPlayerGone") as Action;
        // The flags are set last, after everything they guard is in place.
        Set(overlay, "subscribed", true);
        Set(overlay, "ready", true);
        Set(Plugin, "ready", true);
    }

    /// <summary>
    /// GetField on the runtime type does not find private fields declared on base classes; such a
    /// lookup returns null and the call throws.
    /// </summary>
    internal static T Get<T>(object target, string field) => (T)target.GetType().GetField(field, Any).GetValue(target);
    internal static void Set(object target, string field, object value) => target.GetType().GetField(field, Any).SetValue(target, value);

    internal static List<GUI.Drawn> Frame(float seconds = 0.02f) => EngineLoop.Frame(seconds);
    /// <summary>
    /// Distinct keeps one copy of each string in first-seen order, so repeated draws of the same
    /// text count once.
    /// </summary>
    internal static string[] Texts(List<GUI.Drawn> drawn) => drawn.Where(d => d.Text != null).Select(d => d.Text).Distinct().ToArray();

    // An enemy at x on the ground line, with one mask sprite, targeting the player.
    internal Health Enemy(float x = 4f) {
        var go = new GameObject("Enemy") { layer = 1 };
        go.transform.position = new Vector3(x, 0f);
        go.AddComponent<Rigidbody2D>();
        var collider = go.AddComponent<Collider2D>();
        collider.size = new Vector2(1f, 2f);
        var health = go.AddComponent<Health>();
        health.healthCollider = collider;
        health.Owner = go;
        var ai = go.AddComponent<SimpleAI>();
        ai.MainSpriteRenderer = go.AddComponent<SpriteRenderer>();
        ai.MainSpriteRenderer.sprite = new Sprite();
        var mask = go.AddComponent<SpriteRenderer>();
        mask.sprite = new Sprite();
        ai.occlusionSpriteController = go.AddComponent<EnemyOcclusionController>();
        ai.occlusionSpriteController.AI = ai;
        ai.occlusionSpriteController.occlusionCollider = collider;
        // The mask renderer is handed to the occlusion controller through its private field.
        Set(ai.occlusionSpriteController, "occludedSpriteRenders", new[] { mask });
        ai.TargetHandler.CurrentTarget = Player.gameObject;
        return health;
    }

    internal static Projectile Shoot(GameObject by, float damage, PelletVolley volley = null) {
        var go = new GameObject("Projectile");
        go.AddComponent<ProjectileDamageDealer>();
        var shot = go.AddComponent<Projectile>();
        shot.SetUp(damage, volley, by);
        return shot;
    }

    internal static void Hit(Projectile shot, Health target, bool headshot = false) {
        bool killed = false;
        // The kill flag the damage call reports is discarded.
        shot.GetComponent<ProjectileDamageDealer>().TryDealDamage(target.healthCollider, headshot, ref killed);
    }

    public void Dispose() {
        // The plugin object goes first, the scene is replaced, then the static flags the tests
        // toggle are reset, because they outlive a single test.
        UnityEngine.Object.Destroy(Plugin.gameObject);
        SceneManager.LoadScene("Empty");
        GameManager.IsLoadingGame = GameManager.IsGamePaused = SceneLoader.IsLoadingScene = false;
        InventoryController.PlayerHandlingInventory = ContainerInventory.IsPlayerInteractingWithContainer = false;
        Time.timeScale = 1f;
        Console.SetOut(console);
        // Removes the temporary path and everything under it when it exists as a directory.
        if (Directory.Exists(configPath)) Directory.Delete(configPath, true);
    }
}
