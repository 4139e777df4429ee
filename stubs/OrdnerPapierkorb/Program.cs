// Stand-in for OrdnerPapierkorb.exe, the real program that the launcher unpacks and starts; that
// program is not part of this project. It only prints what the launcher hands it and exits.
using System;
using System.IO;

internal static class OrdnerPapierkorb
{
    static void Main()
    {
        Console.WriteLine("OrdnerPapierkorb: " + Directory.GetCurrentDirectory() + " LOCALAPPDATA=" + Environment.GetEnvironmentVariable("LOCALAPPDATA"));
    }
}
