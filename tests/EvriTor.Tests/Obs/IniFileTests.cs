/*
 * Exercises IniFile reading and writing. Get and Set match only exact key names, and only inside
 * the named section. Set replaces a value in place, appends a new key after the last line of its
 * section, and adds a missing section at the end. ToString reproduces every untouched line,
 * including indentation, comments and CRLF line endings.
 */
using EvriTor.Core.Obs;

namespace EvriTor.Tests.Obs;

public sealed class IniFileTests
{
    [Fact]
    public void KeysAreReadAndWrittenInTheirOwnSectionKeepingEverythingElse()
    {
        var ini = new IniFile("[Output]\nMode=Simple\n;RecRB=false\n  [SimpleOutput]  \nRecRBTime=20\nRecRBTimeout=5\n[AdvOut]\nRecRB=false\nRecRBTime=90");

        Assert.Equal(("Simple", "20", "false"), (ini.Get("Output", "Mode"), ini.Get("SimpleOutput", "RecRBTime"), ini.Get("AdvOut", "RecRB")));
        // A commented line, a key in another section and a longer key with the same start are not the key.
        Assert.Equal((null, null, null), (ini.Get("Output", "RecRB"), ini.Get("SimpleOutput", "RecRB"), ini.Get("SimpleOutput", "RecRBTime ")));

        ini.Set("SimpleOutput", "RecRBTime", "30");
        // RecRB is new to SimpleOutput, so it is placed after that section's last key and before
        // [AdvOut].
        ini.Set("SimpleOutput", "RecRB", "true");
        ini.Set("Video", "BaseCX", "1920");
        Assert.Equal("[Output]\nMode=Simple\n;RecRB=false\n  [SimpleOutput]  \nRecRBTime=30\nRecRBTimeout=5\nRecRB=true\n[AdvOut]\nRecRB=false\nRecRBTime=90\n[Video]\nBaseCX=1920", ini.ToString());

        var windows = new IniFile("[Basic]\r\nProfileDir=Gaming\r\n");
        windows.Set("Basic", "ProfileDir", "Streaming");
        Assert.Equal("[Basic]\r\nProfileDir=Streaming\r\n", windows.ToString());
    }
}
