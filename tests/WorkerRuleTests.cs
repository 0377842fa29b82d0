/*
 * Checks that a worker process answers each bad request with a specific error code, and that the
 * session keeps serving requests afterwards, except when the failure comes before the handshake.
 * Sessions are opened and driven through helpers imported from WorkerJobTests, and each failing
 * request goes through Fails, which checks the response. Each fault test ends with a request that
 * succeeds on the same session, which shows the worker survived the earlier faults. The serializer
 * is also tested directly on short and malformed frames.
 */
using System;
using System.IO;
using SELROVEL.GenPlan.GeoMapping.Client;
using SELROVEL.GenPlan.GeoMapping.Worker.Contracts;
using Xunit;
using static SELROVEL.GenPlan.GeoMapping.Worker.Tests.WorkerJobTests;

namespace SELROVEL.GenPlan.GeoMapping.Worker.Tests
{
    public class WorkerRuleTests
    {
        [Fact]
        public void EnvelopeFaultsAfterHandshakeAnswerTheirCodesAndTheSessionGoesOn()
        {
            using (WorkerSession session = StartWithHandshake())
            {
                // Each request starts valid and has one envelope field altered, so only one check
                // should fail.
                WorkerRequest wrongToken = session.CreateRequest(WorkerOperation.Shutdown, null);
                wrongToken.SessionToken = "other";
                WorkerRequest badId = session.CreateRequest(WorkerOperation.Shutdown, null);
                badId.RequestId = "not-a-guid";
                WorkerRequest otherVersion = session.CreateRequest(WorkerOperation.Shutdown, null);
                otherVersion.ProtocolVersion = 2;
                // These failures are sent in turn on one session, so each later answer also shows
                // the worker kept running after the earlier fault.
                Fails(session, wrongToken, "SESSION_TOKEN_MISMATCH");
                Fails(session, badId, "REQUEST_ID_INVALID");
                Fails(session, otherVersion, "PROTOCOL_VERSION_MISMATCH");
                // A blank payload counts as missing, while the JSON literal null parses but yields
                // no object, so the two get different codes.
                Fails(session, session.CreateRequest(WorkerOperation.TransformCoordinates, " "), "PAYLOAD_MISSING");
                Fails(session, session.CreateRequest(WorkerOperation.TransformCoordinates, "null"), "PROTOCOL_JSON_INVALID");
                // The session already sent its handshake when it started, so a second one is
                // refused instead of being accepted again.
                Fails(session, session.CreateRequest(WorkerOperation.Handshake, session.CreateHandshakePayload()), "HANDSHAKE_REPEATED");
                Succeed(session, WorkerOperation.Shutdown, null);
                // A successful Shutdown followed by exit code 0 shows the earlier faults did not
                // end the session abnormally.
                Assert.Equal(0, session.Close());
            }
        }

        [Theory]
        [InlineData(WorkerOperation.TransformCoordinates, "HANDSHAKE_REQUIRED")]
        [InlineData(WorkerOperation.Handshake, "PARENT_MISMATCH")]
        public void FailureBeforeHandshakeAnswersOnceAndClosesTheSession(WorkerOperation operation, string code)
        {
            using (WorkerSession session = Start())
            {
                // These parent values are not the test process's own, so a Handshake request fails
                // the parent check. TransformCoordinates carrying the same payload fails earlier,
                // because no handshake has happened yet.
                var otherParent = new WorkerHandshakeRequest { ParentProcessId = 1, ParentProcessStartTimeUtcTicks = 1 };
                Fails(session, session.CreateRequest(operation, PipeMessageSerializer.SerializePayload(otherParent)), code);
                // The worker is expected to exit on its own after a failure before the handshake.
                // The ten-second wait keeps a worker that does not exit from blocking the test.
                Assert.True(session.Worker.WaitForExit(10000));
                Assert.Equal(0, session.Worker.ExitCode);
            }
        }

        [Fact]
        public void CoordinateFaultsAnswerTheirCodesAndTheSessionGoesOn()
        {
            double[] one = { 37.0 };
            using (WorkerSession session = StartWithHandshake())
            {
                // Three X values against two Y values is a length mismatch.
                Fails(session, Points(session, "EPSG:4326", "EPSG:32637", new[] { 1.0, 2.0, 3.0 }, new[] { 1.0, 2.0 }), "COORDINATES_INVALID");
                Fails(session, Points(session, "EPSG:4326", "EPSG:32637", null, one), "COORDINATES_INVALID");
                Fails(session, Points(session, "no such system", "EPSG:32637", one, one), "COORDINATE_SYSTEM_INVALID");
                Fails(session, Points(session, "EPSG:4326", " ", one, one), "COORDINATE_SYSTEM_INVALID");
                // The local engineering system is accepted as a definition, but the worker cannot
                // build a transformation from it to the target.
                Fails(session, Points(session, "LOCAL_CS[\"site\",UNIT[\"metre\",1]]", "EPSG:32637", one, one), "COORDINATE_TRANSFORMATION_UNAVAILABLE");
                // The first point is valid. The second point's latitude of 95 is out of range, so
                // one bad point fails the whole request with a per-point code.
                Fails(session, Points(session, "EPSG:4326", "EPSG:32637", new[] { 37.0, 37.0 }, new[] { 55.0, 95.0 }), "COORDINATE_POINT_FAILED");
                Transform(session, "EPSG:4326", "EPSG:32637", one, new[] { 55.0 });
            }
        }

        [Fact]
        public void RasterFaultsAnswerTheirCodesAndTheSessionGoesOn()
        {
            // The grid has no coordinate system of its own, as the expected
            // RASTER_COORDINATE_SYSTEM_MISSING code below shows.
            string directory = Grid("faults", false);
            string grid = Path.Combine(directory, "grid.asc");
            using (WorkerSession session = StartWithHandshake())
            {
                // The error carries GDAL's own message, which names the file, and a nonzero GDAL
                // error number.
                WorkerError missing = Fails(session, Raster(session, Path.Combine(directory, "missing.asc"), null, directory), "RASTER_SOURCE_UNREADABLE");
                Assert.Contains("missing.asc", missing.GdalErrorMessage);
                Assert.NotEqual(0, missing.GdalErrorNumber);
                Fails(session, Raster(session, grid, null, directory), "RASTER_COORDINATE_SYSTEM_MISSING");
                Fails(session, Raster(session, grid, "no such system", directory), "COORDINATE_SYSTEM_INVALID");
                // The output directory does not exist, so the failure happens at the warp, after
                // the source opened and the system was named.
                Fails(session, Raster(session, grid, "EPSG:4326", Path.Combine(directory, "missing")), "RASTER_WARP_FAILED");
                Succeed(session, WorkerOperation.ReprojectRaster, Raster(session, grid, "EPSG:4326", directory).Payload);
            }
        }

        [Fact]
        public void SerializerRefusesCutFramesAndEmptyPayloads()
        {
            Assert.Throws<EndOfStreamException>(() => PipeMessageSerializer.Read<WorkerRequest>(new MemoryStream()));
            // Two bytes are too few for the length prefix, so the frame is cut.
            Assert.Throws<InvalidDataException>(() => PipeMessageSerializer.Read<WorkerRequest>(new MemoryStream(new byte[] { 9, 0 })));
            // BitConverter gives the bytes of -1, which is a negative frame length.
            Assert.Throws<InvalidDataException>(() => PipeMessageSerializer.Read<WorkerRequest>(new MemoryStream(BitConverter.GetBytes(-1))));
            // The prefix reads as a length of 9, but only one body byte follows.
            Assert.Throws<InvalidDataException>(() => PipeMessageSerializer.Read<WorkerRequest>(new MemoryStream(new byte[] { 9, 0, 0, 0, (byte)'{' })));
            Assert.Throws<InvalidDataException>(() => PipeMessageSerializer.DeserializePayload<WorkerRequest>(" "));
            Assert.Throws<InvalidDataException>(() => PipeMessageSerializer.DeserializePayload<WorkerRequest>("null"));
        }

        /// <summary>
        /// Checks that the response failed with the expected code and echoes the request's id. It
        /// returns the error so callers can inspect its details.
        /// </summary>
        private static WorkerError Fails(WorkerSession session, WorkerRequest request, string code)
        {
            WorkerResponse response = session.Send(request);
            Assert.False(response.Success);
            Assert.Equal(request.RequestId, response.RequestId);
            Assert.Equal(code, response.Error.Code);
            return response.Error;
        }

        private static WorkerRequest Points(WorkerSession session, string source, string target, double[] x, double[] y)
        {
            return session.CreateRequest(WorkerOperation.TransformCoordinates, PipeMessageSerializer.SerializePayload(
                new CoordinateTransformationRequest { SourceCoordinateSystem = source, TargetCoordinateSystem = target, X = x, Y = y }));
        }

        /// <summary>The target is EPSG:32637; source names the system for a raster that has none.</summary>
        private static WorkerRequest Raster(WorkerSession session, string path, string source, string outputDirectory)
        {
            return session.CreateRequest(WorkerOperation.ReprojectRaster, PipeMessageSerializer.SerializePayload(
                new RasterReprojectionRequest
                {
                    SourcePath = path,
                    SourceCoordinateSystem = source,
                    TargetCoordinateSystem = "EPSG:32637",
                    OutputDirectory = outputDirectory
                }));
        }
    }
}
