/*
 * Checks that ValrorioConfigFile saves and reloads a config with its values, note and fingerprint.
 * Parse must refuse a wrong magic line, a comma decimal and an unsupported version, but accept
 * unknown and repeated keys and report them.
 */
using Valrorio.Core.Config;
using Xunit;

namespace Valrorio.Core.Tests;

public class ConfigFileTests
{
    [Fact]
    public void SaveThenLoadKeepsValuesAndFingerprint()
    {
        var config = ValrorioConfig.Defaults();
        config.Set("profile.band_floor_ma", 7.25);
        // The file goes in a fresh subdirectory of the temp folder that does not exist yet, so
        // Save has to create it. The whole directory is deleted at the end.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "active" + ValrorioConfigFile.FileExtension);
        ValrorioConfigFile.Save(config, path, "bench #2");
        var read = ValrorioConfigFile.Load(path);
        Assert.Equal(7.25, read.Config.Get("profile.band_floor_ma"));
        Assert.Equal("bench #2", read.Note);
        Assert.Equal(config.ConfigFingerprint(), read.ComputedFingerprint);
        Assert.Equal(read.StoredFingerprint, read.ComputedFingerprint);
        Assert.Empty(read.MissingKeys);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void BadFilesAreRefused()
    {
        Assert.Throws<InvalidDataException>(() => ValrorioConfigFile.Parse("NOT-A-CONFIG\n"));
        // "1,5" is refused, and the error message points the user to the period as the decimal
        // separator.
        var e = Assert.Throws<InvalidDataException>(() => ValrorioConfigFile.Parse(ValrorioConfigFile.Magic + "\nprofile.band_floor_ma=1,5\n"));
        Assert.Contains("period", e.Message);
        Assert.Throws<InvalidDataException>(() => ValrorioConfigFile.Parse(ValrorioConfigFile.Magic + "\nversion=99\n"));
        // The unknown key is reported but does not fail the parse. For the repeated key, the later
        // value wins: 6, then 8, reads back as 8.
        var partial = ValrorioConfigFile.Parse(ValrorioConfigFile.Magic + "\nno.such.key=1\nprofile.band_floor_ma=6\nprofile.band_floor_ma=8\n");
        Assert.Equal(8, partial.Config.Get("profile.band_floor_ma"));
        Assert.Single(partial.UnknownKeys);
        Assert.Single(partial.DuplicateKeys);
    }
}
