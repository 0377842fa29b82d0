/*
 * Checks that the X and Y arrays pair up, reads both coordinate-system texts through
 * GdalCoordinateSystem.Read, builds an OSR transformation between them and transforms the points
 * in place. GDAL failures arrive as ApplicationException and are rethrown as
 * WorkerFailureException with a code for each step: COORDINATE_TRANSFORMATION_UNAVAILABLE when
 * building and COORDINATE_POINT_FAILED when transforming, both under the Gdal category.
 */
using System;
using OSGeo.OSR;
using SELROVEL.GenPlan.GeoMapping.Worker.Contracts;

namespace SELROVEL.GenPlan.GeoMapping.Worker
{
    /// <summary>
    /// Transforms points between two coordinate systems with GDAL's OSR.
    /// </summary>
    internal sealed class GdalCoordinateTransformer
    {
        /// <summary>
        /// Returns the points in the request's order; x stays easting or longitude.
        /// </summary>
        public CoordinateTransformationResult Transform(CoordinateTransformationRequest request)
        {
            // A null array or unequal lengths is refused as an Input error before any GDAL object
            // is made; two empty arrays pass and reach GDAL with a count of zero.
            if (request.X == null || request.Y == null || request.X.Length != request.Y.Length)
                throw new WorkerFailureException(
                    "COORDINATES_INVALID",
                    WorkerErrorCategory.Input,
                    "Массивы координат X и Y не заданы или имеют разную длину.");
            // The using blocks release the source reference even when reading the target text
            // fails afterwards.
            using (SpatialReference source = GdalCoordinateSystem.Read(request.SourceCoordinateSystem))
            using (SpatialReference target = GdalCoordinateSystem.Read(request.TargetCoordinateSystem))
            {
                CoordinateTransformation transformation;
                try
                {
                    // The constructor has its own try so that a transformation GDAL can't build is
                    // told apart from points that fail.
                    transformation = new CoordinateTransformation(source, target);
                }
                catch (ApplicationException exception)
                {
                    throw new WorkerFailureException(
                        "COORDINATE_TRANSFORMATION_UNAVAILABLE",
                        WorkerErrorCategory.Gdal,
                        "GDAL не построил преобразование между системами координат.",
                        exception);
                }
                // A using on an already built variable still disposes the transformation whether
                // the points succeed or throw.
                using (transformation)
                {
                    try
                    {
                        // The arrays are transformed in place; they belong to this request only.
                        transformation.TransformPoints(request.X.Length, request.X, request.Y, null);
                    }
                    catch (ApplicationException exception)
                    {
                        // Any ApplicationException here fails the whole request, so no partly
                        // transformed arrays are returned.
                        throw new WorkerFailureException(
                            "COORDINATE_POINT_FAILED",
                            WorkerErrorCategory.Gdal,
                            "GDAL не преобразовал одну или несколько точек.",
                            exception);
                    }
                }
            }
            // The request's arrays now hold the new values. For example, (37.6173, 55.7558) from
            // EPSG:4326 into EPSG:32637 comes back near (413224.1, 6179767.0), as the tests check.
            return new CoordinateTransformationResult { X = request.X, Y = request.Y };
        }
    }
}
