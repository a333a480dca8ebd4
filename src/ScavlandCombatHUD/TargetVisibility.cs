/*
 * Decides whether an enemy under the player's occlusion may show HUD details. Bind reads the
 * occlusion controller's private mask renderers by reflection, checks the pieces and takes a first
 * partial-cover sample. CanShow allows display when a usable mask renderer is enabled, or when a
 * recent RefreshPartialCover found a clear ray to the enemy's collider. PartialCover keeps the
 * player's vision source and layer mask from Observe and casts rays from that source to nine
 * points across the collider.
 */
using System.Reflection;
using UnityEngine;

namespace ScavlandCombatHUD
{
    internal sealed class TargetVisibility
    {
        /// <summary>
        /// If the field is not found this is null, and Bind returns null for every target.
        /// </summary>
        private static readonly FieldInfo MaskRenderers = typeof(EnemyOcclusionController)
            .GetField("occludedSpriteRenders", BindingFlags.Instance | BindingFlags.NonPublic);

        private readonly SimpleAI ai;
        private readonly EnemyOcclusionController controller;
        private readonly SpriteRenderer[] masks;
        private readonly SpriteRenderer body;
        private readonly Collider2D capsule;
        private bool partialVisible;
        /// <summary>
        /// Starting at negative infinity makes the age infinite, so the 0.15 s window fails until a
        /// refresh.
        /// </summary>
        private float checkedAt = float.NegativeInfinity;

        internal SimpleAI AI { get { return ai; } }

        private TargetVisibility(SimpleAI ai, EnemyOcclusionController controller, SpriteRenderer[] masks)
        {
            this.ai = ai;
            this.controller = controller;
            this.masks = masks;
            // The body renderer and collider are captured at bind time; ValidBody later rejects
            // the binding if either has been replaced.
            body = ai.MainSpriteRenderer;
            capsule = controller.occlusionCollider;
        }

        internal static TargetVisibility Bind(Transform target)
        {
            // Returns null when the target has no SimpleAI above it, the AI has no occlusion
            // controller, or the mask array is missing or empty.
            if (target == null || MaskRenderers == null) return null;
            SimpleAI ai = target.GetComponentInParent<SimpleAI>(); if (ai == null) return null;
            EnemyOcclusionController spriteController = ai.occlusionSpriteController; if (spriteController == null) return null;
            SpriteRenderer[] renderers = MaskRenderers.GetValue(spriteController) as SpriteRenderer[];
            if (renderers == null || renderers.Length == 0) return null;
            var binding = new TargetVisibility(ai, spriteController, renderers);
            binding.RefreshPartialCover();
            return binding;
        }

        private bool ValidSource()
        {
            // Both components must be active, still linked to each other, and the AI must be on
            // screen.
            return ai != null && controller != null && ai.isActiveAndEnabled && controller.isActiveAndEnabled &&
                controller.AI == ai && ai.occlusionSpriteController == controller && ai.IsVisibleOnScreen;
        }

        private bool UsableMask(out bool enabled)
        {
            enabled = false;
            bool hasUsable = false;
            for (int i = 0; i < masks.Length; i++)
            {
                SpriteRenderer mask = masks[i];
                // A mask counts as usable when it exists, is not forced off, is active, has a
                // sprite and has non-zero alpha. A usable mask whose renderer is disabled still
                // counts toward the return value.
                if (mask == null || mask.forceRenderingOff || !mask.gameObject.activeInHierarchy || mask.sprite == null || mask.color.a <= 0f) continue;
                hasUsable = true;
                enabled |= mask.enabled;
            }
            return hasUsable;
        }

        private bool ValidBody()
        {
            return body != null && ai.MainSpriteRenderer == body && body.enabled && !body.forceRenderingOff && body.gameObject.activeInHierarchy &&
                body.sprite != null && body.color.a > 0f && capsule != null && controller.occlusionCollider == capsule &&
                capsule.enabled && capsule.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// The result is reset and timestamped first, so a failed check also yields a fresh "not
        /// visible". Rays are cast only when no usable mask is enabled, because an enabled mask
        /// already lets CanShow succeed.
        /// </summary>
        internal void RefreshPartialCover()
        {
            partialVisible = false;
            checkedAt = Time.unscaledTime;
            bool maskEnabled;
            if (!ValidSource() || !UsableMask(out maskEnabled) || maskEnabled || !ValidBody()) return;
            partialVisible = PartialCover.HasClearSample(capsule);
        }

        internal bool CanShow()
        {
            bool maskEnabled;
            if (!ValidSource() || !UsableMask(out maskEnabled)) return false;
            // If a refresh at 10.00 found a clear ray, the enemy shows at 10.10 and stops at 10.15
            // unless refreshed. The vision source and body must also still be valid.
            return maskEnabled || (partialVisible && PartialCover.SourceReady && ValidBody() &&
                Time.unscaledTime - checkedAt >= 0f && Time.unscaledTime - checkedAt < 0.15f);
        }
    }

    internal static class PartialCover
    {
        private static readonly RaycastHit2D[] hits = new RaycastHit2D[8];
        /// <summary>
        /// Offsets are in units of the collider's half-extents: the center, ±0.65 vertically, ±0.55
        /// horizontally, and four diagonals at (±0.4, ±0.5).
        /// </summary>
        private static readonly Vector2[] samples = new[]
        {
            new Vector2(0f,0f), new Vector2(0f,.65f), new Vector2(0f,-.65f), new Vector2(-.55f,0f), new Vector2(.55f,0f),
            new Vector2(-.4f,.5f), new Vector2(.4f,.5f), new Vector2(-.4f,-.5f), new Vector2(.4f,-.5f)
        };
        private static PlayerOcclusionVisonHandler source;
        private static int layerMask;
        private static float observedAt = float.NegativeInfinity;

        /// <summary>
        /// Must be called repeatedly, because SourceReady lapses 0.2 s after the last call.
        /// </summary>
        internal static void Observe(PlayerOcclusionVisonHandler handler, LayerMask mask)
        {
            source = handler; layerMask = mask.value; observedAt = Time.unscaledTime;
        }

        internal static void Clear() { source = null; layerMask = 0; observedAt = float.NegativeInfinity; }
        internal static bool SourceReady { get { return source != null && source.isActiveAndEnabled && layerMask != 0 && Time.unscaledTime - observedAt >= 0f && Time.unscaledTime - observedAt < 0.2f; } }

        /// <summary>
        /// Each sample point is center plus offset × extents. With center (2,3), extents (1,2) and
        /// offset (0, .65), the point is (2, 4.3), and the ray runs from the source exactly that
        /// far along the layer mask.
        /// </summary>
        internal static bool HasClearSample(Collider2D target)
        {
            if (!SourceReady || target == null || !target.enabled || !target.gameObject.activeInHierarchy) return false;
            Vector2 origin = source.transform.position, center = target.bounds.center, extents = target.bounds.extents;
            if (extents.x <= 0f || extents.y <= 0f) return false;
            for (int i = 0; i < samples.Length; i++)
            {
                Vector2 destination = center + new Vector2(samples[i].x * extents.x, samples[i].y * extents.y);
                Vector2 delta = destination - origin; float distance = delta.magnitude;
                if (float.IsNaN(distance) || float.IsInfinity(distance) || distance <= .001f) continue;
                int count = Physics2D.RaycastNonAlloc(origin, delta / distance, hits, distance, layerMask);
                // No hit, or a full 8-entry buffer whose results may be incomplete, skips the
                // sample.
                if (count <= 0 || count >= hits.Length) continue;
                float targetNear = float.PositiveInfinity, otherNear = float.PositiveInfinity;
                for (int hit = 0; hit < count; hit++)
                {
                    // A null collider or a bad distance is treated as a blocker at distance 0.
                    // Taking minimums makes the result independent of hit order.
                    if (hits[hit].collider == null || float.IsNaN(hits[hit].distance) || hits[hit].distance < 0f) { otherNear = 0f; break; }
                    if (hits[hit].collider == target) targetNear = Mathf.Min(targetNear, hits[hit].distance);
                    else otherNear = Mathf.Min(otherNear, hits[hit].distance);
                }
                // Succeeds on the first sample where the target is hit strictly closer than any
                // other collider.
                if (!float.IsInfinity(targetNear) && targetNear < otherNear) return true;
            }
            return false;
        }
    }
}
