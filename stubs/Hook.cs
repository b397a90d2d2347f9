// Stand-in for MonoMod.RuntimeDetour's Hook, handing on to Lib.Harmony: the method is really
// detoured to the hook, which is given a delegate that runs the original.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        static readonly Harmony harmony = new("stubs.monomod.hook");
        static readonly Dictionary<MethodBase, Hook> hooks = new();
        /// <summary>The method whose next call runs its original body, set just before the call.</summary>
        [ThreadStatic] static MethodBase bypass;

        readonly MethodBase method;
        readonly Delegate to;
        readonly Delegate orig;

        public Hook(MethodBase method, Delegate to)
        {
            this.method = method;
            this.to = to;
            // The hook's first parameter is the original's delegate type: build one that calls it.
            var origType = to.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            var invoke = origType.GetMethod("Invoke");
            var args = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Expression call = Expression.Call(Expression.Constant(this), typeof(Hook).GetMethod(nameof(CallOriginal), BindingFlags.Instance | BindingFlags.NonPublic),
                Expression.NewArrayInit(typeof(object), args.Select(a => Expression.Convert(a, typeof(object)))));
            orig = Expression.Lambda(origType, invoke.ReturnType == typeof(void) ? call : Expression.Convert(call, invoke.ReturnType), args).Compile();
            hooks[method] = this;
            bool returns = method is MethodInfo info && info.ReturnType != typeof(void);
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(Hook).GetMethod(returns ? nameof(Prefix) : nameof(VoidPrefix), BindingFlags.Static | BindingFlags.NonPublic)));
        }

        object CallOriginal(object[] args)
        {
            bypass = method;
            try { return method.IsStatic ? method.Invoke(null, args) : method.Invoke(args[0], args[1..]); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Throw(e.InnerException); throw; }
        }

        static bool VoidPrefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            object ignored = null;
            return Prefix(__originalMethod, __instance, __args, ref ignored);
        }

        // Runs the hook in place of the method, unless this call is the hook's own call of the original.
        static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            if (bypass == __originalMethod) { bypass = null; return true; }
            var hook = hooks[__originalMethod];
            var args = new[] { hook.orig }.Concat(__originalMethod.IsStatic ? __args : __args.Prepend(__instance)).ToArray();
            try { __result = hook.to.DynamicInvoke(args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Throw(e.InnerException); throw; }
            return false;
        }
    }
}
