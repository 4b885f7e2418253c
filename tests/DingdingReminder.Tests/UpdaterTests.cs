/*
 * Runs the real updater against a throwaway app folder. The old app and a zip of the new one are
 * written to a temp root, and the updater is started with the zip and the app's executable. The
 * test then checks that the zip's files land in the app folder and that the new app is started.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace DingdingReminder.Tests;

/// <summary>updater.exe, the program that 「立即重启」 starts: run for real on a temp "app" folder.</summary>
public class UpdaterTests
{
    [Fact]
    public async Task Updater_lays_the_zip_over_the_app_and_starts_it_again()
    {
        var root = Directory.CreateTempSubdirectory("dingding-updater-").FullName;
        var (app, next) = (Directory.CreateDirectory(Path.Combine(root, "app")).FullName, Directory.CreateDirectory(Path.Combine(root, "next")).FullName);
        var exe = Path.Combine(app, "DingdingReminder");
        WriteScript(exe, "old");
        WriteScript(Path.Combine(next, "DingdingReminder"), "new");
        File.WriteAllText(Path.Combine(next, "added.txt"), "新文件");
        var zip = Path.Combine(root, "dingding-reminder-9.9.0.zip");
        ZipFile.CreateFromDirectory(next, zip);

        // The updater runs under dotnet, with the zip path and the executable path as its
        // arguments.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardError = true, ArgumentList = { Path.Combine(AppContext.BaseDirectory, "updater.dll"), zip, exe } };
        using var updater = Process.Start(psi)!;
        // Standard error is read to the end before waiting, so a full pipe cannot stall the child
        // process.
        var error = await updater.StandardError.ReadToEndAsync();
        await updater.WaitForExitAsync();
        Assert.Equal((0, ""), (updater.ExitCode, error));

        Assert.Equal("新文件", File.ReadAllText(Path.Combine(app, "added.txt")));
        var started = Path.Combine(app, "started");
        // The restarted app writes its marker on its own time, so this polls up to 100 times at 50
        // ms, about five seconds.
        for (int i = 0; i < 100 && !File.Exists(started); i++) await Task.Delay(50);
        Assert.Equal("new", File.ReadAllText(started).Trim());
        Directory.Delete(root, true);
    }

    // The "app": a script that writes which version of it was started.
    private static void WriteScript(string path, string version)
    {
        // Writing a temp file and then renaming it means the marker never appears half written.
        File.WriteAllText(path, $"#!/bin/sh\necho {version} > started.tmp && mv started.tmp started\n");
        // Off Windows the script needs the user execute bit to run.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}
