using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using PhoneLink.Core;

namespace MicDock.Host.Services;

/// <summary>How an install ended; <see cref="Detail"/> says why when it did not work.</summary>
public sealed record CableInstallResult(CableInstallOutcome Outcome, string? Detail = null);

/// <summary>
/// Installs VB-Cable, the free virtual cable, with the vendor's own pack: download it from
/// VB-Audio, check that the setup program carries a valid Authenticode signature, run it
/// elevated (the user clicks through it), then wait for the cable to show up.
/// </summary>
public static class CableInstaller
{
    private const string PackUrl = "https://download.vb-audio.com/Download_CABLE/VBCABLE_Driver_Pack45.zip";
    /// <summary>Setup can take the user a while; the driver then needs a moment to appear.</summary>
    private static readonly TimeSpan SetupLimit = TimeSpan.FromMinutes(15), DeviceLimit = TimeSpan.FromSeconds(30);

    /// <param name="stage">"downloading", then "running" while the setup program is open.</param>
    public static async Task<CableInstallResult> DownloadAndRunOfficialInstallerAsync(Action<string> stage)
    {
        if (!OperatingSystem.IsWindows()) return new(CableInstallOutcome.LaunchFailed, "VB-Cable is for Windows");
        if (await Task.Run(() => SoundDevices.Choose("").HasVirtualMic)) return new(CableInstallOutcome.AlreadyPresent);

        var dir = Path.Combine(Path.GetTempPath(), "MicDock-VBCABLE-" + Guid.NewGuid().ToString("N"));
        try
        {
            stage("downloading");
            // The pack holds one setup program per processor.
            var setupName = RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => "VBCABLE_Setup_x64.exe",
                Architecture.X86 => "VBCABLE_Setup.exe",
                _ => "VBCABLE_Setup*ARM64*.exe",
            };
            string? setup;
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                var zip = await http.GetByteArrayAsync(PackUrl);
                await Task.Run(() => ZipFile.ExtractToDirectory(new MemoryStream(zip), dir));
                setup = Directory.EnumerateFiles(dir, setupName, SearchOption.AllDirectories).FirstOrDefault();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException)
            {
                PhoneLinkLog.Error("cable download", ex);
                return new(CableInstallOutcome.DownloadFailed, ex.Message);
            }
            if (setup is null) return new(CableInstallOutcome.DownloadFailed, $"{setupName} is not in the pack");
            // Off the UI thread: the revocation check may go to the network.
            if (!await Task.Run(() => IsSignatureValid(setup))) return new(CableInstallOutcome.HashMismatch, $"{setupName} has no valid signature");

            Process? proc;
            try
            {
                proc = Process.Start(new ProcessStartInfo(setup)
                {
                    UseShellExecute = true, Verb = "runas", WorkingDirectory = Path.GetDirectoryName(setup),
                });
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)   // ERROR_CANCELLED: the UAC prompt was declined
            {
                return new(CableInstallOutcome.CancelledByUser);
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                PhoneLinkLog.Error("cable setup", ex);
                return new(CableInstallOutcome.LaunchFailed, ex.Message);
            }
            if (proc is null) return new(CableInstallOutcome.LaunchFailed);

            stage("running");
            using (proc)
            using (var cts = new CancellationTokenSource(SetupLimit))
            {
                try { await proc.WaitForExitAsync(cts.Token); }
                catch (OperationCanceledException) { return new(CableInstallOutcome.TimedOutWaitingForDevice, "the setup window is still open"); }
            }

            // The setup has closed (whether the user installed or not); the new endpoints take a
            // few seconds to register.
            for (var waited = TimeSpan.Zero; waited < DeviceLimit; waited += TimeSpan.FromSeconds(1))
            {
                if (await Task.Run(() => SoundDevices.Choose("").Route == MicRoute.VbCable))
                {
                    PhoneLinkLog.Info("VB-Cable installed");
                    return new(CableInstallOutcome.Installed);
                }
                await Task.Delay(1000);
            }
            return new(CableInstallOutcome.TimedOutWaitingForDevice, "VB-Cable did not appear; Windows may need a restart");
        }
        finally
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    // ------------------------------------------------------------ Authenticode

    /// <summary>WinVerifyTrust with the Authenticode policy: true only for a file signed by a
    /// certificate that chains to a trusted root and has not been altered since.</summary>
    private static bool IsSignatureValid(string path)
    {
        var file = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path };
        var pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(file, pFile, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,            // WTD_UI_NONE
                fdwRevocationChecks = 1,   // WTD_REVOKE_WHOLECHAIN
                dwUnionChoice = 1,         // WTD_CHOICE_FILE
                pFile = pFile,
            };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");   // WINTRUST_ACTION_GENERIC_VERIFY_V2
            var rc = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            if (rc != 0) PhoneLinkLog.Warn($"WinVerifyTrust {Path.GetFileName(path)}: 0x{rc:X8}");
            return rc == 0;
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(pFile);
            Marshal.FreeHGlobal(pFile);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);
}
