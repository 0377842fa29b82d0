namespace SELROVEL.GenPlan.GeoMapping.Worker.Contracts
{
    /// <summary>
    /// SourceCoordinateSystem is used only when the raster carries none. Coordinate systems are
    /// any text GDAL reads as one: "EPSG:4326", WKT, a PROJ string.
    /// </summary>
    public sealed class RasterReprojectionRequest
    {
        public string SourcePath { get; set; }
        public string SourceCoordinateSystem { get; set; }
        public string TargetCoordinateSystem { get; set; }
        public string OutputDirectory { get; set; }
    }

    /// <summary>
    /// The written GeoTIFF, its size in pixels and its extent in the target coordinate system.
    /// </summary>
    public sealed class RasterReprojectionResult
    {
        public string OutputPath { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
    }
}
