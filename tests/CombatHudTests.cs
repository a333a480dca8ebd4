using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ScavlandCombatHUD;
using ScavlandHost;
using UnityEngine;
using UnityEngine.SceneManagement;
using __Scripts.Systems;
using Xunit;
using static Tests.Stage;

namespace Tests;

public class CombatHudTests {
    // The coloured label, drawn after its shadow.
    static GUI.Drawn Label(List<GUI.Drawn> drawn, string text) => drawn.Last(d => d.Text == text);

    [Fact]
    public void PlayerHitOnVisibleEnemyShowsDamageAndHpBar() {
        using var stage = new Stage();
        var enemy = stage.Enemy();
        // The player's shot takes 25.4 off 100. The popup shows the rounded 25, and the bar shows
        // 74.6 as 75.
        Hit(Shoot(stage.Player.gameObject, 25.4f), enemy);
        var drawn = Frame();
        Assert.Equal(Color.white, Label(drawn, "25").Color);
        Assert.Contains("75 / 100", Texts(drawn));
        // After 1.1 more seconds the number is gone, while the enemy's bar remains.
        Assert.Equal(new[] { "75 / 100" }, Texts(Frame(1.1f)));

        // Another enemy's hit lowers the bar to 69.6, shown as 70, without a popup. The god-mode
        // hit after it changes nothing, because TakeDamage returns before touching health.
        Hit(Shoot(stage.Enemy(-4f).gameObject, 5f), enemy);
        enemy.IsGodMode = true;
        Hit(Shoot(stage.Player.gameObject, 5f), enemy);
        Assert.Equal(new[] { "70 / 100" }, Texts(Frame()));
    }

    [Fact]
    public void HeadshotShowsCritInTheLargerStyle() {
        using var stage = new Stage();
        Hit(Shoot(stage.Player.gameObject, 10f), stage.Enemy(), headshot: true);
        Hit(Shoot(stage.Player.gameObject, 20f), stage.Enemy(-4f));
        var drawn = Frame();
        Assert.True(Label(drawn, "CRIT\n10").Style.fontSize > Label(drawn, "20").Style.fontSize);
    }

    [Fact]
    public void StealthKillShowsEliminationFollowingThePlayer() {
        using var stage = new Stage();
        stage.Enemy().TakeDamage(1f, stage.Player.gameObject, true);
        float x = Label(Frame(), CombatRules.EliminationLabel).Rect.x;
        stage.Player.transform.position = new Vector3(1f, 0f);
        Assert.Equal(x + 108f, Label(Frame(), CombatRules.EliminationLabel).Rect.x, 2);
    }

    [Fact]
    public void HitsShowOnlyWhileTheEnemyCanBeSeen() {
        using var stage = new Stage();
        var enemy = stage.Enemy();
        var ai = enemy.GetComponent<SimpleAI>();
        var vision = stage.Player.gameObject.AddComponent<PlayerOcclusionVisonHandler>();
        // Mask 2 is bit 1, so the sight ray counts only objects on layer 1, such as the wall.
        Set(vision, "checkMask", new LayerMask { value = 2 });
        var wall = new GameObject("Wall") { layer = 1 };
        wall.transform.position = new Vector3(2f, 0f);
        var cover = wall.AddComponent<Collider2D>();
        cover.size = new Vector2(0.2f, 0.5f);
        // Visibility changes only when CheckAisForObstacles runs, so it is called after every
        // change to the wall.
        vision.CheckAisForObstacles(ai);
        Hit(Shoot(stage.Player.gameObject, 7f), enemy);
        Assert.Contains("7", Texts(Frame()));

        // The wall 5 high blocks the sight line that the 0.5-high one left clear, so the 8 is not
        // shown.
        cover.size = new Vector2(0.2f, 5f);
        vision.CheckAisForObstacles(ai);
        Hit(Shoot(stage.Player.gameObject, 8f), enemy);
        Assert.DoesNotContain("8", Texts(Frame()));

        Object.Destroy(wall);
        vision.CheckAisForObstacles(ai);
        Hit(Shoot(stage.Player.gameObject, 9f), enemy);
        Assert.Contains("9", Texts(Frame()));
    }

    [Fact]
    public void DamageToThePlayerShowsRedNumberAndHpBarForUnderTwoSeconds() {
        using var stage = new Stage();
        var enemy = stage.Enemy().gameObject;
        Hit(Shoot(enemy, 30f), stage.Player.Health);
        var drawn = Frame();
        // Damage to the player is drawn negative in this red, not in the white used for the
        // player's own hits.
        Assert.Equal(new Color(1f, 0.30f, 0.24f), Label(drawn, "-30").Color);
        Assert.Contains("70 / 100", Texts(drawn));
        // The bar still shows 1.9 seconds after the hit. One more tenth reaches two seconds, and
        // that frame is empty.
        Assert.Contains("70 / 100", Texts(Frame(1.9f)));
        Assert.Empty(Frame(0.1f));

        // The 70 hit leaves 0 health, so only its number is drawn and there is no bar for the dead
        // player.
        Hit(Shoot(enemy, 70f), stage.Player.Health);
        Assert.Equal(new[] { "-70" }, Texts(Frame()));
    }

    [Fact]
    public void MissShowsWhenAnEnemyAttackEndsWithoutTouchingThePlayer() {
        using var stage = new Stage();
        var enemy = stage.Enemy().gameObject;
        // Lets 1.2 seconds pass after looking, so that each case starts with no popup left over.
        bool Miss() { bool shown = Texts(Frame()).Contains("MISS"); Frame(1.2f); return shown; }

        // A projectile returned without touching anything is a miss. One that hit first is not,
        // and neither is one deactivated before its return.
        Shoot(enemy, 5f).ReturnToPool();
        Assert.True(Miss());
        var shot = Shoot(enemy, 5f);
        Hit(shot, stage.Player.Health);
        shot.ReturnToPool();
        Assert.False(Miss());
        shot = Shoot(enemy, 5f);
        shot.gameObject.SetActive(false);
        shot.ReturnToPool();
        Assert.False(Miss());

        // A volley yields one miss, and only once its last pellet is returned.
        var volley = new PelletVolley(3);
        var pellets = Enumerable.Range(0, 3).Select(_ => Shoot(enemy, 5f, volley)).ToList();
        pellets[0].ReturnToPool();
        pellets[1].ReturnToPool();
        Assert.False(Miss());
        pellets[2].ReturnToPool();
        // The two MISS draws are one popup: its shadow and the coloured label.
        Assert.Equal(2, Frame().Count(d => d.Text == "MISS"));
        Frame(1.2f);
        volley = new PelletVolley(2);
        pellets = Enumerable.Range(0, 2).Select(_ => Shoot(enemy, 5f, volley)).ToList();
        // Deactivating one pellet first cancels the miss for the whole volley.
        pellets[0].gameObject.SetActive(false);
        pellets.ForEach(pellet => pellet.ReturnToPool());
        Assert.False(Miss());
        shot = Shoot(enemy, 5f);
        shot.SetUp(5f, new PelletVolley(1), enemy);
        shot.ReturnToPool();
        Assert.True(Miss());

        // The melee attack is watched while its hitbox is enabled. An uninterrupted End without
        // contact is a miss; an interrupted End or a changed target is not.
        var melee = enemy.AddComponent<DamageDealer>();
        melee.Owner = enemy;
        melee.DamageHitBox = enemy.AddComponent<Collider2D>();
        var attack = new AIAssSuckerMeeleAttack { AI = enemy.GetComponent<SimpleAI>() };
        melee.SetColliderEnabled(true);
        attack.End(false);
        melee.SetColliderEnabled(false);
        Assert.True(Miss());
        melee.SetColliderEnabled(true);
        attack.End(true);
        melee.SetColliderEnabled(false);
        Assert.False(Miss());
        melee.SetColliderEnabled(true);
        attack.OnTargetChanged();
        melee.SetColliderEnabled(false);
        Assert.False(Miss());
    }

    [Fact]
    public void HitSummaryIsLoggedEveryTenSecondsAndOnDestroy() {
        using var stage = new Stage();
        var enemy = stage.Enemy();
        Frame();
        Hit(Shoot(stage.Player.gameObject, 5f), enemy);
        // At 9 seconds nothing is logged yet. At 10.5 seconds the summary holds the one damage
        // hit.
        Frame(9f);
        Assert.DoesNotContain("HUD hit summary:", stage.Log.ToString());
        Frame(1.5f);
        Assert.Contains("HUD hit summary: damage=1", stage.Log.ToString());
        Hit(Shoot(stage.Player.gameObject, 5f), enemy);
        // Destroying the plugin logs the counts gathered since the last summary.
        Object.Destroy(stage.Plugin);
        Assert.EndsWith("HUD hit summary: damage=1\n", stage.Log.ToString());
    }

    [Fact]
    public void StateIsDroppedOnUnloadAndLoadingAndNothingDrawsWhilePausedOrBlocked() {
        using var stage = new Stage();
        var enemy = stage.Enemy();
        Hit(Shoot(stage.Player.gameObject, 5f), enemy);
        // While paused or while the book is open, nothing is drawn. The hit is still kept, though,
        // and it shows again once both are cleared.
        GameManager.IsGamePaused = true;
        Assert.Empty(Frame());
        GameManager.IsGamePaused = false;
        TrueSingleton<UIManager>.Instance.IsPlayerBookOpen = true;
        Assert.Empty(Frame());
        TrueSingleton<UIManager>.Instance.IsPlayerBookOpen = false;
        Assert.Contains("5", Texts(Frame()));

        // A frame drawn while loading drops the stored hits, so nothing returns afterwards.
        GameManager.IsLoadingGame = true;
        Frame();
        GameManager.IsLoadingGame = false;
        Assert.Empty(Frame());

        Hit(Shoot(stage.Player.gameObject, 6f), enemy);
        SceneManager.LoadScene("Next");
        Program.CreateWorld();
        Assert.Empty(Frame());
    }

    [Fact]
    public void DestroyingThePluginRemovesItsPatchesAndTheOverlay() {
        using var stage = new Stage();
        var overlay = stage.Overlay;
        Assert.True(Harmony.HasAnyPatches(Plugin.PluginId));
        Object.Destroy(stage.Plugin);
        Assert.False(Harmony.HasAnyPatches(Plugin.PluginId));
        // The overlay is compared with == so that a destroyed object counts as null, as Unity
        // objects do.
        Assert.True(overlay == null);
    }
}
