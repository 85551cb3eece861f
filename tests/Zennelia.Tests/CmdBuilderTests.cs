/*
 * Builds request and answer frames, parses them back with AntlrParser and checks what comes out.
 * GoodFrame and TCmdBuilder.CreateCmd make the input frames. The tests then check header fields,
 * parameter order and numbering, the trailing CRC, and the exact single error text for broken
 * frames. One test also shows that a parser's error state does not carry over from one ParseNew
 * call to the next.
 */
using System;
using System.Globalization;
using System.Linq;
using Xunit;
using Zennelia.CmdBuilder;

namespace Zennelia.Tests
{
    public class CmdBuilderTests
    {
        /// <summary>
        /// Three parameters with the same first two values; the first two also share their third
        /// and fourth values, so the test below expects their ProtocolPlace to run 0 then 1, while
        /// the third starts again at 0.
        /// </summary>
        private static string GoodFrame()
        {
            var message = new Message
            {
                Header = new Header("TM_DPGSM", 42, 3, new DateTime(2026, 12, 3, 14, 5, 6), "GetData", "OK")
            };
            message.AddParameter(1, 2, 3, 4, "a");
            message.AddParameter(1, 2, 3, 4, "b");
            message.AddParameter(1, 2, 5, 6, "c");
            return message.ToString();
        }

        [Fact]
        public void WrittenMessageParsesBackOnAMachineWithAnotherCulture()
        {
            // The culture is switched and then restored in finally, so a failing assert cannot
            // leave other tests running under en-US.
            var saved = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
            try
            {
                var frame = GoodFrame();
                var parser = new AntlrParser();

                var message = parser.ParseNew(frame);

                Assert.False(parser.HasError);
                Assert.Equal("TM_DPGSM", message.Header.Password);
                // The header was built with 42 and 3, and the test expects them to read back
                // together as Id 4203.
                Assert.Equal(4203, message.Header.Id);
                Assert.Equal(new DateTime(2026, 12, 3, 14, 5, 6), message.Header.DateStamp);
                Assert.Equal("GetData", message.Header.Cmd);
                Assert.Equal("OK", message.Header.Indication);
                Assert.Equal(new[] { "3.4.a.0", "3.4.b.1", "5.6.c.0" },
                    message.Parameters.Select(p => $"{p.PType}.{p.PName}.{p.Value}.{p.ProtocolPlace}"));
                Assert.All(message.Parameters, p => Assert.Equal("1.2", $"{p.EType}.{p.EName}"));
                // The four hex CRC digits stand six characters from the end of the frame, just
                // before its last two characters.
                Assert.Equal(Crc16.Parse(frame.Substring(frame.Length - 6, 4)), message.Crc);

                // A trailing line end must not count as part of the frame or change its CRC.
                var withTail = parser.ParseNew(frame + "\r\n");

                Assert.False(parser.HasError);
                Assert.Equal(message.Crc, withTail.Crc);
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }

        [Fact]
        public void SetCfgRequestFromCreateCmdParsesBack()
        {
            var param = ">>,0,0,\r\n>,111,1,12,\r\n>,109,1,2,\r\n>,110,1,2,\r\n";
            var request = TCmdBuilder.CreateCmd(Token.Stx, Token.Etx, "TM_DPGSM", "999999911", "SetCfg", param, true, true, false);
            var parser = new AntlrParser();

            var message = parser.ParseNew(request);

            Assert.False(parser.HasError);
            Assert.Equal("TM_DPGSM", message.Header.Password);
            Assert.Equal(999999911, message.Header.Id);
            Assert.Equal("SetCfg", message.Header.Cmd);
            // Each ">" line gives PType, PName and Value, so ">,111,1,12," yields 111=12; the ">>"
            // line opens the section and gives no parameter.
            Assert.Equal(new[] { "111=12", "109=2", "110=2" }, message.Parameters.Select(p => $"{p.PType}={p.Value}"));
        }

        [Fact]
        public void WrongChecksumIsReportedAndDoesNotMarkTheNextFrame()
        {
            var good = GoodFrame();
            var crc = good.Substring(good.Length - 6, 4);
            // The CRC is replaced by "0000", or by "0001" when it already was "0000", so the new
            // checksum never matches the real one.
            var bad = good.Substring(0, good.Length - 6) + (crc == "0000" ? "0001" : "0000") + good.Substring(good.Length - 2);
            var parser = new AntlrParser();

            var broken = parser.ParseNew(bad);

            Assert.True(parser.HasError);
            Assert.Equal(new[] { "Ошибка CRC!" }, parser.Errors);
            Assert.Null(broken.Header);

            // The same parser instance is reused to show that the CRC error from the last call has
            // been cleared.
            var message = parser.ParseNew(good);

            Assert.False(parser.HasError);
            Assert.Equal("GetData", message.Header.Cmd);
        }

        [Fact]
        public void ABrokenSectionStopsTheParseButKeepsTheParametersBeforeIt()
        {
            // The second ">>" line has "x" where a number is expected, so parsing stops there and
            // ">,5,2,12," is never read.
            var param = ">>,1,1,\r\n>,5,1,53.2,\r\n>>,x,1,\r\n>,5,2,12,\r\n";
            var frame = TCmdBuilder.CreateCmd(Token.Stx, Token.Etx, "TM_DPGSM", "005201400", "SelfTest", param, true, true, true);
            var parser = new AntlrParser();

            var message = parser.ParseNew(frame);

            Assert.True(parser.HasError);
            Assert.Equal("SelfTest", message.Header.Cmd);
            Assert.Equal(new[] { "5.1=53.2" }, message.Parameters.Select(p => $"{p.PType}.{p.PName}={p.Value}"));
        }

        [Theory]
        [InlineData("\u0002,TM_DPGSM,000004203,03.12.2026,\u0003", "Длина сообщения слишком мала!")]
        [InlineData("TM_DPGSM,000004203,03.12.2026,14:05:06,GetData,OK,>>,0ABC,", "Неверный формат сообщения (stx|etx)!")]
        public void FramesWithoutTheLayoutAreRejected(string frame, string error)
        {
            var parser = new AntlrParser();

            var message = parser.ParseNew(frame);

            Assert.True(parser.HasError);
            Assert.Equal(new[] { error }, parser.Errors);
            Assert.Null(message.Header);
        }

        [Theory]
        [InlineData("12345")]
        [InlineData("12G4")]
        public void Crc16ParseRejectsTextThatIsNotFourHexDigits(string text)
        {
            Assert.Throws<ArgumentException>(() => Crc16.Parse(text));
        }
    }
}
