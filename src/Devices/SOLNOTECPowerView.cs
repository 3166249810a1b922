/*
 * Manages the PowerView hubs for one device. Link gathers configured and mDNS-discovered
 * addresses, probes each, and keeps only primary hubs that populate. It then announces their
 * shades and scenes and subscribes each hub to its change feed. Hub changes come back through
 * onDone, which recomputes online state from the streams and forwards the change. The hub list is
 * guarded by a lock and readers get copies, so UnLink can clear it while callers iterate their own
 * snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECPowerView : SOLNOTECBaseActions
    {
        public const string                 cServiceLegacy              = "_powerview._tcp";
        public const string                 cServiceGen3                = "_powerview-g3._tcp";
        /// <summary>
        /// Default re-read interval in seconds; Link raises any value below 30 to 30.
        /// </summary>
        public const int                    cPolling                    = 60;
        
        private readonly List<PowerViewHub> _hubs                       = new List<PowerViewHub>();
        
        public SOLNOTECPowerView()
        {
        }
        
        public List<PowerViewHub> Hubs
        {
            get
            {
                // Returns a copy made under the lock, so callers iterate without holding it, and a
                // later Link or UnLink does not change their list.
                lock(_hubs)
                    return _hubs.ToList();
            }
        }
        
        public List<PowerViewShade> Shades
        {
            get
            {
                // Flattened from a fresh hub snapshot, so each get builds a new list.
                return Hubs.SelectMany(a => a.Shades).ToList();
            }
        }
        
        public List<PowerViewScene> Scenes
        {
            get
            {
                return Hubs.SelectMany(a => a.Scenes).ToList();
            }
        }
        
        public override string ToString()
        {
            return string.Format("\nPowerView Hubs {0} devices\n", Hubs.Count);
        }
        
        public override void Dispose()
        {
            onConsole?.Invoke("Dispose");
            UnLink();
            base.Dispose();
        }
        
        public void UnLink()
        {
            onConsole?.Invoke(string.Format("{0}.UnLink, islinked {1}", nameof(SOLNOTECPowerView), isLinked));
            
            try
            {
                List<PowerViewHub> hs;
                lock(_hubs)
                {
                    // The list is emptied under the lock, but the hubs are disposed only after the
                    // lock is released.
                    hs = _hubs.ToList();
                    _hubs.Clear();
                }
                
                foreach(var h in hs)
                    h.Dispose();
                
                // Both flags drop even when no hubs were linked.
                isLinked =
                isOnline = false;
            }
            catch(Exception ex)             { onException?.Invoke("Error in PowerView Link", ex); }
        }
        
        public void setConsole(Action<string> console)
        {
            if(console != null)             console("setConsole");
            
            onConsole = console;
            
            foreach(var h in Hubs)
                h.setConsole(console);
        }
        
        public bool Link(string addresses, int pollingSeconds= cPolling, bool scenes = true, int discoverySeconds = 3)
        {
            onConsole?.Invoke(string.Format("{0}.Link(\"{1}\", rereadSeconds: {2}, scenes: {3}, discoverySeconds: {4}) {{", nameof(SOLNOTECPowerView), addresses, pollingSeconds, scenes, discoverySeconds));
            
            try
            {
                // Any earlier link is torn down first, so a second Link starts from an empty hub
                // list.
                UnLink();
                
                // Addresses may be separated by commas, semicolons, spaces or tabs. Blanks are
                // dropped and duplicates removed ignoring case, so "a; A,b" gives a and b.
                var configured    = (addresses ?? string.Empty).Split(new char[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(a => a.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var candidates    = new List<string>(configured);
                
                // Discovered addresses follow the configured ones, skipping any already listed in
                // any case.
                foreach(var t in discover(discoverySeconds))
                    if(!candidates.Contains(t, StringComparer.OrdinalIgnoreCase))
                        candidates.Add(t);
                
                /*
                 * Probe each candidate and keep only primary gateways; secondary hubs
                 * are skipped.
                 */
                var ipMisconfigured = false;
                foreach(var a in candidates)
                {
                    var h = PowerViewHub.probe(a, onConsole, onException);
                    
                    if(h == null)
                    {
                        /*
                         * Nothing identified at this address. Report it only when it was
                         * configured; a discovered candidate that does not answer is ignored.
                         */
                        if(configured.Contains(a, StringComparer.OrdinalIgnoreCase))
                        {
                            onError?.Invoke("No PowerView hub at address " + a);
                            ipMisconfigured = true;
                        }
                        
                        continue;
                    }
                    
                    if(h.isSecondary)
                    {
                        onConsole?.Invoke("PowerView secondary hub at " + a + " - seek the primary gateway");
                        h.Dispose();
                        continue;
                    }
                    
                    lock(_hubs)
                    {
                        // A probe can report an address already kept under another candidate; the
                        // duplicate hub is disposed.
                        if(_hubs.Exists(x => string.Equals(x.Address, h.Address, StringComparison.OrdinalIgnoreCase)))
                        {
                            h.Dispose();
                            continue;
                        }
                    }
                    
                    // The update target is set before populate, so every later update from this
                    // hub reaches onDone.
                    h.onUpdate = onDone;
                    
                    if(!h.populate(true))
                    {
                        onError?.Invoke((h.Generation == 3 ? "PowerView gateway at address " : "PowerView Hub at address ") + a + " did not answer the rooms / shades / scenes reads");
                        h.Dispose();
                        continue;
                    }
                    
                    lock(_hubs)
                        _hubs.Add(h);
                }
                
                //  -----
                
                var hubs            = Hubs;
                
                // With no hub kept, a failed configured address is reported as an invalid IP;
                // otherwise the failure is reported as no connection.
                if(hubs.Count == 0)
                {
                    if(ipMisconfigured)
                        onInvalidIP?.Invoke();
                    else
                    {
                        onError?.Invoke("No PowerView gateway found - none configured and discovery found none");
                        onInvalidConnection?.Invoke();
                    }
                    
                    return false;
                }
                
                // With some hubs kept, a failed configured address still raises onInvalidIP, and
                // the link still succeeds.
                if(ipMisconfigured)           onInvalidIP?.Invoke();
                
                isLinked                      =
                isOnline                      = true;
                
                // For example, 10 becomes 30. The clamped value is stored and given to every hub
                // as its re-read interval.
                pollingSeconds                = Math.Max(30, pollingSeconds);
                this.pollingSeconds           = pollingSeconds;
                
                // Shades, then scenes when asked for, are announced between onBegin and onEnd
                // before any hub subscribes to its change feed.
                onBegin?.Invoke();
                
                foreach(var hub in hubs)
                {
                    foreach(var s in hub.Shades)
                        onAdd?.Invoke(s);
                    
                    if(scenes)
                        foreach(var s in hub.Scenes)
                            onAdd?.Invoke(s);
                }
                
                onEnd?.Invoke();
                
                foreach(var h in hubs)
                    h.subscribe(pollingSeconds);
                
                return true;
            }
            catch(Exception ex)             { onException?.Invoke("Error in PowerView Link", ex); }
            
            // Reached only when an exception was caught; the hubs already added stay in the list.
            return false;
        }
        
        /// <summary>
        /// Browses the LAN for PowerView hubs with mDNS / DNS-SD in both the Gen 3 and the
        /// legacy service types. Returns the de-duplicated addresses, in discovery order,
        /// or an empty list when nothing answers inside the time allowed.
        /// </summary>
        public List<string> discover(int seconds = 3)
        {
            onConsole?.Invoke(string.Format("{0}.discover({1} s) {{", nameof(SOLNOTECPowerView), seconds));
            
            var addresses       = new List<string>();
            
            // A time of zero or less skips browsing and returns an empty list.
            if(seconds <= 0)
                return addresses;
            
            try
            {
                using(var m     = new SOLNOTECMdns())
                {
                    m.onConsole     = onConsole;
                    m.onException   = onException;
                    
                    // The Gen 3 service is browsed before the legacy one, so Gen 3 addresses come
                    // first. Entries without an address are skipped, and duplicates are compared
                    // exactly.
                    foreach(var type in new[] { cServiceGen3, cServiceLegacy })
                        foreach(var s in m.Browse(type, seconds))
                        {
                            onConsole?.Invoke(string.Format("{0}.discover found {1}: {2}", nameof(SOLNOTECPowerView), type, s));
                            
                            if(!string.IsNullOrEmpty(s.Address) && !addresses.Contains(s.Address))
                                addresses.Add(s.Address);
                        }
                }
            }
            catch(Exception ex)             { onException?.Invoke("Error in PowerView discovery", ex); }
            
            return addresses;
        }
        
        //  ----------------------------------------------------------------------------------------------
        //  PowerViewHub.onUpdate target
        //  ----------------------------------------------------------------------------------------------
        
        /// <summary>
        /// Receives changes from each hub. This device stays online while any of its hubs
        /// is streaming.
        /// </summary>
        private void onDone(SOLNOTECBaseDevice b)
        {
            onConsole?.Invoke("onDone " + b?.ID);
            
            // Online means at least one hub has an open stream; a hub still retrying its feed does
            // not count.
            isOnline = Hubs.Any(h => h.isStreaming);
            
            onUpdate?.Invoke(b);
        }
    }
}
