/*
 * Tests small engine pieces with no window: HostConfig parsing and its defaults, PoemStack timing,
 * AES string encryption, and command-line argument lookup.
 */
using System;
using System.Security.Cryptography;

using Telrerex.Engine.Components;
using Telrerex.Engine.Server;
using Telrerex.Engine.Variables;
using Xunit;

namespace Telrerex.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void ServerConfigGivesItsValuesAndKeepsDefaultsForAbsentOrBadKeys()
        {
            string file = System.IO.Path.GetTempFileName();
            // Lines that test parsing: an uppercase key, an out-of-range rate, a fractional score,
            // a non-numeric slot count, and no rcon line at all.
            System.IO.File.WriteAllLines(file, new[] { "server_name = My Server", "SERVER_PORT = 27105", "rate_world = 1000", "tdm_score_limit = 12.5", "server_slots = many", "killcam = False" });

            HostConfig config = new HostConfig(file);
            System.IO.File.Delete(file);

            Assert.Equal("My Server", config.serverName);
            Assert.Equal(27105, config.serverPort);
            // 1000 is not kept: 240 is expected instead. The bad slot count falls back to 16, and
            // the missing rcon to an empty string.
            Assert.Equal(240f, config.rateWorld);
            Assert.Equal(12.5f, config.tdmScoreLimit);
            Assert.Equal(16, config.serverSlots);
            Assert.False(config.optionKillcam);
            Assert.Equal("", config.serverRcon);
        }

        [Fact]
        public void TimedPoemStopsAndIsRemovedOnceAfterItsDuration()
        {
            PoemStack stack = new PoemStack();
            Poem poem = new Poem(true, 1f, false);
            int stopped = 0, removed = 0;
            poem.OnStopped = p => stopped++;
            poem.OnRemoved += p => removed++;
            stack.Add(poem, true);

            stack.Update(0.6f);
            Assert.Equal(0, stopped);
            Assert.Equal(0.6f, poem.TimeProgress, 3);

            // After 1.8 seconds in total the 1-second poem has passed its duration. Its stop and
            // removal callbacks must each have fired exactly once.
            stack.Update(0.6f);
            stack.Update(0.6f);
            Assert.Equal(1, stopped);
            Assert.Equal(1, removed);
        }

        [Fact]
        public void EncryptedTextDecryptsWithTheSharedKeyOnly()
        {
            string cipher = Crypto.EncryptStringAES("<world><name>tiny</name></world>", "MAP_ENCRYPTION_KEY");

            Assert.Equal("<world><name>tiny</name></world>", Crypto.DecryptStringAES(cipher, "MAP_ENCRYPTION_KEY"));
            // Decrypting with a different key must throw, not return garbage text.
            Assert.Throws<CryptographicException>(() => Crypto.DecryptStringAES(cipher, "another key"));
        }

        [Fact]
        public void CommandArgumentsGivesValuesByNameAndNullWhenAbsent()
        {
            CommandArguments args = new CommandArguments(new[] { "-path", "data", "-ip", "127.0.0.1", "-port", "27101" });

            // Names are looked up without their leading dash. An absent name gives null.
            Assert.Equal("data", args["path"]);
            Assert.Equal("127.0.0.1", args["ip"]);
            Assert.Equal("27101", args["port"]);
            Assert.Null(args["pass"]);
            Assert.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), Constants.CurrentPath(args));
        }
    }
}
