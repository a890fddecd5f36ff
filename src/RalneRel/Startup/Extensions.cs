/*
 * Calls Action delegates of zero to three arguments only when they are non-null, so callbacks
 * nobody has set are skipped instead of throwing. The delegate is copied into the parameter, so it
 * cannot change between the check and the call.
 */
using System;

namespace CalriZo.GalsaTra.Updater
{
    public static class Extensions
    {
        public static void SafeInvoke(this Action action) {
            if (action != null) action();
        }
        public static void SafeInvoke<T>(this Action<T> action,T arg) {
            if (action != null) action(arg);
        }

        public static void SafeInvoke<T,K>(this Action<T, K> action, T arg,K arg1) {
            if (action != null) action(arg, arg1);
        }

        public static void SafeInvoke<T, K, L>(this Action<T, K, L> action, T arg, K arg1, L arg2) {
            if (action != null) action(arg, arg1, arg2);
        }
    }
}
