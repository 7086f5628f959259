/*
 * Builds FlatBuffers messages inside the MessageTable envelope and reads them back. The tests
 * check the union tag, each field, the default for a field that is not passed, and an envelope
 * with no message. Envelope finishes the buffer with the root table before reading, since a buffer
 * must be finished before GetRootAsMessageTable can find its root.
 */
using Google.FlatBuffers;
using uiIPC;
using Xunit;

namespace GalneTia.Tests
{
    public class UiIpcTests
    {
        static MessageTable Envelope(FlatBufferBuilder builder, messageUnion type, int message)
        {
            MessageTable.FinishMessageTableBuffer(builder, MessageTable.CreateMessageTable(builder, type, message));
            // The read goes through builder.DataBuffer, whose position is where the finished data
            // starts.
            return MessageTable.GetRootAsMessageTable(builder.DataBuffer);
        }

        [Fact]
        public void AvMessageReadsBackFromTheEnvelope()
        {
            var builder = new FlatBufferBuilder(256);
            // The strings are created before CreateAVmessage opens its table, since FlatBuffers
            // cannot build a string inside an open table.
            var av = AVmessage.CreateAVmessage(builder, builder.CreateString(@"C:\eicar.com"), builder.CreateString("EICAR-Test"),
                ScanResultType.AV_MALWARE_KNOWN, (AVRemediationStatus)2);

            var table = Envelope(builder, messageUnion.AVmessage, av.Value);

            Assert.Equal(messageUnion.AVmessage, table.MmessageType);
            var read = table.Mmessage<AVmessage>().Value;
            Assert.Equal(@"C:\eicar.com", read.FilePath);
            Assert.Equal("EICAR-Test", read.InfectionString);
            Assert.Equal(ScanResultType.AV_MALWARE_KNOWN, read.ScanResultTP);
            // (AVRemediationStatus)2 has no named member, yet it still reads back as the same
            // number.
            Assert.Equal((AVRemediationStatus)2, read.AVRemediationSt);
        }

        [Fact]
        public void ExploitMessageReadsBackWithItsDefaults()
        {
            var builder = new FlatBufferBuilder(256);
            // No remediation status is passed, and it reads back as AER_UNKNOWN.
            var ae = AEmessage.CreateAEmessage(builder, ExploitType.HEAPSPRAY, builder.CreateString("winword.exe"));

            var table = Envelope(builder, messageUnion.AEmessage, ae.Value);

            Assert.Equal(messageUnion.AEmessage, table.MmessageType);
            var read = table.Mmessage<AEmessage>().Value;
            Assert.Equal(ExploitType.HEAPSPRAY, read.ExploitType);
            Assert.Equal("winword.exe", read.ProcessName);
            Assert.Equal(AERemediationStatus.AER_UNKNOWN, read.RemediationStatus);
        }

        [Fact]
        public void EmptyEnvelopeHasNoMessage()
        {
            // Tag NONE with offset 0 leaves the union empty, so Mmessage returns null whichever
            // table type is asked for.
            var table = Envelope(new FlatBufferBuilder(64), messageUnion.NONE, 0);

            Assert.Equal(messageUnion.NONE, table.MmessageType);
            Assert.Null(table.Mmessage<SAmessage>());
        }
    }
}
