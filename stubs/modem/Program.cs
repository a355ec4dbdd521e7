// Stand-in for the module's USB faces, which Linux cannot have here:
//   modem serial          opens a pseudo-terminal as the module's serial AT port, lists it in
//                         HARDWARE\DEVICEMAP\SERIALCOMM of the stand-in registry (FDTW_REGISTRY) and
//                         answers AT lines through Modem.At until stopped, silent in fastboot mode;
//   modem fastboot ARGS   the fastboot program (stubs/fastboot.exe runs this).
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Stubs;

public static class Program
{
    [DllImport("libc", SetLastError = true)]
    private static extern int posix_openpt(int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int grantpt(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int unlockpt(int fd);

    [DllImport("libc")]
    private static extern IntPtr ptsname(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags);

    [DllImport("libc")]
    private static extern int tcgetattr(int fd, byte[] termios);

    [DllImport("libc")]
    private static extern void cfmakeraw(byte[] termios);

    [DllImport("libc")]
    private static extern int tcsetattr(int fd, int when, byte[] termios);

    private const int O_RDWR = 2;
    private const int O_NOCTTY = 0x100;

    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "fastboot")
        {
            return Modem.Fastboot(args[1..], Console.Out, Console.Error);
        }
        if (args.Length == 1 && args[0] == "serial")
        {
            return Serial();
        }
        Console.Error.WriteLine("usage: modem serial | modem fastboot ARGS");
        return 2;
    }

    private static int Serial()
    {
        int master = posix_openpt(O_RDWR | O_NOCTTY);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
        {
            Console.Error.WriteLine("modem: no pseudo-terminal");
            return 1;
        }
        string name = Marshal.PtrToStringAnsi(ptsname(master));
        // Holding the port open keeps the master readable between the tool's sessions, and raw
        // mode stops the terminal from echoing the replies back as commands.
        int port = open(name, O_RDWR | O_NOCTTY);
        byte[] termios = new byte[256];
        tcgetattr(port, termios);
        cfmakeraw(termios);
        tcsetattr(port, 0, termios);

        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM").SetValue(@"\Device\modem0", name);
        Console.WriteLine(name);

        using (FileStream stream = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 1))
        {
            StringBuilder line = new StringBuilder();
            byte[] buffer = new byte[256];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                foreach (char c in Encoding.ASCII.GetString(buffer, 0, count))
                {
                    if (c != '\r' && c != '\n')
                    {
                        line.Append(c);
                        continue;
                    }
                    string command = line.ToString().Trim();
                    line.Clear();
                    string reply = command.Length == 0 || Modem.Get("mode") == "fastboot" ? null : Modem.At(command);
                    if (reply != null)
                    {
                        byte[] data = Encoding.ASCII.GetBytes(reply);
                        stream.Write(data, 0, data.Length);
                        stream.Flush();
                    }
                }
            }
        }
        return 0;
    }
}
