// Stand-in for GDAL's C# bindings of OSR (namespace OSGeo.OSR), which NuGet does not serve here. It
// holds only the members that the worker calls, each a P/Invoke into Debian's libgdal doing the
// real work. A call that fails throws ApplicationException with GDAL's last error message.
using System;
using System.Runtime.InteropServices;
using OSGeo.GDAL;

namespace OSGeo.OSR
{
    public enum AxisMappingStrategy
    {
        OAMS_TRADITIONAL_GIS_ORDER = 0
    }

    public sealed class SpatialReference : IDisposable
    {
        /// <summary>An empty text makes an empty coordinate system.</summary>
        public SpatialReference(string wkt)
        {
            Handle = Gdal.Check(OSRNewSpatialReference(string.IsNullOrEmpty(wkt) ? null : wkt));
        }

        internal IntPtr Handle { get; private set; }

        /// <summary>Reads any text GDAL takes as a coordinate system: "EPSG:4326", WKT, PROJ.</summary>
        public int SetFromUserInput(string definition)
        {
            int error = OSRSetFromUserInput(Handle, definition);
            if (error != 0)
                throw new ApplicationException(Gdal.GetLastErrorMsg());
            return error;
        }

        public void SetAxisMappingStrategy(AxisMappingStrategy strategy) =>
            OSRSetAxisMappingStrategy(Handle, (int)strategy);

        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
                OSRRelease(Handle);
            Handle = IntPtr.Zero;
        }

        [DllImport(Gdal.Library)] private static extern IntPtr OSRNewSpatialReference(string wkt);
        [DllImport(Gdal.Library)]
        private static extern int OSRSetFromUserInput(IntPtr reference, string definition);
        [DllImport(Gdal.Library)]
        private static extern void OSRSetAxisMappingStrategy(IntPtr reference, int strategy);
        [DllImport(Gdal.Library)] private static extern void OSRRelease(IntPtr reference);
    }

    public sealed class CoordinateTransformation : IDisposable
    {
        public CoordinateTransformation(SpatialReference source, SpatialReference target)
        {
            Handle = Gdal.Check(OCTNewCoordinateTransformation(source.Handle, target.Handle));
        }

        internal IntPtr Handle { get; private set; }

        /// <summary>Transforms the points in place; z may be null. Throws if any point fails.</summary>
        public void TransformPoints(int count, double[] x, double[] y, double[] z)
        {
            int[] success = new int[count];
            OCTTransformEx(Handle, count, x, y, z, success);
            if (Array.IndexOf(success, 0) >= 0)
                throw new ApplicationException(Gdal.GetLastErrorMsg());
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
                OCTDestroyCoordinateTransformation(Handle);
            Handle = IntPtr.Zero;
        }

        [DllImport(Gdal.Library)]
        private static extern IntPtr OCTNewCoordinateTransformation(IntPtr source, IntPtr target);
        [DllImport(Gdal.Library)]
        private static extern int OCTTransformEx(
            IntPtr transformation, int count, double[] x, double[] y, double[] z, int[] success);
        [DllImport(Gdal.Library)]
        private static extern void OCTDestroyCoordinateTransformation(IntPtr transformation);
    }
}
