/*
 * Checks the local-port calculation and the resend filter built from its settings CSV. The
 * assembly attribute runs every test one at a time, which the CSV test needs because it deletes
 * and rewrites a shared settings file.
 */
using Ixvotor.Core.Common;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvotor.Core.Communicate.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// 5000+3 gives 5003. 65535+1 leaves the port range and gives 0. Port 0 stays 0. 70000 is
        /// out of range, so the result is 0 even though 70000-10000 would fit.
        /// </summary>
        [Theory]
        [InlineData(5000, 3, 5003)]
        [InlineData(65535, 1, 0)]
        [InlineData(0, 3, 0)]
        [InlineData(70000, -10000, 0)]
        public void CalcLocalPortStaysInPortRange(int port, int offset, int expected)
        {
            Assert.Equal(expected, CommunicateConfig.CalcLocalPort(port, offset));
        }

        [Fact]
        public void ResendFilterFollowsTheCsv()
        {
            var csv = Path.Combine(ApplicationDataPath.Settings, "NeedResendCommmands.csv");
            // With no file present the filter writes a default one, and that default lists 0E 03.
            File.Delete(csv);
            try
            {
                var filter = new CommandResendFilter();
                Assert.Contains("0E 03", File.ReadAllLines(csv));
                Assert.False(filter.CanSkip(new byte[] { 0x0E, 0x03, 0x00 }));
                Assert.True(filter.CanSkip(new byte[] { 0x01, 0x02 }));
                // A command matches an entry only if it starts with all of the entry's bytes, so a
                // lone 0E can be skipped.
                Assert.True(filter.CanSkip(new byte[] { 0x0E }));

                // The unreadable "zz" line must not stop the other lines from loading. 0E 03 alone
                // is shorter than the 0E 03 00 entry, so it can be skipped.
                File.WriteAllLines(csv, new[] { "01 02", "zz", "0E 03 00" });
                filter = new CommandResendFilter();
                Assert.False(filter.CanSkip(new byte[] { 0x01, 0x02 }));
                Assert.True(filter.CanSkip(new byte[] { 0x0E, 0x03 }));
            }
            finally
            {
                File.Delete(csv);
            }
        }
    }
}
