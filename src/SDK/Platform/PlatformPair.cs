namespace SOLNOTEC.SDK.Platform {
    using Crestron.DeviceDrivers.SDK;
    using Crestron.DeviceDrivers.SDK.Extensions;
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Support;
    using System;

    public class PlatformPair {

        public PlatformPair(string key, string objectName) {
            Key = key;
            Object = objectName;
        }

        public string Key { get; set; }
        public string Object { get; set; }

        /// <summary>
        /// This will create an instance of the object based on the pto object it gets
        /// </summary>
        /// <param name="domain">The domain.name of the class</param>
        /// <param name="owner">The owning plaform device</param>
        /// <param name="device">The device to load into the extension </param>
        /// <returns></returns>
        public static object CreatePairedObject(string domain, CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing = false) {
            // The paired type is found by naming convention: domain "Shade" resolves to
            // SOLNOTEC.SDK.Platform.CPLLCSDKPairedShade.
            string type = "SOLNOTEC.SDK.Platform.CPLLCSDKPaired" + domain;
            // Type.GetType without an assembly name searches only the calling assembly and
            // mscorlib, hence the scan of the loaded assemblies below.
            Type t = Type.GetType(type);

            if (t != null) {

                // The type must have a public constructor taking (CPLLCSDKPlatform,
                // SOLNOTECBaseDevice, bool), or Activator throws MissingMethodException.
                return Activator.CreateInstance(t, owner, device, testing);
            }
            // Fallback scan takes the first loaded assembly that defines the type name.
            foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
                t = a.GetType(type);
                if (t != null)
                    break;
            }

            if (t != null) {
                return Activator.CreateInstance(t, owner, device, testing);
            }
            // Returns null when no loaded assembly defines the type; callers must check.
            return null;
        }


    }

}
