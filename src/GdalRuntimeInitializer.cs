using System;
using OSGeo.GDAL;

namespace SELROVEL.GenPlan.GeoMapping.Worker
{
    /// <summary>
    /// Loads GDAL at handshake time. A GDAL that can't be loaded throws DllNotFoundException or
    /// EntryPointNotFoundException, which the host reports as NATIVE_LOAD_FAILED.
    /// </summary>
    internal sealed class GdalRuntimeInitializer
    {
        private readonly WorkerLog _log;

        public GdalRuntimeInitializer(WorkerLog log)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>Registers GDAL's drivers and returns GDAL's version.</summary>
        public string Initialize()
        {
            Gdal.AllRegister();
            string version = Gdal.VersionInfo("RELEASE_NAME");
            _log.Write("GDAL загружен. Версия=" + version + ".");
            return version;
        }
    }
}
