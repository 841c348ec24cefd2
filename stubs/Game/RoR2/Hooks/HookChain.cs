// Stand-in for MonoMod HookGen's chaining of On.* hooks: the hooks added to an event run around
// the stand-in's own body, the last added outermost, each one given the next as its `orig`.
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace StandIn
{
    internal static class HookChain
    {
        private static readonly ConditionalWeakTable<Delegate, Delegate> _built = new ConditionalWeakTable<Delegate, Delegate>();

        /// <summary>
        /// Returns `body` wrapped in every handler of `hooks` (an On.X.hook_M event's delegate), as
        /// an orig_M to call with the method's arguments. Use it from inside the hook class, e.g.
        /// `HookChain.Wrap(GetSubtitle, body)(self)`. `body` must not capture state (write a static
        /// lambda taking `self` and the arguments), because the chain is built once per set of hooks.
        /// </summary>
        public static TOrig Wrap<TOrig>(Delegate hooks, TOrig body) where TOrig : Delegate
        {
            if (hooks == null) return body;
            if (_built.TryGetValue(hooks, out var done)) return (TOrig)done;
            var ps = typeof(TOrig).GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            TOrig next = body;
            foreach (var hook in hooks.GetInvocationList())
                next = Expression.Lambda<TOrig>(Expression.Invoke(Expression.Constant(hook), ps.Prepend<Expression>(Expression.Constant(next))), ps).Compile();
            _built.AddOrUpdate(hooks, next);
            return next;
        }
    }
}
