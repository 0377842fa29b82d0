namespace SELROVEL.GenPlan.GeoMapping.Worker.Contracts
{
    /// <summary>
    /// Points as parallel arrays: X is easting or longitude, Y is northing or latitude.
    /// </summary>
    public sealed class CoordinateTransformationRequest
    {
        public string SourceCoordinateSystem { get; set; }
        public string TargetCoordinateSystem { get; set; }
        public double[] X { get; set; }
        public double[] Y { get; set; }
    }

    /// <summary>
    /// The transformed points, in the request's order.
    /// </summary>
    public sealed class CoordinateTransformationResult
    {
        public double[] X { get; set; }
        public double[] Y { get; set; }
    }
}
