// Stand-in for GDAL's C# bindings (namespace OSGeo.GDAL), which NuGet does not serve here. It holds
// only the members that the worker calls, each a P/Invoke into Debian's libgdal doing the real
// work. A call that fails throws ApplicationException with GDAL's last error message, as the
// bindings do once exceptions are on.
using System;
using System.Runtime.InteropServices;

namespace OSGeo.GDAL
{
    public enum Access
    {
        GA_ReadOnly = 0
    }

    public static class Gdal
    {
        internal const string Library = "libgdal.so.32";

        public static void AllRegister() => GDALAllRegister();

        public static string VersionInfo(string request) =>
            Marshal.PtrToStringAnsi(GDALVersionInfo(request));

        public static int GetLastErrorNo() => CPLGetLastErrorNo();

        public static string GetLastErrorMsg() => Marshal.PtrToStringAnsi(CPLGetLastErrorMsg());

        public static Dataset Open(string path, Access access) =>
            new Dataset(Check(GDALOpen(path, (int)access)));

        /// <summary>Writes the warped raster to destName and returns it open.</summary>
        public static Dataset Warp(string destName, Dataset[] sources, GDALWarpAppOptions options)
        {
            IntPtr[] handles = Array.ConvertAll(sources, source => source.Handle);
            return new Dataset(Check(GDALWarp(
                destName, IntPtr.Zero, handles.Length, handles, options.Handle, IntPtr.Zero)));
        }

        internal static IntPtr Check(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
                throw new ApplicationException(GetLastErrorMsg());
            return handle;
        }

        [DllImport(Library)] private static extern void GDALAllRegister();
        [DllImport(Library)] private static extern IntPtr GDALVersionInfo(string request);
        [DllImport(Library)] private static extern int CPLGetLastErrorNo();
        [DllImport(Library)] private static extern IntPtr CPLGetLastErrorMsg();
        [DllImport(Library)] private static extern IntPtr GDALOpen(string path, int access);
        [DllImport(Library)]
        private static extern IntPtr GDALWarp(
            string destName, IntPtr destDataset, int sourceCount, IntPtr[] sources,
            IntPtr options, IntPtr usageError);
    }

    public sealed class Dataset : IDisposable
    {
        internal Dataset(IntPtr handle) => Handle = handle;

        internal IntPtr Handle { get; private set; }

        public int RasterXSize => GDALGetRasterXSize(Handle);

        public int RasterYSize => GDALGetRasterYSize(Handle);

        /// <summary>Empty when the raster carries no coordinate system.</summary>
        public string GetProjectionRef() => Marshal.PtrToStringAnsi(GDALGetProjectionRef(Handle));

        public void GetGeoTransform(double[] transform)
        {
            if (GDALGetGeoTransform(Handle, transform) != 0)
                throw new ApplicationException(Gdal.GetLastErrorMsg());
        }

        /// <summary>Closing flushes what GDAL has not yet written.</summary>
        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
                GDALClose(Handle);
            Handle = IntPtr.Zero;
        }

        [DllImport(Gdal.Library)] private static extern int GDALGetRasterXSize(IntPtr dataset);
        [DllImport(Gdal.Library)] private static extern int GDALGetRasterYSize(IntPtr dataset);
        [DllImport(Gdal.Library)] private static extern IntPtr GDALGetProjectionRef(IntPtr dataset);
        [DllImport(Gdal.Library)]
        private static extern int GDALGetGeoTransform(IntPtr dataset, double[] transform);
        [DllImport(Gdal.Library)] private static extern void GDALClose(IntPtr dataset);
    }

    /// <summary>The command-line options of gdalwarp, such as "-t_srs", "EPSG:32637".</summary>
    public sealed class GDALWarpAppOptions : IDisposable
    {
        public GDALWarpAppOptions(string[] options)
        {
            string[] terminated = new string[options.Length + 1];
            options.CopyTo(terminated, 0);
            Handle = Gdal.Check(GDALWarpAppOptionsNew(terminated, IntPtr.Zero));
        }

        internal IntPtr Handle { get; private set; }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
                GDALWarpAppOptionsFree(Handle);
            Handle = IntPtr.Zero;
        }

        [DllImport(Gdal.Library)]
        private static extern IntPtr GDALWarpAppOptionsNew(string[] arguments, IntPtr binaryOptions);
        [DllImport(Gdal.Library)] private static extern void GDALWarpAppOptionsFree(IntPtr options);
    }
}
