using EvriTor.Core.Media;

namespace EvriTor.Tests.Media;

public sealed class VideoFramingTests
{
    [Fact]
    public void APortraitSourceKeepsItsWidthAndHeightApartInEveryShape()
    {
        Assert.Equal([(1080, 1920), (1080, 1920), (1920, 1920), (1920, 1080)],
            Enum.GetValues<OutputAspectRatio>().Select(aspect => VideoFraming.Canvas(1081, 1920, aspect)));
        Assert.Equal(new VideoCropRect(4, 659, 1072, 603), VideoFraming.SourceCrop(1080, 1920, OutputAspectRatio.Landscape, new VideoCropPosition()));
        Assert.Equal(new VideoCropRect(0, 840, 1080, 1080), VideoFraming.SourceCrop(1080, 1920, OutputAspectRatio.Square, new VideoCropPosition(1, 1)));
        Assert.Throws<ArgumentOutOfRangeException>(() => VideoFraming.Canvas(20, 31, OutputAspectRatio.Portrait));
        Assert.Throws<ArgumentOutOfRangeException>(() => VideoFraming.Filter(1080, 1920, OutputAspectRatio.Original, new VideoCropPosition(1.1)));

        // Dragging down a whole preview moves a square crop of this source up by one crop height
        // (1080 of its 840 spare px, held at the top); the width has no spare and stays centred.
        Assert.Equal(new VideoCropPosition(.5, 0), VideoFraming.Pan(1080, 1920, OutputAspectRatio.Square, new VideoCropPosition(0, .9), 50, 300, 300, 300));
        Assert.Equal(new VideoCropPosition(.5, .5), VideoFraming.Pan(1080, 1920, OutputAspectRatio.Square, new VideoCropPosition(.2, .9), 0, 336, 300, 1080));
    }
}
