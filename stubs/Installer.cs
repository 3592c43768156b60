// Stand-in for the .NET Framework 4.6.2 offline installer, a Windows program that can't run here:
// it prints the switches it was given, records 4.6.2 as installed and exits 0.
using System;
using Microsoft.Win32;

class Installer
{
    static void Main(string[] args)
    {
        Console.WriteLine("Installer stand-in: {0}", String.Join(" ", args));
        Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full", "Release", 394802);
    }
}
