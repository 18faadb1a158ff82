/*
 * Checks that after Initialize, SetupLog writes info and error lines with level tags and the
 * exception's message to SetupLog.Path; a fresh GUID keeps older lines from matching.
 */
using System;
using System.IO;
using Xunit;

namespace Smith.Installer.Tests;

public class SetupLogTests
{
    [Fact]
    public void InfoAndErrorLinesLandInLogFile()
    {
        var id = Guid.NewGuid().ToString();
        SetupLog.Initialize();
        SetupLog.Info("info " + id);
        SetupLog.Error("error " + id, new InvalidOperationException("cause " + id));

        var log = File.ReadAllText(SetupLog.Path);
        Assert.Contains("[INFO] info " + id, log);
        Assert.Contains("[ERROR] error " + id, log);
        Assert.Contains("cause " + id, log);
    }
}
