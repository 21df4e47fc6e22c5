/*
 * Pins down how HelvarMessage builds outgoing HelvarNet text, parses router replies, errors,
 * commands and continuation lines, and reads answer lists, router addresses, percentages and
 * device type codes. Each test checks pure static helpers, so no router or network is needed.
 */
using System.Collections.Generic;
using SOLNOTEC.Device.Helvar;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class HelvarMessageTests
    {
        [Fact]
        public void OutwardMessagesAreHelvarNet()
        {
            Assert.Equal("V:1,C:108", HelvarMessage.query(108));
            Assert.Equal("V:1,C:152,@1.1.1.1", HelvarMessage.query(152, "@1.1.1.1"));
            // A level of 140 is clamped to 100 and a 1234 fade becomes F:123, rounded from 123.4.
            Assert.Equal("V:1,C:14,L:100,F:123,@1.1.1.1", HelvarMessage.setLevel("1.1.1.1", 140, 1234));
            // Negative level and fade are both clamped to 0.
            Assert.Equal("V:1,C:14,L:0,F:0,@1.1.1.1", HelvarMessage.setLevel("1.1.1.1", -5, -1));
            // A huge input caps at fadeMax instead of overflowing.
            Assert.Equal(HelvarMessage.fadeMax, HelvarMessage.fadeUnits(long.MaxValue / 2));
            // Rounding to nearest: 5 gives 1 and 4 gives 0, matching 1234 giving 123.
            Assert.Equal(1, HelvarMessage.fadeUnits(5));
            Assert.Equal(0, HelvarMessage.fadeUnits(4));
        }

        [Fact]
        public void RepliesErrorsAndPartsAreParsed()
        {
            // The leading character picks the kind: '?' reply, '!' error, '>' command. Text after
            // '=' becomes Answer, and the part after '@' becomes Address without the '@'.
            HelvarMessage reply = HelvarMessage.parse("?V:1,C:152,@1.1.1.1=75.4", false);
            Assert.True(reply.isReply && !reply.isError && !reply.isCommand);
            Assert.Equal(152, reply.Command);
            Assert.Equal("1.1.1.1", reply.Address);
            Assert.Equal("75.4", reply.Answer);

            Assert.True(HelvarMessage.parse("!V:1,C:164,G:9=1", false).isError);

            // The second argument marks a reply whose answer continues on later lines, so it is
            // partial but not a continuation itself.
            HelvarMessage first = HelvarMessage.parse("?V:1,C:100,@1.1.1=1@1,1793@2", true);
            Assert.True(first.isPartial && !first.isMore);
            // A continuation line has no prefix and is accepted only when the third argument says
            // more is expected. Without it, the same text parses to null, as does blank input.
            HelvarMessage more = HelvarMessage.parse("264@3", false, true);
            Assert.True(more.isReply && more.isMore && !more.isPartial);
            Assert.Equal("264@3", more.Answer);
            Assert.Null(HelvarMessage.parse("264@3", false));
            Assert.Null(HelvarMessage.parse("  ", false));

            HelvarMessage command = HelvarMessage.parse(">V:1,C:13,g:2,L:50,F:10", false);
            Assert.True(command.isCommand);
            // Keys match regardless of case, so "g:2" is read by number("G"). An absent key
            // returns the given default.
            Assert.Equal(new[] { 13, 2, 50, 10, -1 }, new[] { command.Command, command.number("G"), command.number("L"), command.number("F"), command.number("S", -1) });
        }

        [Fact]
        public void AnswersAreReadAsDevicesRoutersAndLevels()
        {
            // Entries are trimmed and any entry missing a number on either side of '@' or holding
            // a non-number is skipped, so five entries yield two pairs.
            Assert.Equal(new List<KeyValuePair<int, long>> { new KeyValuePair<int, long>(1, 1), new KeyValuePair<int, long>(2, 1793) }, HelvarMessage.devices("1@1, 1793@2,x@3,4@,@5"));
            // Items are trimmed, empty ones are dropped, and null gives an empty list.
            Assert.Equal(new[] { "a", "b" }, HelvarMessage.items(" a,,b "));
            Assert.Empty(HelvarMessage.items(null));

            // The last two octets of a four-part address are the cluster and router. A missing
            // part, router 0 or cluster 254 is refused.
            Assert.True(HelvarMessage.router("@127.0.3.4", out int cluster, out int router));
            Assert.Equal(new[] { 3, 4 }, new[] { cluster, router });
            Assert.False(HelvarMessage.router("127.0.3", out cluster, out router));
            Assert.False(HelvarMessage.router("127.0.3.0", out cluster, out router));
            Assert.False(HelvarMessage.router("127.0.254.1", out cluster, out router));

            // The text is trimmed and rounded, so 45.6 gives 46. Values above 100 clamp to 100 and
            // non-numbers fail.
            Assert.True(HelvarMessage.percent(" 45.6 ", out int level));
            Assert.Equal(46, level);
            Assert.True(HelvarMessage.percent("150", out level));
            Assert.Equal(100, level);
            Assert.False(HelvarMessage.percent("on", out level));
        }

        [Fact]
        public void TypeCodesTellRelaysAndInputs()
        {
            Assert.True(HelvarMessage.isRelay(1793));
            Assert.False(HelvarMessage.isRelay(1));
            Assert.False(HelvarMessage.isRelay(0x0702));
            Assert.True(HelvarMessage.isInput(264));
            Assert.False(HelvarMessage.isInput(1));
            Assert.Equal("DALI", HelvarMessage.protocolName(1793));
            Assert.Equal("DMX", HelvarMessage.protocolName(264));
            Assert.Equal("Unknown", HelvarMessage.protocolName(0x10));
        }
    }
}
