/*
 * Tests that Logger writes information and error entries, including inner exceptions, to Log.txt
 * in a redirected folder and that clearing empties it, and that FileHasher gives the same hex text
 * for bytes and for a stream.
 */
using System;
using System.IO;
using System.Text;
using Data.Standard.Services;
using Xunit;

namespace Data.Standard.Tests
{
    public class LoggerAndHasherTests
    {
        [Fact]
        public void LoggerWritesToLogTxtUntilCleared()
        {
            using (var folder = new TempFolder())
            {
                // FallbackLogFolder is static state, so it is reset in finally to keep it from
                // leaking into other tests.
                Logger.FallbackLogFolder = folder.Path;
                try
                {
                    Logger.LogInfo("first message");
                    // The inner exception is expected to be written with its own message and
                    // numbered as "Inner exception: 1".
                    Logger.LogException(new InvalidOperationException("outer", new ArgumentException("inner cause")), "while testing");

                    var log = File.ReadAllText(folder.File("Log.txt"));
                    Assert.Contains("INFORMATION at", log);
                    Assert.Contains("first message", log);
                    Assert.Contains("ERROR at", log);
                    Assert.Contains("while testing", log);
                    Assert.Contains("Message:outer", log);
                    Assert.Contains("Inner exception: 1", log);
                    Assert.Contains("Message:inner cause", log);

                    // Clearing keeps Log.txt in place but leaves it empty.
                    Logger.ClearLogFile();
                    Assert.Equal("", File.ReadAllText(folder.File("Log.txt")));
                }
                finally
                {
                    Logger.FallbackLogFolder = null;
                }
            }
        }

        [Fact]
        public void HashOfBytesAndOfStreamIsTheSha256Text()
        {
            var data = Encoding.ASCII.GetBytes("abc");
            var expected = "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD";

            Assert.Equal(expected, FileHasher.Hash(data));
            // The stream starts at position 2, yet the test expects the same hash as the full
            // bytes, so stream hashing is expected to cover the data from its start.
            Assert.Equal(expected, FileHasher.Hash(new MemoryStream(data) { Position = 2 }));
        }
    }
}
