/*
 * Pairs a method found by reflection with a weak reference to its target, so a pending load
 * callback does not keep that target alive. Both constructors validate their input and resolve the
 * method. Init stores the pair only if the subclass's CheckParam accepts the method. Invoke calls
 * the method with the given arguments.
 */
using System;
using System.Reflection;
using Welvavex.Base.Util;

namespace Welvavex.Base.Res.Imple {

    public abstract class LoadListener
    {
        private WeakReference weakRef;
        private MethodInfo method;

        public LoadListener(object target, string methodName)
        {
            if (target == null)
            {
                Logger.LogWarning("target is null");
                return;
            }

            if (methodName == null || methodName == string.Empty)
            {
                Logger.LogWarning("method name is null");
                return;
            }

            MethodInfo info = target.GetType().GetMethod(methodName,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            if (info == null)
            {
                Logger.LogWarning("class [" + target.GetType() + "] no method [" + methodName + "]");
                return;
            }
            Init(target, info);
        }

        public LoadListener(object target, MethodInfo method)
        {
            if (target == null)
            {
                Logger.LogWarning("target is null");
                return;
            }

            if (method == null)
            {
                Logger.LogWarning("method is null");
                return;
            }
            Init(target, method);
        }

        internal virtual void Invoke(params object[] args)
        {
            // weakRef stays null when a constructor returned early or CheckParam rejected the
            // method, and its Target becomes null once the object is collected; in both cases the
            // call is silently skipped.
            object target = weakRef == null ? null : weakRef.Target;
            if (target == null)
                return;
            method.Invoke(target, args);
        }

        protected void Init(object target, MethodInfo info)
        {
            if (!CheckParam(info))
                return;

            method = info;
            weakRef = new WeakReference(target);
        }

        protected virtual bool CheckParam(MethodInfo info)
        {
            return true;
        }

    }
}
