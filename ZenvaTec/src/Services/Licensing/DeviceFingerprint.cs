using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ZenvaTec.Services.Licensing
{
/// <summary>The device facts every licence request carries: Windows' machine id, the board
/// and the system disk from the registry and Win32, the network card, and a hash of the
/// four. What can't be read stays empty; <see cref="Read"/> never throws.</summary>
public sealed class DeviceFingerprint
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(string rootPath, StringBuilder? volumeName, int volumeNameSize,
        out uint serialNumber, out uint maxComponentLength, out uint flags, StringBuilder? fileSystemName, int fileSystemNameSize);

    public string Fingerprint { get; init; } = "";
    public string Machine { get; init; } = "";
    public string Board { get; init; } = "";
    public string Disk { get; init; } = "";
    public string Mac { get; init; } = "";
    public string MachineName { get; init; } = "";
    public string Os { get; init; } = "";

    public static DeviceFingerprint Read()
    {
        var windows = OperatingSystem.IsWindows();
        var machine = windows ? Safe(() => Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string) : "";
        // Maker and model of the board, as the BIOS reports them.
        var board = windows ? Safe(() =>
        {
            const string bios = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";
            var parts = new[] { "BaseBoardManufacturer", "BaseBoardProduct", "SystemProductName" }
                .Select(n => (Registry.GetValue(bios, n, null) as string)?.Trim())
                .Where(v => !string.IsNullOrEmpty(v));
            return string.Join(" ", parts);
        }) : "";
        // The serial of the volume Windows lives on, e.g. "1A2B-3C4D".
        var disk = windows ? Safe(() =>
        {
            var root = System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
            return GetVolumeInformation(root, null, 0, out var serial, out _, out _, null, 0)
                ? $"{serial >> 16:X4}-{serial & 0xFFFF:X4}" : null;
        }) : "";
        // The first card that is up and not a loopback or tunnel, in the usual dashed form.
        var mac = Safe(() => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                        n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(n => n.GetPhysicalAddress().GetAddressBytes())
            .Where(b => b.Length == 6)
            .Select(b => string.Join("-", b.Select(x => x.ToString("X2"))))
            .FirstOrDefault());
        var fingerprint = Safe(() =>
        {
            var facts = string.Join("|", machine, board, disk, mac);
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(facts)));
        });
        return new DeviceFingerprint
        {
            Fingerprint = fingerprint,
            Machine = machine,
            Board = board,
            Disk = disk,
            Mac = mac,
            MachineName = Safe(() => Environment.MachineName),
            Os = Safe(() => RuntimeInformation.OSDescription),
        };
    }

    private static string Safe(Func<string?> read)
    {
        try
        {
            return read() ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }
}
}
