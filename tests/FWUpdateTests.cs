/*
 * Tests FWUpdate against the UpdateServer program serving .hfe files. FWUpdate picks the newest
 * build whose name matches the local file's, decodes it and checks its CRC. Names end in _CRC.hfe,
 * where the CRC is the XOR of every character of the plain hex text, computed here by Crc.
 */
using System;
using System.IO;
using pridabex;
using Xunit;

namespace Tests
{
    public class FWUpdateTests
    {
        static int Crc(string hexText)
        {
            // XOR of the character codes, so for ASCII text the result stays in 0..127.
            int crc = 0;
            foreach (char c in hexText)
                crc ^= c;
            return crc;
        }

        // A_B_VERSION_D_CRC.hfe, with the CRC of the test image
        static string Good(string build)
        {
            return build + "_" + Crc(StandIns.Hex) + ".hfe";
        }

        // the update server, with the test image under each of these names
        static System.Diagnostics.Process Serve(string server, params string[] names)
        {
            string folder = StandIns.TempFolder();
            foreach (string name in names)
                File.WriteAllText(Path.Combine(folder, name), StandIns.Encode(StandIns.Hex));
            // FWUpdate finds its server through FWUPDATE_URI, so this has to be set before an
            // FWUpdate is constructed.
            Environment.SetEnvironmentVariable("FWUPDATE_URI", server);
            return StandIns.UpdateServer(folder, server);
        }

        [Fact]
        public void DownloadsTheNewestBuildOfTheSameFirmware()
        {
            // Build 109_B differs in its last part and 110 in its first part, so 103_A is the
            // newest match for a 100_A file.
            var server = Serve("http://127.0.0.1:8097/update_test/", Good("JAL_MAIN_101_A"), Good("JAL_MAIN_103_A"), Good("JAL_MAIN_102_A"), Good("JAL_MAIN_109_B"), Good("OTHER_MAIN_110_A"));
            try
            {
                string mine = "JAL_MAIN_100_A_7.hfe";
                using (FWUpdate update = new FWUpdate())
                {
                    Assert.True(update.setNewestFile(mine));
                    Assert.Equal(Good("JAL_MAIN_103_A"), update.getFileName());
                    Assert.True(update.isNewestFile(mine));
                    Assert.Equal(StandIns.Hex, update.getNewestDecodedDataStream().ReadToEnd());
                    Assert.True(update.isCrcOk());
                }
            }
            finally
            {
                server.Kill();
                server.WaitForExit();
            }
        }

        [Fact]
        public void RefusesWhatIsNoNewerGoodBuild()
        {
            var server = Serve("http://127.0.0.1:8098/update_test/", Good("JAL_MAIN_101_A"), Good("JAL_MAIN_103_B"), "BAD_MAIN_200_A_0.hfe");
            try
            {
                using (FWUpdate update = new FWUpdate())    // no newer build of the same firmware
                {
                    // A match exists, so setNewestFile succeeds. But 101 is older than 102, and
                    // 103_B does not match, so isNewestFile is false.
                    Assert.True(update.setNewestFile("JAL_MAIN_102_A_7.hfe"));
                    Assert.False(update.isNewestFile("JAL_MAIN_102_A_7.hfe"));
                    // No file on the server shares the second name part, so nothing is selected.
                    Assert.False(update.setNewestFile("JAL_OTHER_100_A_7.hfe"));
                }
                using (FWUpdate update = new FWUpdate())    // the newest build's CRC doesn't match its data
                {
                    // The only BAD build is 200, which is newer than 100, but its name carries CRC
                    // 0 rather than the CRC of its data.
                    Assert.True(update.setNewestFile("BAD_MAIN_100_A_7.hfe"));
                    Assert.True(update.isNewestFile("BAD_MAIN_100_A_7.hfe"));
                    Assert.NotNull(update.getNewestDecodedDataStream());
                    Assert.False(update.isCrcOk());
                }
            }
            finally
            {
                server.Kill();
                server.WaitForExit();
            }

            using (FWUpdate update = new FWUpdate())        // no server
            {
                // The server was killed above, so nothing answers at FWUPDATE_URI.
                Assert.Equal(3, update.ERROR());
                Assert.False(update.setNewestFile("JAL_MAIN_100_A_7.hfe"));
            }
        }
    }
}
