// Stand-in for the game's own code (Assembly-CSharp), which can't be had here: the types that the
// plugin names, under the names that its patches and reflection look up, doing the game's plain work.
using System;
using System.Collections.Generic;
using UnityEngine;
using __Scripts.Guns;
using __Scripts.Systems;

/// <summary>
/// Gives the plugin game types with plain behaviour. Damage flows from a DamageDealer, which finds
/// an IDamageable on the hit collider's attached rigidbody, into Health.TakeDamage. TakeDamage does
/// nothing once the target is dead, invincible or in god mode; otherwise it stores the amount and
/// lowers the value, stopping at zero. PlayerController raises its static creation and destruction
/// events from Awake and OnDestroy, and each TrueSingleton subclass sets its Instance in Awake. A
/// pooled Projectile is activated and given damage and owner on SetUp. On ReturnToPool it
/// deactivates and resolves one pellet of its volley, whose count stops at zero.
/// </summary>
public interface IDamageable {
    Health Health { get; }
}

public class Health : MonoBehaviour {
    public float CurrentValue = 100f, MaxValue = 100f, LastDamageAmount;
    public bool IsInvincible, IsGodMode, isPlayer;
    public Collider2D healthCollider;
    public GameObject Owner;
    public bool IsDead => CurrentValue <= 0f;

    // Returns whether the hit killed. A stealth kill takes all that is left.
    public bool TakeDamage(float amount, GameObject attacker, bool isStealthKill) {
        if (IsDead || IsInvincible || IsGodMode) return false;
        LastDamageAmount = amount;
        CurrentValue = isStealthKill ? 0f : Math.Max(0f, CurrentValue - amount);
        return IsDead;
    }
}

public class PlayerHealth : Health { }

public class AnimationController : MonoBehaviour {
    public SpriteRenderer MainSpriteRenderer;
    public Animator Animator;
}

public class PlayerController : MonoBehaviour, IDamageable {
    public static event Action<PlayerController> OnPlayerCreation;
    public static event Action OnPlayerDestruction;
    public Transform Transform => transform;
    public Health Health => GetComponent<Health>();
    public AnimationController AnimationController => GetComponent<AnimationController>();
    public GunController GunController => GetComponent<GunController>();
    void Awake() { OnPlayerCreation?.Invoke(this); }
    void OnDestroy() { OnPlayerDestruction?.Invoke(); }
}

public class GameManager : TrueSingleton<GameManager> {
    public static bool IsLoadingGame, IsGamePaused;
    public bool IsCurrentSceneGameplay = true;
}

public static class CameraManager {
    public static Camera MainCamera;
}

public static class InventoryController {
    public static bool PlayerHandlingInventory;
    public static bool IsPlayerHandlingInventory() => PlayerHandlingInventory;
}

public static class ContainerInventory {
    public static bool IsPlayerInteractingWithContainer;
}

public class TargetHandler {
    public GameObject CurrentTarget;
    public bool IsCurrentTargetPlayer => CurrentTarget != null && CurrentTarget.GetComponentInParent<PlayerController>() != null;
}

public class SimpleAI : MonoBehaviour, IDamageable {
    public readonly TargetHandler TargetHandler = new TargetHandler();
    public SpriteRenderer MainSpriteRenderer;
    public EnemyOcclusionController occlusionSpriteController;
    public bool IsVisibleOnScreen = true;
    public Health Health => GetComponent<Health>();
}

public class EnemyOcclusionController : MonoBehaviour {
    public SimpleAI AI;
    public Collider2D occlusionCollider;
    SpriteRenderer[] occludedSpriteRenders = new SpriteRenderer[0];
    public void SetVisible(bool visible) { foreach (var renderer in occludedSpriteRenders) renderer.enabled = visible; }
}

public class PlayerOcclusionVisonHandler : MonoBehaviour {
    LayerMask checkMask;
    readonly RaycastHit2D[] hits = new RaycastHit2D[8];

    // Shows the AI's occluded sprites when a ray from here to its occlusion collider's centre
    // strikes that collider before anything else in checkMask.
    public void CheckAisForObstacles(SimpleAI ai) {
        var occlusion = ai.occlusionSpriteController;
        Vector2 origin = transform.position, delta = (Vector2)occlusion.occlusionCollider.bounds.center - origin;
        int count = Physics2D.RaycastNonAlloc(origin, delta / delta.magnitude, hits, delta.magnitude, checkMask.value);
        occlusion.SetVisible(count > 0 && hits[0].collider == occlusion.occlusionCollider);
    }
}

public class DamageDealer : MonoBehaviour {
    public GameObject Owner;
    public Collider2D DamageHitBox;
    public float Damage;

    // Deals damage to the IDamageable on the collider's rigidbody; killed tells whether it died.
    public bool TryDealDamage(Collider2D col, float damage, ref bool killed) {
        var damageable = col != null && col.attachedRigidbody != null ? col.attachedRigidbody.GetComponent<IDamageable>() : null;
        if (damageable == null) return false;
        killed = damageable.Health.TakeDamage(damage, Owner, false);
        return true;
    }
    public void SetColliderEnabled(bool newEnabled) { DamageHitBox.enabled = newEnabled; }
}

public class ProjectileDamageDealer : DamageDealer {
    public bool TryDealDamage(Collider2D col, bool isHeadshot, ref bool killed) => TryDealDamage(col, Damage, ref killed);
}

public class PelletVolley {
    int _unresolvedPellets;
    public PelletVolley(int pellets) { _unresolvedPellets = pellets; }
    public void Resolve() { _unresolvedPellets = Math.Max(0, _unresolvedPellets - 1); }
}

public class Projectile : MonoBehaviour {
    ProjectileDamageDealer damageDealer;
    public PelletVolley Volley { get; private set; }
    void Awake() { damageDealer = GetComponent<ProjectileDamageDealer>(); }

    // Fires the pooled projectile for the instigator, alone or as one pellet of a volley.
    public void SetUp(float damage, PelletVolley volley, GameObject instigator) {
        gameObject.SetActive(true);
        damageDealer.Damage = damage; damageDealer.Owner = instigator; Volley = volley;
    }
    public void ReturnToPool() {
        gameObject.SetActive(false);
        if (Volley != null) Volley.Resolve();
    }
    void OnDisable() { }
}

public abstract class AIAction {
    public SimpleAI AI;
    public abstract void End(bool interrupted);
}

public class AIAssSuckerMeeleAttack : AIAction {
    public override void End(bool interrupted) { }
    public void OnTargetChanged() { }
}

namespace __Scripts.Guns {
    public class GunSO {
        public enum EFiringMechanism { Automatic, Bolt, Pump }
    }

    public class Gun : MonoBehaviour {
        public int AmmoCapacity, AmmoCount, AvailableAmmoInInventory;
        public bool HasMagazine = true, IsReloading, IsRacking;
        public AnimationController animatorController;
        public GunSO.EFiringMechanism SelectedFiringMechanism;
        bool _stopSingleRoundReloadAfterThisInsert;
    }

    public class GunController : MonoBehaviour {
        public Gun SelectedGun;
        public Gun GetSelectedGun() => SelectedGun;
    }
}

namespace __Scripts.Systems {
    public abstract class TrueSingleton<T> : MonoBehaviour where T : TrueSingleton<T> {
        public static T Instance { get; private set; }
        protected void Awake() { Instance = (T)this; }
    }

    public enum CanvasID { Journal, Trade }

    public class UIManager : TrueSingleton<UIManager> {
        public bool IsCursorRequiredByAnyUI, IsPlayerBookOpen;
        public readonly HashSet<CanvasID> EnabledCanvases = new HashSet<CanvasID>();
        public bool IsCanvasEnabled(CanvasID id) => EnabledCanvases.Contains(id);
    }

    public class InputManager : TrueSingleton<InputManager> {
        public bool IsUsingGamepadAim;
    }

    public class PlayerCursorManager : TrueSingleton<PlayerCursorManager> {
        int _lastRefreshFrame;
        public Vector2 CursorScreenPosition;
        void LateUpdate() { _lastRefreshFrame = Time.frameCount; }
    }
}

namespace Backend.SceneLoading {
    public static class SceneLoader {
        public static bool IsLoadingScene;
    }
}
