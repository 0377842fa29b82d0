/*
 * Runs the worker executable as a real child process through WorkerSession and checks it end to
 * end. The tests cover the handshake and shutdown, coordinate transformation there and back, and
 * raster reprojection with and without a .prj file. They also cover exit when the parent process
 * dies and exit code 1 without launch variables. Helpers start a session with this test process as
 * parent, send one request and assert it succeeds. Other helpers build small ASCII grids in fresh
 * temp folders. Each operation test except the launch-variable one sends a handshake first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SELROVEL.GenPlan.GeoMapping.Client;
using SELROVEL.GenPlan.GeoMapping.Worker.Contracts;
using Xunit;

namespace SELROVEL.GenPlan.GeoMapping.Worker.Tests
{
    public class WorkerJobTests
    {
        [Fact]
        public void HandshakeThenShutdownEndsTheWorkerNormally()
        {
            using (WorkerSession session = Start())
            {
                // The version strings are compared with the worker's fixed version and with the
                // GDAL version this test process loads, so both must load the same libgdal.
                var result = PipeMessageSerializer.DeserializePayload<WorkerHandshakeResult>(
                    Succeed(session, WorkerOperation.Handshake, session.CreateHandshakePayload()));
                Assert.True(result.Ready);
                Assert.Equal("1.0.0.0", result.WorkerVersion);
                Assert.Equal(OSGeo.GDAL.Gdal.VersionInfo("RELEASE_NAME"), result.GdalVersion);
                // Shutdown takes an empty payload; Close then disposes the pipe and waits, and an
                // exit code of 0 marks a normal end.
                Succeed(session, WorkerOperation.Shutdown, string.Empty);
                Assert.Equal(0, session.Close());
                // The log is found by the worker's process id and read after the worker has
                // exited.
                string log = File.ReadAllText(LogPath(session.Worker.Id));
                Assert.Contains("Worker запущен.", log);
                Assert.Contains("Worker завершён штатно.", log);
            }
        }

        [Fact]
        public void TransformCoordinatesGoesThereAndBack()
        {
            using (WorkerSession session = StartWithHandshake())
            {
                // Both points lie near Moscow, inside UTM zone 37N; X stays longitude, and the
                // results are checked to one decimal place.
                var there = Transform(session, "EPSG:4326", "EPSG:32637", new[] { 37.6173, 38.0 }, new[] { 55.7558, 56.0 });
                Assert.Equal(413224.1, there.X[0], 1);
                Assert.Equal(6179767.0, there.Y[0], 1);
                Assert.Equal(437633.4, there.X[1], 1);
                var back = Transform(session, "EPSG:32637", "EPSG:4326", there.X, there.Y);
                // The way back is rounded to seven decimals, about a centimetre, before all four
                // inputs are compared in X-then-Y order.
                Assert.Equal(new[] { 37.6173, 38.0, 55.7558, 56.0 }, new[] { back.X[0], back.X[1], back.Y[0], back.Y[1] }.Select(value => Math.Round(value, 7)));
            }
        }

        [Fact]
        public void ReprojectRasterWritesTheGeoTiffItDescribes()
        {
            // The first grid has a .prj beside it, and its folder also receives both outputs; the
            // second has none, so its request must name EPSG:4326.
            string directory = Grid("with-prj", true);
            string bare = Grid("bare", false);
            using (WorkerSession session = StartWithHandshake())
            {
                foreach (string sourcePath in new[] { Path.Combine(directory, "grid.asc"), Path.Combine(bare, "grid.asc") })
                {
                    var request = session.CreateRequest(WorkerOperation.ReprojectRaster, PipeMessageSerializer.SerializePayload(new RasterReprojectionRequest
                    {
                        SourcePath = sourcePath,
                        SourceCoordinateSystem = sourcePath.StartsWith(bare) ? "EPSG:4326" : null,
                        TargetCoordinateSystem = "EPSG:32637",
                        OutputDirectory = directory
                    }));
                    WorkerResponse response = session.Send(request);
                    Assert.True(response.Success, response.Error?.Code);
                    var result = PipeMessageSerializer.DeserializePayload<RasterReprojectionResult>(response.Result);
                    Assert.Equal(Path.Combine(directory, request.RequestId + ".tif"), result.OutputPath);
                    // Opening the written file here uses this process's own GDAL, which needs its
                    // drivers registered too.
                    OSGeo.GDAL.Gdal.AllRegister();
                    using (var written = OSGeo.GDAL.Gdal.Open(result.OutputPath, OSGeo.GDAL.Access.GA_ReadOnly))
                    {
                        var transform = new double[6];
                        written.GetGeoTransform(transform);
                        Assert.Contains("32637", written.GetProjectionRef());
                        Assert.Equal(written.RasterXSize, result.Width);
                        Assert.Equal(written.RasterYSize, result.Height);
                        // MinX and MaxY are compared with the origin, and MaxX and MinY with the
                        // far corner; this assumes a positive pixel width and a negative pixel
                        // height, as in a north-up GeoTIFF.
                        Assert.Equal(transform[0], result.MinX, 6);
                        Assert.Equal(transform[3], result.MaxY, 6);
                        Assert.Equal(transform[0] + transform[1] * result.Width, result.MaxX, 6);
                        Assert.Equal(transform[3] + transform[5] * result.Height, result.MinY, 6);
                    }
                }
            }
        }

        [Fact]
        public void WorkerStopsByItselfWhenItsParentExits()
        {
            // A sleep 60 process is named as parent, so killing it shows whether the worker ends
            // by itself within ten seconds with exit code 0.
            using (Process parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            using (WorkerSession session = WorkerSession.Start(WorkerPath, parent))
            {
                Succeed(session, WorkerOperation.Handshake, session.CreateHandshakePayload());
                // The kill comes after the handshake, which carries the parent's id and start
                // time.
                parent.Kill();
                Assert.True(session.Worker.WaitForExit(10000));
                Assert.Equal(0, session.Worker.ExitCode);
            }
        }

        [Fact]
        public void WorkerWithoutLaunchVariablesLogsTheMissingOneAndExitsOne()
        {
            // Started without the launch variables, the worker must exit with code 1 and name the
            // missing pipe-name variable in its log.
            using (Process worker = Process.Start(new ProcessStartInfo(WorkerPath) { UseShellExecute = false }))
            {
                worker.WaitForExit();
                Assert.Equal(1, worker.ExitCode);
                Assert.Contains("SELROVEL_GEOMAPPING_PIPE_NAME", File.ReadAllText(LogPath(worker.Id)));
            }
        }

        /// <summary>
        /// The worker executable is expected beside the test assembly.
        /// </summary>
        internal static string WorkerPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SELROVEL.GenPlan.GeoMapping.Worker.exe");

        internal static WorkerSession Start()
        {
            // Start reads the process's id and start time before this handle is disposed.
            using (Process self = Process.GetCurrentProcess())
                return WorkerSession.Start(WorkerPath, self);
        }

        internal static WorkerSession StartWithHandshake()
        {
            WorkerSession session = Start();
            Succeed(session, WorkerOperation.Handshake, session.CreateHandshakePayload());
            return session;
        }

        /// <summary>
        /// Fails the test with the worker's error code when Success is false; otherwise it returns
        /// the Result JSON string for the caller to deserialize.
        /// </summary>
        internal static string Succeed(WorkerSession session, WorkerOperation operation, string payload)
        {
            WorkerResponse response = session.Send(session.CreateRequest(operation, payload));
            Assert.True(response.Success, response.Error?.Code);
            return response.Result;
        }

        internal static CoordinateTransformationResult Transform(
            WorkerSession session, string source, string target, double[] x, double[] y)
        {
            return PipeMessageSerializer.DeserializePayload<CoordinateTransformationResult>(Succeed(
                session,
                WorkerOperation.TransformCoordinates,
                PipeMessageSerializer.SerializePayload(new CoordinateTransformationRequest
                {
                    SourceCoordinateSystem = source,
                    TargetCoordinateSystem = target,
                    X = x,
                    Y = y
                })));
        }

        /// <summary>A 4 x 3 Arc/Info ASCII grid near Moscow, in EPSG:4326 when withPrj.</summary>
        internal static string Grid(string name, bool withPrj)
        {
            // A fresh GUID in the folder name keeps test runs and the two grids apart.
            string directory = Path.Combine(Path.GetTempPath(), "geomapping-" + name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // Four columns and three rows of 0.05-degree cells from corner (37.5, 55.7) span 37.5
            // to 37.7 east and 55.7 to 55.85 north.
            File.WriteAllText(Path.Combine(directory, "grid.asc"),
                "ncols 4\nnrows 3\nxllcorner 37.5\nyllcorner 55.7\ncellsize 0.05\n1 2 3 4\n5 6 7 8\n9 10 11 12\n");
            // The .prj shares the grid's base name, which is how GDAL finds it as the raster's
            // coordinate system.
            if (withPrj)
                File.WriteAllText(Path.Combine(directory, "grid.prj"),
                    "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]]," +
                    "PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]");
            return directory;
        }

        private static string LogPath(int workerProcessId)
        {
            // The path must match where the worker writes its log: Worker-<process id>.log under
            // the local application data folder.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SELROVEL", "GenPlan", "GeoMapping", "Logs", "Worker-" + workerProcessId + ".log");
        }
    }
}
