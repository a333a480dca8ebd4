/*
 * Keeps a per-thread chain of hit contexts. Constructing a scope records the target, attacker and
 * headshot flag, makes the scope Current and remembers the previous one; Dispose restores the
 * previous one, so nested using blocks unwind in order.
 */
namespace ScavlandCombatHUD
{
    internal sealed class HitScope<TTarget, TAttacker> : System.IDisposable
    {
        [System.ThreadStaticAttribute]
        private static HitScope<TTarget, TAttacker> current;

        private readonly HitScope<TTarget, TAttacker> previous;
        internal readonly TTarget Target;
        internal readonly TAttacker Attacker;
        internal readonly bool IsHeadshot;

        internal static HitScope<TTarget, TAttacker> Current { get { return current; } }

        internal HitScope(TTarget target, TAttacker attacker, bool headshot)
        {
            Target = target; Attacker = attacker; IsHeadshot = headshot;
            previous = current; current = this;
        }

        public void Dispose()
        {
            // Restores only when this scope is still current, so disposing twice or out of order
            // leaves a newer scope in place.
            if (object.ReferenceEquals(current, this)) current = previous;
        }
    }
}
