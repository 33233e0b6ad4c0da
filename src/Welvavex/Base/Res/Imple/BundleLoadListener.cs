using System.Reflection;
using Welvavex.Base.Util;

namespace Welvavex.Base.Res.Imple
{
    /// <summary>
    /// Runs its method with the bundle name once the bundle and its dependencies are local.
    /// </summary>
    public class BundleLoadListener : LoadListener
    {
        public BundleLoadListener(object target, string methodName) : base(target, methodName)
        {
        }

        public BundleLoadListener(object target, MethodInfo method) : base(target, method)
        {
        }

        /// <summary>
        /// Only a method that takes one string, the bundle name, is accepted.
        /// </summary>
        protected override bool CheckParam(MethodInfo info)
        {
            ParameterInfo[] ps = info.GetParameters();
            if (ps.Length == 1 && ps[0].ParameterType == typeof(string))
                return true;

            Logger.LogWarning("method [" + info.Name + "] must take one string, the bundle name");
            return false;
        }
    }
}
