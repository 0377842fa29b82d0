using System;
using OSGeo.OSR;
using SELROVEL.GenPlan.GeoMapping.Worker.Contracts;

namespace SELROVEL.GenPlan.GeoMapping.Worker
{
    /// <summary>
    /// Reads coordinate-system text for both GDAL jobs.
    /// </summary>
    internal static class GdalCoordinateSystem
    {
        /// <summary>
        /// Takes any text GDAL reads as a coordinate system ("EPSG:4326", WKT, a PROJ string). The
        /// axes keep GDAL's traditional GIS order: x is easting or longitude, y is northing or
        /// latitude.
        /// </summary>
        public static SpatialReference Read(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                throw Unreadable(text, null);
            var reference = new SpatialReference(string.Empty);
            try
            {
                reference.SetFromUserInput(text);
                reference.SetAxisMappingStrategy(AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER);
                return reference;
            }
            catch (ApplicationException exception)
            {
                reference.Dispose();
                throw Unreadable(text, exception);
            }
        }

        private static WorkerFailureException Unreadable(string text, Exception exception)
        {
            return new WorkerFailureException(
                "COORDINATE_SYSTEM_INVALID",
                WorkerErrorCategory.Input,
                "GDAL не распознал систему координат «" + text + "».",
                exception);
        }
    }
}
