/*
 * Builds a FlatBuffers message from four command-line arguments, wraps it in the MessageTable
 * envelope, then reads every field back and prints it. The envelope must be finished before
 * SizedByteArray takes the written bytes. Reading goes through GetRootAsMessageTable and then the
 * union accessor, typed to the kind stored in the type field.
 */
using System;
using Google.FlatBuffers;
using uiIPC;

// Builds an agent message the way the agent sends it, an AVmessage inside the MessageTable
// envelope, then reads the envelope back.
static class Program
{
    static int Main(string[] args)
    {
        // Exactly four arguments are required; any other count prints usage and exits with code 2,
        // leaving 0 for success.
        if (args.Length != 4)
        {
            Console.Error.WriteLine("usage: uiIPC.Example.exe <file path> <infection string> <scan result> <remediation status>");
            return 2;
        }

        // Enum.Parse accepts a member name or a number, and text that is neither throws instead of
        // printing usage.
        var scanResult = (ScanResultType)Enum.Parse(typeof(ScanResultType), args[2]);
        var remediationStatus = (AVRemediationStatus)Enum.Parse(typeof(AVRemediationStatus), args[3]);

        var builder = new FlatBufferBuilder(256);
        var message = AVmessage.CreateAVmessage(builder, builder.CreateString(args[0]), builder.CreateString(args[1]), scanResult, remediationStatus);
        MessageTable.FinishMessageTableBuffer(builder, MessageTable.CreateMessageTable(builder, messageUnion.AVmessage, message.Value));
        byte[] buffer = builder.SizedByteArray();
        Console.WriteLine("buffer: {0} bytes", buffer.Length);

        var envelope = MessageTable.GetRootAsMessageTable(new ByteBuffer(buffer));
        Console.WriteLine("message type: {0}", envelope.MmessageType);
        AVmessage av = envelope.Mmessage<AVmessage>().Value;
        Console.WriteLine("file path: {0}", av.FilePath);
        Console.WriteLine("infection: {0}", av.InfectionString);
        Console.WriteLine("scan result: {0}", av.ScanResultTP);
        Console.WriteLine("remediation status: {0}", av.AVRemediationSt);
        return 0;
    }
}
