// Example host: does the part of the game and of the BepInEx loader that the plugin needs, on the
// stand-ins in stubs/. It sets up what the HUD reads, loads the plugin as BepInEx does, runs a few
// frames, destroys it, and prints the log and each frame's draws.
using System;
using __Scripts.Systems;
using ScavlandCombatHUD;
using UnityEngine;
using BepInEx;

namespace ScavlandHost {
public static class Program {
    // The camera, the game's managers and a player with PlayerHealth and PlayerController.
    public static PlayerController CreateWorld() {
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 0f, -10f);
        CameraManager.MainCamera = camera;
        new GameObject("GameManager").AddComponent<GameManager>();
        new GameObject("UIManager").AddComponent<UIManager>();
        return CreatePlayer();
    }

    public static PlayerController CreatePlayer() {
        var player = new GameObject("Player");
        player.AddComponent<Rigidbody2D>();
        var health = player.AddComponent<PlayerHealth>();
        health.healthCollider = player.AddComponent<Collider2D>();
        health.Owner = player;
        return player.AddComponent<PlayerController>();
    }

    // Loads the plugin as BepInEx does: from a manager object kept across scenes.
    public static Plugin LoadPlugin(string managedPath, string configPath) {
        Paths.ManagedPath = managedPath;
        Paths.ConfigPath = configPath;
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        return manager.AddComponent<Plugin>();
    }

    static void Main() {
        CreateWorld();
        var plugin = LoadPlugin(AppContext.BaseDirectory, AppContext.BaseDirectory);
        for (int frame = 1; frame <= 3; frame++) {
            var drawn = EngineLoop.Frame(1f / 60f);
            Console.WriteLine($"frame {frame}: {drawn.Count} draws");
            foreach (var draw in drawn) Console.WriteLine($"  {draw.Text ?? draw.Texture.name} {draw.Rect} {draw.Color}");
        }
        UnityEngine.Object.Destroy(plugin.gameObject);
    }
}
}
