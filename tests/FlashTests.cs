/*
 * Runs the built IxriVex.exe as a child process against the Ols of stubs/Ols.cs and checks its
 * console text, exit code and the flash files the stub writes back. Each test builds its inputs in
 * a fresh temporary folder: Image writes ec.bin, Part writes a flash part file whose size and fill
 * set up the simulated chip, and environment settings pick JEDEC IDs and the SSID. Run starts the
 * process in that folder, collects both output streams and records the exit code for the
 * assertions that follow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Runs IxriVex.exe under mono in a temporary folder, on the WinRing0/EC stand-in of stubs/.
public class FlashTests : IDisposable
{
    /// <summary>
    /// Climbs four levels from the test output folder and reuses the name of that folder's parent,
    /// so the executable is taken from the same build configuration, under net48.
    /// </summary>
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48/IxriVex.exe"));
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("ixrivex").FullName;
    /// <summary>
    /// The first entry is the program started and the rest go before the arguments; the elevation
    /// test replaces it to run as another user.
    /// </summary>
    string[] launcher = { "mono", Exe };
    int exitCode;

    /// <summary>
    /// Deletes the folder with everything the stub and the utility left in it.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    string PathOf(string name) => Path.Combine(dir, name);

    // env: "NAME=value NAME=value"
    string Run(string env, params string[] args)
    {
        var info = new ProcessStartInfo(launcher[0]) { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in launcher.Skip(1).Concat(args)) info.ArgumentList.Add(arg);
        // Pairs are split on spaces and on '=', so values can hold neither.
        foreach (string pair in env.Split(' ', StringSplitOptions.RemoveEmptyEntries)) info.Environment[pair.Split('=')[0]] = pair.Split('=')[1];
        using var process = Process.Start(info);
        // Closing input makes any wait for a key end at once instead of hanging the test.
        process.StandardInput.Close();
        // Standard error is read asynchronously while standard output is read to its end, so
        // neither pipe can fill and block the child; stub messages on standard error come after
        // the regular output.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        exitCode = process.ExitCode;
        return output;
    }

    // An image of random bytes with its version "ab.cd" at 0x9B, 0x9C, 0x9E, 0x9F, written as ec.bin.
    byte[] Image(int size, string version = "1311")
    {
        var image = new byte[size];
        // Seeding with the size makes every image of one size the same bytes.
        new Random(size).NextBytes(image);
        (image[0x9B], image[0x9C], image[0x9E], image[0x9F]) = ((byte)version[0], (byte)version[1], (byte)version[2], (byte)version[3]);
        File.WriteAllBytes(PathOf("ec.bin"), image);
        return image;
    }

    /// <summary>
    /// Writes a part file of the given size and fill; 0xFF is erased, and the file size alone sets
    /// the chip size the stub reports.
    /// </summary>
    byte[] Part(string name, int size, byte fill = 0xFF)
    {
        byte[] data = Enumerable.Repeat(fill, size).ToArray();
        File.WriteAllBytes(PathOf(name), data);
        return data;
    }

    [Fact]
    public void NoArgumentsShowsHeaderEcVersionAndUsage()
    {
        // The stub serves EC index registers 0x06-0x09 from these offsets of ecflash.bin, so
        // "1205" reads back as version 12.05.
        File.WriteAllBytes(PathOf("ecflash.bin"), Image(0x20000, "1205"));
        string output = Run("");
        Assert.Contains("Ixtelin Flash Utility Version : 0.08", output);
        Assert.Contains("Current EC version 12.05", output);
        Assert.Contains("Usage : ", output);
        Assert.Equal(0, exitCode);
    }

    [Fact]
    public void DriverFilesAreWrittenForInitAndDeletedAtExit()
    {
        // No part file exists, so the stub creates an erased 256 KB one; the Ols constructor
        // throws unless a driver file is present.
        Assert.Contains("Current EC version", Run(""));
        Assert.Equal(0, exitCode);
        foreach (string name in new[] { "WinRing0.sys", "WinRing0x64.sys", "WinRing0.License.txt" })
            Assert.False(File.Exists(PathOf(name)), name);
    }

    [Fact]
    public void WithoutAdminRightsStartsElevatedCopyAndExits()
    {
        File.Copy(Exe, PathOf("IxriVex.exe"));
        // Mode 0777 lets the unprivileged user write into the folder.
        File.SetUnixFileMode(dir, (UnixFileMode)0x1FF);
        launcher = new[] { "setpriv", "--reuid=65534", "--regid=65534", "--clear-groups", "mono", PathOf("IxriVex.exe") };
        string output = Run("HOME=" + dir);
        Assert.Equal(0, exitCode);
        Assert.DoesNotContain("Ixtelin Flash Utility", output);
        // The stub creates ecflash.bin when an Ols is built, so its absence shows the driver was
        // never loaded in this run.
        Assert.False(File.Exists(PathOf("ecflash.bin")));
    }

    [Fact]
    public void UpdatesIteEflashAndEcReportsNewVersion()
    {
        byte[] image = Image(0x40000);
        // A 192 KB part gets size code 0x40, so only the first 0x30000 bytes of the 256 KB image
        // are written and compared.
        Part("ecflash.bin", 0x30000);
        string output = Run("ECSTUB_SSID=6500", "ec.bin", "0", "0", "6500");
        Assert.Contains("Update Rom File EC Version 13.11", output);
        Assert.Contains("SPI ROM ID1=FF ID2=FF ID3=FE", output);
        Assert.Contains("ITE EFLASH 192KB", output);
        Assert.Contains("Verify ............100%", output);
        Assert.Contains("Update ec.bin file ok!", output);
        Assert.Equal(image.Take(0x30000), File.ReadAllBytes(PathOf("ecflash.bin")));
        // A second run with no arguments reads the version back from the written part.
        Assert.Contains("Current EC version 13.11", Run(""));
    }

    [Fact]
    public void IteEflashSizeComesFromSuperIoSizeCode()
    {
        byte[] image = Image(0x40000);
        foreach (int kb in new[] { 128, 192, 256 })
        {
            Part("ecflash.bin", kb * 1024);
            string output = Run("", "ec.bin");
            Assert.Contains("ITE EFLASH " + kb + "KB", output);
            Assert.Contains("Update ec.bin file ok!", output);
            Assert.Equal(image.Take(kb * 1024), File.ReadAllBytes(PathOf("ecflash.bin")));
        }
    }

    [Fact]
    public void OtherModelsSsidLeavesFlashAsItWas()
    {
        Image(0x40000);
        // A 0x5A fill differs from erased, so any erase or program would show in the comparison.
        byte[] before = Part("ecflash.bin", 0x30000, 0x5A);
        string output = Run("ECSTUB_SSID=6501", "ec.bin", "0", "0", "6500");
        Assert.Contains("SSID not match current model !", output);
        Assert.DoesNotContain("Update Rom File", output);
        Assert.Equal(1, exitCode);
        Assert.Equal(before, File.ReadAllBytes(PathOf("ecflash.bin")));
    }

    [Fact]
    public void SsidRules()
    {
        Image(0x40000);
        byte[] before = Part("ecflash.bin", 0x30000, 0x5A);
        // 'G' is not a hex digit.
        Assert.Contains("EC SSID Data formation Error !", Run("ECSTUB_SSID=6500", "ec.bin", "0", "0", "65G0"));
        Assert.Equal(1, exitCode);
        // No SSID given means 0, and ERASEALLEC without FFFF is an ordinary model check.
        Assert.Contains("SSID not match current model !", Run("ECSTUB_SSID=6500", "ec.bin"));
        Assert.Contains("SSID not match current model !", Run("ECSTUB_SSID=6500", "ec.bin", "0", "0", "6501", "ERASEALLEC"));
        Assert.Equal(before, File.ReadAllBytes(PathOf("ecflash.bin")));
    }

    [Fact]
    public void UnreadableImageFailsToOpen()
    {
        Assert.Contains("Open missing.bin fail !", Run("", "missing.bin"));
    }

    [Fact]
    public void UpdatesStandardSpiPartBySectorsAndPages()
    {
        byte[] image = Image(0x40000);
        // With this ID the internal part is the standard SPI chip; its file is created erased at
        // 256 KB, so the whole image must match.
        string output = Run("ECSTUB_FLASH_ID=C22017", "ec.bin");
        Assert.Contains("MX25L64   64M-BIT", output);
        Assert.Contains("Verify ............100%", output);
        Assert.Contains("Update ec.bin file ok!", output);
        Assert.Equal(image, File.ReadAllBytes(PathOf("ecflash.bin")));
    }

    [Fact]
    public void EraseAllEcErasesWholeChipWithoutModelCheck()
    {
        byte[] image = Image(0x40000);
        // A 128 KB ITE part is programmed and verified over its own size only.
        foreach (int size in new[] { 0x40000, 0x20000 })
        {
            // Programming only clears bits, so an all-zero part shows the image only if it was
            // erased first.
            Part("ecflash.bin", size, 0x00);
            string output = Run("ECSTUB_SSID=6500", "ec.bin", "0", "0", "FFFF", "ERASEALLEC");
            Assert.Contains("Update ec.bin file ok!", output);
            Assert.Equal(image.Take(size), File.ReadAllBytes(PathOf("ecflash.bin")));
        }
    }

    [Fact]
    public void ExtSpiWritesExternalPartAndMapsIt()
    {
        byte[] image = Image(0x40000);
        byte[] before = Part("ecflash.bin", 0x30000, 0x5A);
        // EXTSPI is accepted as the fifth or the sixth argument.
        foreach (string[] args in new[] { new[] { "ec.bin", "0", "0", "6500", "EXTSPI" }, new[] { "ec.bin", "0", "0", "6500", "x", "EXTSPI" } })
        {
            // Deleting the file makes the stub recreate an erased 256 KB external part.
            File.Delete(PathOf("extflash.bin"));
            string output = Run("ECSTUB_SSID=6500", args);
            Assert.Contains("SPI ROM ID1=C2 ID2=20 ID3=17", output);
            Assert.Contains("Update ec.bin file ok!", output);
            Assert.Contains("ECSTUB: eSPI mapping on", output);
            Assert.Equal(image, File.ReadAllBytes(PathOf("extflash.bin")));
            Assert.Equal(before, File.ReadAllBytes(PathOf("ecflash.bin")));
        }
    }

    [Fact]
    public void VerifyMismatchFailsWithoutSuccessOrMapping()
    {
        Image(0x40000);
        // The part holds 128 KB and the stub wraps addresses modulo its size, so it cannot hold
        // the whole random 256 KB image and verification fails.
        Part("extflash.bin", 0x20000);
        string output = Run("", "ec.bin", "0", "0", "0", "EXTSPI");
        Assert.Contains(".......Fail", output);
        Assert.DoesNotContain("Update ec.bin file ok!", output);
        Assert.DoesNotContain("eSPI mapping on", output);
    }

    [Fact]
    public void PowersOffOrRestartsAfterUpdate()
    {
        Image(0x40000);
        string output = Run("", "ec.bin", "1");
        Assert.Contains("Update ec.bin file ok!", output);
        Assert.Contains("ExitWindowsEx: power off (flags 0x9)", output);
        Assert.Contains("ExitWindowsEx: restart (flags 0x3)", Run("", "ec.bin", "2"));
    }

    [Fact]
    public void WaitsForKeyAndNeitherPowersOffNorRestarts()
    {
        Image(0x40000);
        // The fourth argument asks for a key press; the closed input lets that wait end.
        string output = Run("", "ec.bin", "0", "1");
        Assert.Contains("Please push any key to Exit !", output);
        Assert.DoesNotContain("ExitWindowsEx", output);
    }
}
