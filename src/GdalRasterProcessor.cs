/*
 * Opens the source raster read-only and checks the target coordinate-system text. When the raster
 * has no projection, it also checks the request's source text. It then builds gdalwarp arguments
 * and warps into a GeoTIFF named after the request id. The written dataset's geotransform and
 * pixel size give the returned extent. A failed open becomes RASTER_SOURCE_UNREADABLE and a failed
 * warp RASTER_WARP_FAILED. Unreadable text is reported by GdalCoordinateSystem.Read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OSGeo.GDAL;
using SELROVEL.GenPlan.GeoMapping.Worker.Contracts;

namespace SELROVEL.GenPlan.GeoMapping.Worker
{
    /// <summary>
    /// Warps a georeferenced raster into the drawing's coordinate system with GDAL's warp.
    /// </summary>
    internal sealed class GdalRasterProcessor
    {
        /// <summary>
        /// Writes the GeoTIFF &lt;requestId&gt;.tif into the request's OutputDirectory and returns
        /// its size and its extent in the target coordinate system, as GDAL reports them.
        /// </summary>
        public RasterReprojectionResult Process(RasterReprojectionRequest request, string requestId)
        {
            Dataset source;
            try
            {
                // The open sits in its own try so that a raster GDAL can't open gets its own code
                // rather than a failed warp.
                source = Gdal.Open(request.SourcePath, Access.GA_ReadOnly);
            }
            catch (ApplicationException exception)
            {
                throw new WorkerFailureException(
                    "RASTER_SOURCE_UNREADABLE",
                    WorkerErrorCategory.Gdal,
                    "GDAL не открыл исходный растр.",
                    exception);
            }
            // The source stays open until the warp and the result reading are done, since the warp
            // reads from it.
            using (source)
            {
                // Both coordinate systems are read first so that bad text gets its own code
                // rather than a failed warp.
                using (GdalCoordinateSystem.Read(request.TargetCoordinateSystem))
                {
                }
                // The target text goes to gdalwarp exactly as given; the reference parsed above
                // only checks it and is disposed at once.
                var options = new List<string> { "-of", "GTiff", "-t_srs", request.TargetCoordinateSystem };
                // A null or empty projection means the raster carries no coordinate system; only
                // then is the request's source text used, so a raster with its own system ignores
                // it.
                if (string.IsNullOrEmpty(source.GetProjectionRef()))
                {
                    // Blank text is refused here as an Input error with a code of its own, rather
                    // than as unreadable text.
                    if (string.IsNullOrWhiteSpace(request.SourceCoordinateSystem))
                        throw new WorkerFailureException(
                            "RASTER_COORDINATE_SYSTEM_MISSING",
                            WorkerErrorCategory.Input,
                            "Растр не содержит системы координат, и она не задана в запросе.");
                    using (GdalCoordinateSystem.Read(request.SourceCoordinateSystem))
                    {
                    }
                    // For the bare ASCII grid in the tests, this adds "-s_srs", "EPSG:4326".
                    options.Add("-s_srs");
                    options.Add(request.SourceCoordinateSystem);
                }
                // Reusing a request id would target the same file name.
                string outputPath = Path.Combine(request.OutputDirectory, requestId + ".tif");
                try
                {
                    // Leaving these blocks frees the options and closes the written GeoTIFF after
                    // its size and transform are read.
                    using (var warpOptions = new GDALWarpAppOptions(options.ToArray()))
                    using (Dataset output = Gdal.Warp(outputPath, new[] { source }, warpOptions))
                    {
                        // GDAL's geotransform is origin x, pixel width, row rotation, origin y,
                        // column rotation, pixel height; only elements 0, 1, 3 and 5 are used
                        // below.
                        var transform = new double[6];
                        output.GetGeoTransform(transform);
                        int width = output.RasterXSize;
                        int height = output.RasterYSize;
                        // Example: origin (400000, 6190000), pixel size 100 by -100 and a 4 x 3
                        // raster give farX = 400000 + 100·4 = 400400 and farY = 6190000 - 100·3 =
                        // 6189700. Min and Max then sort each pair, so MinY is 6189700 and MaxY is
                        // 6190000, whatever the sign of the pixel height.
                        double farX = transform[0] + transform[1] * width;
                        double farY = transform[3] + transform[5] * height;
                        return new RasterReprojectionResult
                        {
                            OutputPath = outputPath,
                            Width = width,
                            Height = height,
                            MinX = Math.Min(transform[0], farX),
                            MinY = Math.Min(transform[3], farY),
                            MaxX = Math.Max(transform[0], farX),
                            MaxY = Math.Max(transform[3], farY)
                        };
                    }
                }
                catch (ApplicationException exception)
                {
                    // The catch covers building the options, the warp and reading the
                    // geotransform, so a failure in any of them becomes RASTER_WARP_FAILED.
                    throw new WorkerFailureException(
                        "RASTER_WARP_FAILED",
                        WorkerErrorCategory.Gdal,
                        "GDAL не выполнил перепроецирование растра.",
                        exception);
                }
            }
        }
    }
}
