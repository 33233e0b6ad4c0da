/*
 * Loads an asset bundle together with its dependency bundles and notifies listeners once all of
 * them are available. GetBundle asks GetRemoteBundles which of the name and its dependencies still
 * resolve to remote URLs. If none do, the listener fires at once; otherwise the pending list goes
 * into loadingMap, the listeners into funcMap, and a download task is queued for each bundle.
 * OnLoadFinish removes each finished bundle from every pending list, then invokes and drops the
 * entries whose lists become empty. Requests made while those callbacks run are parked in waitMap
 * and picked up on the next Update.
 */
using System.Collections.Generic;
using Welvavex.Base.Util;
using UnityEngine;
using Logger = Welvavex.Base.Util.Logger;

namespace Welvavex.Base.Res.Imple {
    public class BundleMgr
    {
        /// <summary>
        /// The owner supplies the loader, cache manager and dependency map through the properties
        /// below.
        /// </summary>
        ResMgr owner;

        public BundleMgr(ResMgr owner)
        {
            this.owner = owner;
        }

        // loading bundle asset func list
        private Dictionary<string, List<BundleLoadListener>> funcMap = new Dictionary<string, List<BundleLoadListener>>();
        // loading list
        private Dictionary<string, List<string>> loadingMap = new Dictionary<string, List<string>>();
        // wait map
        private Dictionary<string, List<BundleLoadListener>> waitMap = new Dictionary<string, List<BundleLoadListener>>();
        // only used for the reentrant case
        private bool in_call_back = false;

        private ResLoader Loader { get { return owner.Loader; } }
        private ResCacheMgr CacheMgr { get { return owner.CacheMgr; } }
        private BundleDepMap DepMap { get { return owner.BundleDepMap; } }

        public void Start() { }

        public void Shutdown()
        {
            Clear();
        }

        public void Update()
        {
            UpdateWaitMap();
        }

        /// <summary>
        /// Drops all pending loads and their listeners without invoking them. waitMap is not
        /// touched, so parked requests are still handled by the next Update.
        /// </summary>
        internal void Clear()
        {
            loadingMap.Clear();
            funcMap.Clear();
        }

        /// <summary>
        /// Listeners are keyed by the requested name, and each receives that name when the name and
        /// all its dependencies are local. A listener may run synchronously inside this call, later
        /// from OnLoadFinish, or from UpdateWaitMap.
        /// </summary>
        public void GetBundle(string name, BundleLoadListener listener)
        {
            if (string.IsNullOrEmpty(name))
            {
                Logger.LogWarning("illegal bundle name");
                return;
            }
            if (listener == null)
            {
                Logger.LogWarning("listener is null");
                return;
            }

            // when bundle not available, we may have gotten it 
            List<string> bundles = GetRemoteBundles(name);
            // No bundle in the chain is remote, so everything is already local and the listener
            // runs synchronously.
            if (bundles.Count == 0)
            {
                listener.Invoke(name);
                return;
            }
            // remote bundle may be available due to the above line
            else if (loadingMap.ContainsKey(name) && loadingMap[name].Count == 0)
            {
                // An entry whose pending list is already empty has had all its downloads finish
                // but has not yet been removed by OnLoadFinish, so the listener is answered
                // directly.
                listener.Invoke(name);
                return;
            }

            // While OnLoadFinish is enumerating loadingMap and a funcMap list, adding to either
            // would make the enumeration throw. The listener is therefore parked in waitMap for
            // UpdateWaitMap.
            if (in_call_back)
            {
                List<BundleLoadListener> list = null;
                if (waitMap.ContainsKey(name))
                    list = waitMap[name];
                else
                {
                    list = new List<BundleLoadListener>();
                    waitMap.Add(name, list);
                }
                list.Add(listener);
                return;
            }

            // The same name is already downloading, so the listener joins its list and no second
            // set of tasks is queued.
            if (loadingMap.ContainsKey(name))
            {
                if (!funcMap.ContainsKey(name))
                    Logger.LogWarning("bundle is loading but funcMap do not know:" + name);
                funcMap[name].Add(listener);
                return;
            }

            // loadingMap holds the bundles still pending for this name, and OnLoadFinish shrinks
            // that list as downloads finish.
            loadingMap.Add(name, bundles);

            List<BundleLoadListener> funcs = new List<BundleLoadListener>();
            funcs.Add(listener);
            funcMap.Add(name, funcs);

            // One task is queued per remote bundle. Two names that share a dependency each queue
            // it, and each completion of that bundle clears it from every pending list.
            foreach (string b in bundles)
                Loader.AddWWWFileDownloadTask(b, OnLoadFinish, false);
        }

        /// <summary>
        /// Called by the loader for each finished download; the www argument is not read here.
        /// Example: with loadingMap {A: [a, d], B: [d]}, finishing d leaves A: [a] and B: [], so
        /// B's listeners run and B is removed while A keeps waiting.
        /// </summary>
        private void OnLoadFinish(string name, WWW www)
        {
            in_call_back = true;

            // Removal is deferred until after the loop, because changing loadingMap during its
            // enumeration throws.
            List<string> funcNeedRemove = new List<string>();
            foreach (string fn in loadingMap.Keys)
            {
                //bundle_a#asset_1
                List<string> bundles = loadingMap[fn];
                List<string> removeObj = new List<string>();
                foreach (string bundle in bundles)
                {
                    if (bundle == name)
                        removeObj.Add(bundle);
                }
                foreach (string ro in removeObj)
                    bundles.Remove(ro);

                if (bundles.Count == 0)
                {
                    foreach (BundleLoadListener l in funcMap[fn])
                        l.Invoke(fn);

                    funcNeedRemove.Add(fn);
                }
            }
            foreach (string fnr in funcNeedRemove)
            {
                loadingMap.Remove(fnr);
                funcMap.Remove(fnr);
            }
            in_call_back = false;
        }

        /// <summary>
        /// Replays requests parked during callbacks. Names that are now fully local are answered,
        /// names already loading merge their listeners and any missing bundles, and new names start
        /// a load. Download tasks are queued again for every remote bundle of each parked name,
        /// even ones already in flight.
        /// </summary>
        private void UpdateWaitMap()
        {
            foreach (string name in waitMap.Keys)
            {
                List<string> bundles = GetRemoteBundles(name);

                if (bundles.Count == 0)
                {
                    foreach (BundleLoadListener l in waitMap[name])
                        l.Invoke(name);
                    continue;
                }
                else
                {
                    if (loadingMap.ContainsKey(name))
                    {
                        // case: player A B propose: B and A not in local, then A is calc to load 
                        // at first, so in A and B list, and then B is also calc to loaded, it is already
                        // in the loadingMap, so here similar with the first case above
                        foreach (string b in bundles)
                        {
                            if (!loadingMap[name].Contains(b))
                            {
                                Logger.LogWarning("error: why dep not in local: " + b + " : " + name);
                                loadingMap[name].Add(b);
                            }
                        }
                        foreach (BundleLoadListener l in waitMap[name])
                            funcMap[name].Add(l);
                    }
                    else
                    {
                        loadingMap.Add(name, bundles);
                        funcMap.Add(name, waitMap[name]);
                    }
                    foreach (string b in bundles)
                        Loader.AddWWWFileDownloadTask(b, OnLoadFinish, false);
                }
            }
            // Cleared after the loop, because the map cannot change while it is being enumerated.
            waitMap.Clear();
        }

        /// <summary>
        /// Collects the dependencies of name followed by name itself, keeping only those whose
        /// available URL the cache manager reports as remote; a null dependency array means only
        /// the name is checked. Example: deps [x, y] with x cached locally and y remote gives [y,
        /// name] when name is also remote.
        /// </summary>
        private List<string> GetRemoteBundles(string name)
        {
            string[] depBundles = DepMap.GetDepBundles(name);
            List<string> bundles = new List<string>();
            if (depBundles != null)
                bundles = new List<string>(depBundles);
            bundles.Add(name);
            
            List<string> remotes = new List<string>();
            foreach (string b in bundles)
            { 
                if (CacheMgr.IsUrlRemote(CacheMgr.AvailableUrl(b)))
                    remotes.Add(b);
            }
            return remotes;
        }
    }
}
