/*
 * Exercises the reload overlay end to end: each test arms the stage's player with a gun, animator
 * clips and a cursor, changes game state, steps frames and inspects the colour, rect and text of
 * the draws each frame returns. Together the tests pin the countdown format, bar widths, lamp
 * placement, live config changes, the conditions that hide everything, and rebinding to a new
 * player.
 */
using System;
using System.IO;
using System.Linq;
using Backend.SceneLoading;
using ScavlandHost;
using UnityEngine;
using __Scripts.Guns;
using __Scripts.Systems;
using Xunit;
using static Tests.Stage;

namespace Tests;

public class ReloadOverlayTests {
    /// <summary>
    /// Drawn colours are compared with Equals, so these components must equal the overlay's own
    /// exactly.
    /// </summary>
    static readonly Color Green = new Color(.3f, 1f, .35f), Yellow = new Color(1f, .88f, .12f), Red = new Color(1f, .18f, .16f);

    // A gun half full of 30 rounds, with an animator for its reload clips, and the native cursor at
    // the screen's centre, made after the plugin so that it refreshes from the second frame on.
    static Gun Arm(PlayerController player) {
        var gun = player.gameObject.AddComponent<Gun>();
        gun.AmmoCapacity = 30;
        gun.AmmoCount = 15;
        gun.animatorController = player.gameObject.AddComponent<AnimationController>();
        gun.animatorController.Animator = player.gameObject.AddComponent<Animator>();
        gun.animatorController.Animator.runtimeAnimatorController = new AnimatorOverrideController();
        gun.animatorController.Animator.SetFloat("SpeedMultiplier", 1f);
        player.gameObject.AddComponent<GunController>().SelectedGun = gun;
        // 960, 540 is the centre of a 1920 by 1080 screen; the magazine bar is expected to the
        // right of this x.
        new GameObject("Cursor").AddComponent<PlayerCursorManager>().CursorScreenPosition = new Vector2(960f, 540f);
        return gun;
    }

    /// <summary>
    /// Swaps in an empty clip of the given length for a state, holding one event only when a name
    /// is given.
    /// </summary>
    static void Clip(Gun gun, string state, float length, string eventName = null, float eventTime = 0f) {
        var events = eventName == null ? new AnimationEvent[0] : new[] { new AnimationEvent { functionName = eventName, time = eventTime } };
        ((AnimatorOverrideController)gun.animatorController.Animator.runtimeAnimatorController)[state] = new AnimationClip { length = length, events = events };
    }

    static void Configure(Stage stage, string key, string value) {
        string path = stage.ConfigFilePath;
        File.WriteAllLines(path, File.ReadAllLines(path).Select(line => line.StartsWith(key + " =") ? key + " = " + value : line));
        // The write time is moved a second ahead so it differs from the previous write, and the
        // half-second frame lets the change apply before the caller asserts.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(1));
        Frame(0.5f);
    }

    static bool Lamp(GUI.Drawn drawn) => drawn.Texture != null && drawn.Texture != Texture2D.whiteTexture;

    [Fact]
    public void MagazineReloadShowsCountdownAndTwoPartBar() {
        using var stage = new Stage();
        var gun = Arm(stage.Player);
        Clip(gun, "Reload", 2f, "ReloadFullMagazine", 1f);
        var animator = gun.animatorController.Animator;
        gun.IsReloading = true;
        animator.Play("Reload", 0, 0.25f);
        Frame();
        var drawn = Frame();
        // A 2 s clip played from 0.25 leaves 1.5 s at speed 1; the full-magazine event at 1 s is
        // still ahead, so the text and the bar segment are green.
        Assert.Equal(Green, drawn.Last(d => d.Text == "1.5s").Color);
        Assert.Contains(drawn, d => d.Color.Equals(Green) && d.Rect.width == 9.5f);

        animator.speed = 2f;
        // Now 1.5 s in, past the event at 1 s: 0.5 s left at speed 2 is 0.25 s, shown as 0.3s, and
        // the colour turns yellow.
        animator.Play("Reload", 0, 0.75f);
        drawn = Frame();
        Assert.Equal(Yellow, drawn.Last(d => d.Text == "0.3s").Color);
        Assert.Contains(drawn, d => d.Color.Equals(Yellow) && d.Rect.width == 9.5f);

        gun.IsReloading = false;
        Assert.Empty(Texts(Frame()));
    }

    [Fact]
    public void SingleRoundReloadsCountTheInsertsStillToCome() {
        using var stage = new Stage();
        var gun = Arm(stage.Player);
        gun.SelectedFiringMechanism = GunSO.EFiringMechanism.Bolt;
        gun.AmmoCapacity = 5;
        gun.AmmoCount = 2;
        gun.AvailableAmmoInInventory = 10;
        Clip(gun, "BoltInsertCartridge", 0.75f, "ReloadSingleBullet", 0.25f);
        Clip(gun, "BoltRackIn", 0.5f);
        Clip(gun, "Cycle", 1f);
        gun.IsReloading = true;
        gun.animatorController.Animator.Play("BoltInsertCartridge");
        Frame();
        // Capacity 5 with 2 loaded leaves 3 rounds; the current insert, before its event, supplies
        // one, so 0.75 s of it + 2 × 0.75 s + 0.5 s of BoltRackIn = 2.75 s, shown as 2.8s.
        Assert.Equal(new[] { "2.8s" }, Texts(Frame()));
        Set(gun, "_stopSingleRoundReloadAfterThisInsert", true);
        // With the private stop flag set, only this insert and the rack-in remain: 0.75 + 0.5 =
        // 1.25 s, shown as 1.3s.
        Assert.Equal(new[] { "1.3s" }, Texts(Frame()));

        gun.IsReloading = false;
        gun.IsRacking = true;
        gun.animatorController.Animator.Play("Cycle", 0, 0.5f);
        Assert.Equal(new[] { "0.5s" }, Texts(Frame()));
    }

    [Fact]
    public void MagazineIsABarBesideTheCursorOrALampAboveTheHead() {
        using var stage = new Stage();
        var gun = Arm(stage.Player);
        Assert.Empty(Frame());
        // 15 of 30 is half full and yellow; its fill is half the 38 px drawn for the full magazine
        // below, and it sits right of the cursor.
        Assert.Contains(Frame(), d => d.Color.Equals(Yellow) && d.Rect.width == 19f && d.Rect.x > 960f);
        gun.AmmoCount = 30;
        Assert.Contains(Frame(), d => d.Color.Equals(Green) && d.Rect.width == 38f);

        var body = stage.Player.gameObject.AddComponent<SpriteRenderer>();
        body.sprite = new Sprite { vertices = new[] { new Vector2(-0.5f, 0f), new Vector2(0.5f, 2f) } };
        gun.animatorController.MainSpriteRenderer = body;
        gun.AmmoCount = 1;
        Configure(stage, "Mode", "head");
        var lamp = Frame().Where(Lamp).ToList();
        // 1 of 30 rounds is below the 0.35 share, so the last lamp draw is red, and every lamp
        // draw ends above y = 1080 − 756.
        Assert.Equal(Red, lamp.Last().Color);
        Assert.All(lamp, d => Assert.True(d.Rect.yMax < 1080f - 756f));

        gun.HasMagazine = false;
        Assert.Empty(Frame());
    }

    [Fact]
    public void SettingsAreWrittenWithDefaultsAndApplyWithoutARestart() {
        using var stage = new Stage();
        string written = File.ReadAllText(stage.ConfigFilePath);
        Assert.Contains("[Reload]", written);
        Assert.Contains("Mode = cursor", written);
        Assert.Contains("BarWidth = 40", written);
        Arm(stage.Player);
        Frame();
        Configure(stage, "BarWidth", "500");
        // 500 is outside the 20 to 100 range, so the bar is drawn at the 100 maximum.
        Assert.Contains(Frame(), d => d.Rect.width == 100f);
        Configure(stage, "Mode", "sideways");
        // An unrecognised mode value still results in a lamp being drawn.
        Assert.Contains(Frame(), Lamp);
    }

    [Fact]
    public void HiddenWhileBlockedPausedLoadingOrDeadAndAboveTheHeadWithGamepadAim() {
        using var stage = new Stage();
        Arm(stage.Player);
        Frame();
        var ui = TrueSingleton<UIManager>.Instance;
        var gates = new Action<bool>[] {
            on => ui.IsCursorRequiredByAnyUI = on,
            on => ui.IsPlayerBookOpen = on,
            on => { if (on) ui.EnabledCanvases.Add(CanvasID.Journal); else ui.EnabledCanvases.Clear(); },
            on => { if (on) ui.EnabledCanvases.Add(CanvasID.Trade); else ui.EnabledCanvases.Clear(); },
            on => InventoryController.PlayerHandlingInventory = on,
            on => ContainerInventory.IsPlayerInteractingWithContainer = on,
            on => GameManager.IsGamePaused = on,
            on => GameManager.IsLoadingGame = on,
            on => SceneLoader.IsLoadingScene = on,
            on => stage.Player.Health.CurrentValue = on ? 0f : 100f,
        };
        // Each gate must hide every draw while on and is switched off before the next, so one gate
        // never masks another.
        foreach (var gate in gates) {
            gate(true);
            Assert.Empty(Frame());
            gate(false);
            Assert.NotEmpty(Frame());
        }
        // Gamepad aim brings up the lamp even though Mode is still cursor.
        new GameObject("Input").AddComponent<InputManager>().IsUsingGamepadAim = true;
        Assert.Contains(Frame(), Lamp);
    }

    [Fact]
    public void PlayerEventsBindAndDropThePlayer() {
        using var stage = new Stage();
        Arm(stage.Player);
        Frame();
        Assert.NotEmpty(Frame());
        UnityEngine.Object.Destroy(stage.Player.gameObject);
        Assert.Empty(Frame());
        Arm(Program.CreatePlayer());
        Frame();
        Assert.NotEmpty(Frame());
    }
}
