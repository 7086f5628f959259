// Stand-in for the agent, the owner of the tray's command events and of its exit signal. Mono
// keeps named events within one process, so it runs GalneTia.exe in its own process: in an
// AppDomain based on the exe's folder, on an STA thread. It prints each command the tray sets and
// reads its own commands from standard input:
//   set <name> <value>   sets a value under HKLM\SOFTWARE\Lanviro\ActiveProbe (a number as a DWORD)
//   delete <name>        deletes that value
//   exit                 sets the exit signal, which ends the tray and this process
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;

static class Agent
{
    const string AgentKey = @"SOFTWARE\Lanviro\ActiveProbe";
    const string ExitSignal = @"Global\CrEpUI-ExitSignal";

    static readonly string[][] CommandEvents =
    {
        new[] { @"Global\CSAVUPDATE", "update requested" },
        new[] { @"Global\Q012322797115795555125216774921175922269170481172427897616759", "quick scan requested" },
        new[] { @"Global\F449285989592194274913292603043841856517619665491258027484738", "full scan requested" },
        new[] { @"Global\S300843823894708074621360348894237684159898595022903417875258", "stop scan requested" }
    };

    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Agent.exe <path of GalneTia.exe>");
            return 2;
        }

        foreach (var command in CommandEvents)
        {
            var commandEvent = new EventWaitHandle(false, EventResetMode.AutoReset, command[0]);
            var message = command[1];
            new Thread(() =>
            {
                while (commandEvent.WaitOne())
                {
                    Console.WriteLine("agent: " + message);
                }
            }) { IsBackground = true }.Start();
        }

        // The agent's key exists before the tray starts: the tray watches its values.
        Registry.LocalMachine.CreateSubKey(AgentKey).Close();

        var exe = Path.GetFullPath(args[0]);
        var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(exe), ConfigurationFile = exe + ".config" };
        var trayDomain = AppDomain.CreateDomain("GalneTia", null, setup);
        var tray = new Thread(() => trayDomain.ExecuteAssembly(exe));
        tray.SetApartmentState(ApartmentState.STA);
        tray.Start();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if ((words.Length == 3 && words[0] == "set") || (words.Length == 2 && words[0] == "delete"))
            {
                // Mono keeps registry keys in memory per AppDomain: written in the tray's own domain, a
                // value reaches the tray's watchers at once.
                trayDomain.SetData("command", words);
                trayDomain.DoCallBack(ApplyRegistryCommand);
            }
            else if (words.Length == 1 && words[0] == "exit")
            {
                break;
            }
            else if (words.Length > 0)
            {
                Console.Error.WriteLine("agent: unknown command: " + line);
            }
        }

        new EventWaitHandle(false, EventResetMode.ManualReset, ExitSignal).Set();
        tray.Join();
        return 0;
    }

    static void ApplyRegistryCommand()
    {
        var words = (string[])AppDomain.CurrentDomain.GetData("command");
        using (var key = Registry.LocalMachine.CreateSubKey(AgentKey))
        {
            int number;
            if (words[0] == "delete")
            {
                key.DeleteValue(words[1], false);
            }
            else if (int.TryParse(words[2], out number))
            {
                key.SetValue(words[1], number, RegistryValueKind.DWord);
            }
            else
            {
                key.SetValue(words[1], words[2]);
            }
        }
    }
}
