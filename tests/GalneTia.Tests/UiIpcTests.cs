using Google.FlatBuffers;
using uiIPC;
using Xunit;

namespace GalneTia.Tests
{
    public class UiIpcTests
    {
        [Fact]
        public void AvMessageReadsBackFromTheEnvelope()
        {
            var builder = new FlatBufferBuilder(256);
            var av = AVmessage.CreateAVmessage(builder, builder.CreateString(@"C:\eicar.com"), builder.CreateString("EICAR-Test"),
                ScanResultType.AV_MALWARE_KNOWN, (AVRemediationStatus)2);
            MessageTable.FinishMessageTableBuffer(builder, MessageTable.CreateMessageTable(builder, messageUnion.AVmessage, av.Value));

            var table = MessageTable.GetRootAsMessageTable(builder.DataBuffer);
            Assert.Equal(messageUnion.AVmessage, table.MmessageType);
            var read = table.Mmessage<AVmessage>().Value;
            Assert.Equal(@"C:\eicar.com", read.FilePath);
            Assert.Equal("EICAR-Test", read.InfectionString);
            Assert.Equal(ScanResultType.AV_MALWARE_KNOWN, read.ScanResultTP);
            Assert.Equal((AVRemediationStatus)2, read.AVRemediationSt);
        }
    }
}
