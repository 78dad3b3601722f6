/*
 * Runs the program and the HPTDC wrapper against the driver stub, with each test first calling
 * SetMachine to set the process environment variables that decide the board count, where the
 * driver is looked up and which architecture is reported. The theory runs the whole program in the
 * current AppDomain and checks its exit code. The facts build HPTDC.HPTDCManager directly with the
 * two driver file names and check the board data, the error messages and the driver version it
 * gives back.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TDC8HPTestFW46;
using Xunit;

// Every test sets process environment variables, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TDC8HPTestFW46.Tests
{
    public class HPTDCTests
    {
        const String x64DriverName = "hptdc_net4_3.9.5_x64.dll";
        const String x86DriverName = "hptdc_net4_3.9.5_x86.dll";

        /// <summary>
        /// Single throws unless exactly one DriverFolder metadata entry is on the test assembly,
        /// and then no test in this class can run.
        /// </summary>
        static readonly String driverFolder = typeof(HPTDCTests).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "DriverFolder").Value;

        static void SetMachine(String boards, String pathFolder, String architecture = "AMD64")
        {
            Environment.SetEnvironmentVariable("HPTDC_BOARDS", boards);
            // This replaces the whole Path for the process, so afterwards the driver folder is the
            // only place on it.
            Environment.SetEnvironmentVariable("Path", pathFolder);
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", architecture);
        }

        [Theory]
        [InlineData("2", true, 2)]
        [InlineData(null, true, 0)]
        [InlineData("2", false, -1)]
        public void ProgramExitsWithTheBoardCount(String boards, bool driverOnPath, int expected)
        {
            // The cases are: two boards give exit code 2; a null value removes HPTDC_BOARDS, the
            // stub counts zero boards, and 0 is expected; a temp folder on Path leaves the driver
            // unfindable, and -1 is expected.
            SetMachine(boards, driverOnPath ? driverFolder : Path.GetTempPath());

            int exitCode = AppDomain.CurrentDomain.ExecuteAssembly(typeof(HPTDC).Assembly.Location);

            Assert.Equal(expected, exitCode);
        }

        [Fact]
        public void GetTDCInfoDescribesEachBoardAndFailsOnABadIndex()
        {
            SetMachine("2", driverFolder);
            HPTDC.HPTDCManager manager = new HPTDC.HPTDCManager(x86DriverName, x64DriverName);
            manager.Init();

            HPTDC.HPTDCInfo board0 = manager.GetTDCInfo(0);
            HPTDC.HPTDCInfo board1 = manager.GetTDCInfo(1);

            // The stub sets channelStart to index * 8 and serialNumber to 1000 + index, so board 1
            // gives 8 and 1001.
            Assert.Equal(new object[] { 0, 0, 1000, 0.025 }, new object[] { board0.index, board0.channelStart, board0.serialNumber, board0.resolution });
            Assert.Equal(new object[] { 1, 8, 1001, 0.025 }, new object[] { board1.index, board1.channelStart, board1.serialNumber, board1.resolution });
            // Index 2 equals the board count. xUnit's Throws wants exactly Exception, not the
            // stub's ArgumentOutOfRangeException.
            Exception e = Assert.Throws<Exception>(() => manager.GetTDCInfo(2));
            Assert.Equal("GetTDCInfo in HPTDCManager failed", e.Message);
        }

        [Fact]
        public void OtherArchitecturesTakeTheX86Driver()
        {
            SetMachine("1", driverFolder, "x86");
            // The x64 name points to no file, so this only passes if x86 takes the x86 driver:
            // 3.9.5 packs to 0x395, which is 917.
            Assert.Equal(917, new HPTDC.HPTDCManager(x86DriverName, "missing_x64.dll").GetDriverVersion());

            SetMachine("1", driverFolder, "AMD64");
            Exception e = Assert.Throws<Exception>(() => new HPTDC.HPTDCManager(x86DriverName, "missing_x64.dll"));
            Assert.Equal("HPTDCDLL not found", e.Message);
        }
    }
}
