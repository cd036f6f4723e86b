/*
 * Runs each public SIM entry point on synthetic frames and checks outcomes, not exact pixels. The
 * striped half must come out brighter than the plain half, output sizes must follow the entrance
 * resize, options must change the result, and bad input must throw. AssertSectioned is the shared
 * check for 8-bit results, while 16-bit results are checked with MinMaxLoc and column means.
 */
using System;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;

public class SimCalculationTests
{
    private static void AssertSectioned(Image<Gray, byte> result)
    {
        Assert.Equal(new Size(Frames.Width, Frames.Height), result.Size);
        // Columns 8 to 55 are compared with 72 to 119. A gap of over 20 grey levels means the
        // striped half was sectioned, while the plain half, which has the same mean, was
        // suppressed.
        Assert.True(Frames.LeftMean(result) > Frames.RightMean(result) + 20,
                    "striped " + Frames.LeftMean(result) + ", plain " + Frames.RightMean(result));
    }

    [Fact]
    public void FloatFramesShowTheStripedHalf()
    {
        Image<Gray, float>[] f = Frames.StripedLeftHalf();
        StructuredIlluminator.SimProcessingParameters p = new StructuredIlluminator.SimProcessingParameters();

        AssertSectioned(StructuredIlluminator.RunSimCalculation(f, p));
        // The three-frame overload must pass the same check on the same frames.
        AssertSectioned(StructuredIlluminator.RunSimCalculation(f[0], f[1], f[2], p));
    }

    [Fact]
    public void FastByteModeShowsTheStripedHalf()
    {
        StructuredIlluminator.SimProcessingParameters p = new StructuredIlluminator.SimProcessingParameters();
        // The same float frames go through the fast byte path instead.
        p.EnableFastByteMode = true;

        AssertSectioned(StructuredIlluminator.RunSimCalculation(Frames.StripedLeftHalf(), p));
    }

    [Fact]
    public void ByteFramesShowTheStripedHalf()
    {
        StructuredIlluminator.SimProcessingParameters p = new StructuredIlluminator.SimProcessingParameters();

        // Byte frames hold the stripes rounded to whole grey levels.
        AssertSectioned(StructuredIlluminator.RunSimCalculation(Frames.ToByte(Frames.StripedLeftHalf()), p));
    }

    [Fact]
    public void SixteenBitKeepsTheTwelveBitContainerOrStretches()
    {
        Image<Gray, float>[] f = Frames.StripedLeftHalf();
        StructuredIlluminator.SimProcessingParameters p = new StructuredIlluminator.SimProcessingParameters();

        // Without the third argument the result stays in a 12-bit range, at most 4095. With false
        // it is stretched so the maximum reaches 65535 and the halves differ by over 10000.
        Image<Gray, ushort> container = StructuredIlluminator.RunSimCalculation16(f, p);
        Image<Gray, ushort> stretched = StructuredIlluminator.RunSimCalculation16(f, p, false);

        double min = 0, max = 0;
        Point minLoc = new Point(), maxLoc = new Point();
        CvInvoke.MinMaxLoc(container, ref min, ref max, ref minLoc, ref maxLoc);
        Assert.True(max <= 4095);
        Assert.True(Frames.LeftMean(container) > Frames.RightMean(container));
        CvInvoke.MinMaxLoc(stretched, ref min, ref max, ref minLoc, ref maxLoc);
        Assert.Equal(65535, max);
        Assert.True(Frames.LeftMean(stretched) > Frames.RightMean(stretched) + 10000);
    }

    [Fact]
    public void ViewFastShowsTheStripesAndEvBrightens()
    {
        Image<Gray, float>[] f = Frames.StripedLeftHalf();

        Image<Gray, byte> plain = StructuredIlluminator.RunSimCalculation_ViewFast(f[0], f[1], f[2]);
        // A fourth argument of 1.0 must make the striped half more than 1.8 times as bright as the
        // call without it.
        Image<Gray, byte> brighter = StructuredIlluminator.RunSimCalculation_ViewFast(f[0], f[1], f[2], 1.0);

        AssertSectioned(plain);
        Assert.True(Frames.LeftMean(brighter) > 1.8 * Frames.LeftMean(plain));
    }

    [Fact]
    public void EntranceResizeOutputsAtInputOrResizedSize()
    {
        Image<Gray, float>[] f = Frames.StripedLeftHalf();
        StructuredIlluminator.SimProcessingParameters p = new StructuredIlluminator.SimProcessingParameters();
        p.EnableEntranceResize = true;
        // Scale 1.5 turns 128 x 64 into 192 x 96. By default the result comes back at the input
        // size. With OutputAtEntranceResolution it keeps the resized size, for float and byte
        // input alike.
        p.EntranceResizeScale = 1.5;

        Image<Gray, byte>[] b = Frames.ToByte(f);

        Assert.Equal(new Size(128, 64), StructuredIlluminator.RunSimCalculation(f, p).Size);
        Assert.Equal(new Size(128, 64), StructuredIlluminator.RunSimCalculation(b, p).Size);
        p.OutputAtEntranceResolution = true;
        Assert.Equal(new Size(192, 96), StructuredIlluminator.RunSimCalculation(f, p).Size);
        Assert.Equal(new Size(192, 96), StructuredIlluminator.RunSimCalculation(b, p).Size);
    }

    [Fact]
    public void ByteInputNlmChangesTheResultAndLeavesTheCallersFrames()
    {
        // The (7x + 13y) mod 11 term adds a fixed grain of 0 to 10 grey levels for the non-local
        // means denoiser to smooth.
        Image<Gray, byte>[] b = Frames.ToByte(Frames.Draw((x, y, k) => 100.0 + 40.0 * Frames.Stripe(x, k, 12.0) + (x * 7 + y * 13) % 11));
        byte[][,,] before = { (byte[,,])b[0].Data.Clone(), (byte[,,])b[1].Data.Clone(), (byte[,,])b[2].Data.Clone() };
        StructuredIlluminator.SimProcessingParameters p = new StructuredIlluminator.SimProcessingParameters();
        // This is left off in both runs, so only the denoise setting differs between them.
        p.NormalizeFastByteOutput = false;

        byte[,,] plain = StructuredIlluminator.RunSimCalculation(b, p).Data;
        p.EnableInputFastNlMeans = true;
        p.InputNlmH = 10.0f;
        byte[,,] denoised = StructuredIlluminator.RunSimCalculation(b, p).Data;

        Assert.NotEqual(plain, denoised);
        // The caller's byte frames must stay exactly as they were before both runs.
        for (int k = 0; k < 3; k++)
            Assert.Equal(before[k], b[k].Data);
    }

    [Fact]
    public void ByteFramesDrawNoStripesOfTheirOwn()
    {
        // Stripes cover the whole frame at one amplitude, so every column should come out at about
        // the same level.
        Image<Gray, byte>[] b = Frames.ToByte(Frames.Draw((x, y, k) => 100.0 + 40.0 * Frames.Stripe(x, k, 12.0)));
        StructuredIlluminator.SimProcessingParameters p = new StructuredIlluminator.SimProcessingParameters();
        p.NormalizeFastByteOutput = false;

        Image<Gray, byte> result = StructuredIlluminator.RunSimCalculation(b, p);

        // Away from the borders, where the shading low-pass sees the reflected stripes.
        double average = Frames.Mean(result, 24, Frames.Width - 24);
        // Each column's mean over all rows must lie within 10% of the mean over columns 24 to 103.
        for (int x = 24; x < Frames.Width - 24; x++)
            Assert.InRange(Frames.Mean(result, x, x + 1), 0.9 * average, 1.1 * average);
    }

    [Fact]
    public void FinalDetailRestoreUsesItsSigma()
    {
        Image<Gray, byte>[] b = Frames.ToByte(Frames.StripedLeftHalf());
        StructuredIlluminator.SimProcessingParameters p = new StructuredIlluminator.SimProcessingParameters();
        p.FinalDenoiseRestoreDetail = true;
        p.FinalDenoiseDetailAmount = 0.2;

        // Only the detail sigma changes between the runs, and sigmas of 0.3 and 3.0 must not give
        // identical bytes.
        p.FinalDenoiseDetailSigma = 0.3;
        byte[,,] narrow = StructuredIlluminator.RunSimCalculation(b, p).Data;
        p.FinalDenoiseDetailSigma = 3.0;
        byte[,,] wide = StructuredIlluminator.RunSimCalculation(b, p).Data;

        Assert.NotEqual(narrow, wide);
    }

    [Fact]
    public void LockInCompressesTheBrightBaseline()
    {
        // The same stripe modulation on a dim (left) and a bright (right) baseline.
        Image<Gray, float>[] f = Frames.Draw((x, y, k) => (x < Frames.Width / 2 ? 40.0 : 200.0) + 20.0 * Frames.Stripe(x, k, 12.0));
        StructuredIlluminator.SimProcessingParameters p = new StructuredIlluminator.SimProcessingParameters();

        // This is stretched 16-bit output, with baselines of 40 and 200 under the same 20-level
        // modulation.
        Image<Gray, ushort> result = StructuredIlluminator.RunSimCalculation16(f, p, false);

        // Away from the step between the halves, where the shading removal leaves a residual.
        double dim = Frames.Mean(result, 8, 24);
        double bright = Frames.Mean(result, Frames.Width - 24, Frames.Width - 8);
        // Columns 8 to 23 are compared with 104 to 119, and the bright side must come out below
        // 0.6 of the dim side.
        Assert.True(bright < 0.6 * dim, "dim " + dim + ", bright " + bright);
    }

    [Fact]
    public void CallsRejectMissingOrMismatchedInput()
    {
        Image<Gray, float>[] f = Frames.StripedLeftHalf();
        Image<Gray, byte>[] b = Frames.ToByte(f);
        Image<Gray, byte> small = new Image<Gray, byte>(10, 10);
        Image<Gray, float> smallF = new Image<Gray, float>(10, 10);
        StructuredIlluminator.SimProcessingParameters p = new StructuredIlluminator.SimProcessingParameters();

        // Two frames instead of three give ArgumentException, and a null array gives
        // ArgumentNullException.
        Assert.Throws<ArgumentException>(() => StructuredIlluminator.RunSimCalculation(new[] { b[0], b[1] }, p));
        Assert.Throws<ArgumentNullException>(() => StructuredIlluminator.RunSimCalculation((Image<Gray, byte>[])null, p));
        // A 10 x 10 frame among 128 x 64 frames is rejected as a size mismatch.
        Assert.Throws<ArgumentException>(() => StructuredIlluminator.RunSimCalculation(b[0], b[1], small, p));
        Assert.Throws<ArgumentException>(() => StructuredIlluminator.RunSimCalculation_ViewFast(f[0], smallF, f[2]));

        // Null parameters, or a null frame in the three-frame overloads, give
        // ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => StructuredIlluminator.RunSimCalculation(f, null));
        Assert.Throws<ArgumentNullException>(() => StructuredIlluminator.RunSimCalculation(b, null));
        Assert.Throws<ArgumentNullException>(() => StructuredIlluminator.RunSimCalculation16(f, null));
        Assert.Throws<ArgumentNullException>(() => StructuredIlluminator.RunSimCalculation(b[0], null, b[2], p));
        Assert.Throws<ArgumentNullException>(() => StructuredIlluminator.RunSimCalculation_ViewFast(f[0], f[1], null));
    }
}
