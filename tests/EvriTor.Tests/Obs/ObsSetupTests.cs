/*
 * Builds a config folder whose user.ini points at a Gaming profile, then checks
 * ObsSetup.PrepareStopped on it. The call edits the profile's ini in place: it turns the replay
 * buffer on and sets its time, keeping the other keys and the CRLF endings. It returns websocket
 * credentials that ReadCredentials reads back, and it makes one backup. A second call returns the
 * same credentials and adds no backup.
 */
using EvriTor.Core.Obs;

namespace EvriTor.Tests.Obs;

public sealed class ObsSetupTests
{
    [Fact]
    public void PrepareStoppedTurnsOnReplayAndWebSocketKeepingOneBackup()
    {
        var root = Directory.CreateTempSubdirectory("evritor-obs-").FullName;
        var config = Path.Combine(root, "obs-studio");
        var profile = Path.Combine(config, "basic", "profiles", "Gaming", "basic.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(profile)!);
        File.WriteAllText(Path.Combine(config, "user.ini"), "[Basic]\r\nProfileDir=Gaming\r\n");
        File.WriteAllText(profile, "[Output]\r\nMode=Simple\r\n[SimpleOutput]\r\nRecRBTime=0\r\nFilePath=C:\\Videos\r\n[Video]\r\nBaseCX=1920\r\n");
        var setup = new ObsSetup(Path.Combine(root, "backups"), () => false);
        var installation = new ObsInstallation(Path.Combine(root, "obs64.exe"), config, false);

        var credentials = setup.PrepareStopped(installation);
        // RecRBTime goes from 0 to 30, and RecRB=true is appended at the end of SimpleOutput,
        // before [Video].
        Assert.Equal("[Output]\r\nMode=Simple\r\n[SimpleOutput]\r\nRecRBTime=30\r\nFilePath=C:\\Videos\r\nRecRB=true\r\n[Video]\r\nBaseCX=1920\r\n", File.ReadAllText(profile));
        Assert.Equal((4455, 32), (credentials.Port, credentials.Password.Length));
        Assert.Equal(credentials, ObsSetup.ReadCredentials(config));
        // Only the profile existed before, so only it is backed up; a second run changes nothing.
        Assert.Single(Directory.GetFiles(Path.Combine(root, "backups")));
        Assert.Equal(credentials, setup.PrepareStopped(installation));
        Assert.Single(Directory.GetFiles(Path.Combine(root, "backups")));
        Directory.Delete(root, true);
    }
}
