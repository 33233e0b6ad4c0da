/*
 * Holds one shared resource manager that builds its cache, loader, dependency map and bundle
 * manager in Start. It advances the loader and then the bundle manager each frame. Shutdown drops
 * the instance, so the next GetInstance starts fresh. Start must run before Update or any
 * property, since they are null until then.
 */
using System.IO;
using Welvavex.Base.Res.Imple;

namespace Welvavex.Base.Res
{
    /// <summary>
    /// Owns the loader, the local cache, the dependency map and the bundle manager; game scripts
    /// reach GetBundle through BundleMgr.
    /// </summary>
    public class ResMgr
    {
        /// <summary>
        /// Created lazily without a lock.
        /// </summary>
        private static ResMgr instance = null;
        private ResLoader loader;
        private ResCacheMgr cacheMgr;
        private BundleDepMap bundleDepMap;
        private BundleMgr bundleMgr;

        public static ResMgr GetInstance()
        {
            if (instance == null)
            {
                instance = new ResMgr();
            }

            return instance;
        }

        public ResLoader Loader { get { return loader; } }
        public ResCacheMgr CacheMgr { get { return cacheMgr; } }
        public BundleDepMap BundleDepMap { get { return bundleDepMap; } }
        public BundleMgr BundleMgr { get { return bundleMgr; } }

        /// <summary>
        /// The dependencies are read from localPath/bundles.dep.
        /// </summary>
        public void Start(string remoteUrl, string localPath)
        {
            cacheMgr = new ResCacheMgr(remoteUrl, localPath);
            loader = new ResLoader(this);
            // A missing bundles.dep leaves every bundle without dependencies.
            bundleDepMap = new BundleDepMap(Path.Combine(localPath, "bundles.dep"));
            bundleMgr = new BundleMgr(this);
            bundleMgr.Start();
        }

        public void Update()
        {
            // The loader runs first, so callbacks of downloads finished this frame run before the
            // bundle manager's own Update.
            loader.Update();
            bundleMgr.Update();
        }

        public void Shutdown()
        {
            loader.Shutdown();
            bundleMgr.Shutdown();
            // A later GetInstance then builds a new, unstarted manager, which each test fixture
            // relies on.
            instance = null;
        }
    }
}
