/*
 * Checks StructuredIlluminator's conversions against hand-worked values: the rounded three-frame
 * mean, the level of the blocking calculation, float-to-byte and float-to-16-bit conversion, and
 * the thread count the acceleration report shows after a run.
 */
using System;
using System.Collections.Generic;
using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;

public class ConversionTests
{
    [Fact]
    public void CombineImagesGivesTheRoundedMean()
    {
        // Means of k + x % 7 + (k == 2 ? 1 : 0) over k: x % 7 + 4/3, rounded to x % 7 + 1.
        Image<Gray, float>[] f = Frames.Draw((x, y, k) => k + x % 7 + (k == 2 ? 1 : 0));
        Image<Gray, byte>[] b = Frames.ToByte(f);

        // All four overloads must give the same row 5 for every column: float and byte input, each
        // as three frames and as a list.
        Image<Gray, byte>[] results =
        {
            StructuredIlluminator.CombineImages(f[0], f[1], f[2]),
            StructuredIlluminator.CombineImages(b[0], b[1], b[2]),
            StructuredIlluminator.CombineImages(new List<Image<Gray, float>>(f)),
            StructuredIlluminator.CombineImages(new List<Image<Gray, byte>>(b))
        };

        foreach (Image<Gray, byte> r in results)
            for (int x = 0; x < Frames.Width; x++)
                Assert.Equal(x % 7 + 1, r.Data[5, x, 0]);
    }

    [Fact]
    public void BlockingRmsIsRootFourPointFiveTimesTheAmplitude()
    {
        const double amplitude = 30.0;
        // With phase steps of 120 degrees, the squared differences between the three frames, taken
        // in pairs, add up to 4.5 x amplitude squared. The expected value is therefore the square
        // root of 4.5 times 30, about 63.6.
        Image<Gray, float>[] f = Frames.Draw((x, y, k) => 100.0 + amplitude * Frames.Stripe(x, k, 48.0));

        Image<Gray, float> sim = StructuredIlluminator.CalculateStructuredLight_Blocking(f[0], f[1], f[2]);

        // The four columns at each side are skipped, and the band allows 3% below and 1% above.
        for (int x = 4; x < Frames.Width - 4; x++)
            Assert.InRange(sim.Data[Frames.Height / 2, x, 0], 0.97 * Math.Sqrt(4.5) * amplitude, 1.01 * Math.Sqrt(4.5) * amplitude);
    }

    [Fact]
    public void BlockingLeavesTheCallersFramesAsTheyWere()
    {
        Image<Gray, float>[] f = Frames.StripedLeftHalf();
        float[][,,] before = { (float[,,])f[0].Data.Clone(), (float[,,])f[1].Data.Clone(), (float[,,])f[2].Data.Clone() };

        StructuredIlluminator.CalculateStructuredLight_Blocking(f[0], f[1], f[2]);

        for (int k = 0; k < 3; k++)
            Assert.Equal(before[k], f[k].Data);
    }

    [Fact]
    public void FloatToByteRoundsOnceAndClamps()
    {
        Image<Gray, float> img = new Image<Gray, float>(4, 1);
        img.Data[0, 0, 0] = 100.2f;
        img.Data[0, 1, 0] = 100.7f;
        img.Data[0, 2, 0] = -5f;
        img.Data[0, 3, 0] = 300f;

        byte[,,] b = StructuredIlluminator.FloatToByte_ExactLegacy(img).Data;

        // 100.2 and 100.7 round to 100 and 101, while -5 and 300 clamp to 0 and 255.
        Assert.Equal(new byte[] { 100, 101, 0, 255 }, new[] { b[0, 0, 0], b[0, 1, 0], b[0, 2, 0], b[0, 3, 0] });
    }

    [Fact]
    public void FloatToU16ClipsToTwelveBitsOrStretches()
    {
        Image<Gray, float> img = new Image<Gray, float>(4, 1);
        img.Data[0, 0, 0] = -5f;
        img.Data[0, 1, 0] = 100.7f;
        img.Data[0, 2, 0] = 5000f;
        img.Data[0, 3, 0] = 1247.5f;

        ushort[,,] c = StructuredIlluminator.FloatToU16(img, true).Data;
        // With the clip flag, -5 gives 0 and 5000 saturates at 4095. 100.7 and 1247.5 give 100 and
        // 1247, so the fraction is dropped, not rounded.
        Assert.Equal(new ushort[] { 0, 100, 4095, 1247 }, new[] { c[0, 0, 0], c[0, 1, 0], c[0, 2, 0], c[0, 3, 0] });

        ushort[,,] s = StructuredIlluminator.FloatToU16(img, false).Data;
        // Stretched, the minimum -5 maps to 0 and the maximum 5000 to 65535. 100.7 gives (100.7 +
        // 5) / 5005 x 65535 = 1384.0, and 1247.5 gives 16400.1.
        Assert.Equal(new ushort[] { 0, 1384, 65535, 16400 }, new[] { s[0, 0, 0], s[0, 1, 0], s[0, 2, 0], s[0, 3, 0] });
    }

    [Fact]
    public void AccelerationInfoReportsTheThreadsOfTheLastRun()
    {
        Image<Gray, float>[] f = Frames.StripedLeftHalf();
        StructuredIlluminator.SimProcessingParameters p = new StructuredIlluminator.SimProcessingParameters();

        // The report must show the thread count set for the last run, and that OpenCL is off.
        p.OpenCvThreads = 3;
        StructuredIlluminator.RunSimCalculation(f, p);
        Assert.Contains("OpenCV threads: 3", StructuredIlluminator.GetAccelerationInfo());
        Assert.Contains("UseOpenCL: False", StructuredIlluminator.GetAccelerationInfo());

        // -1 forces one thread.
        p.OpenCvThreads = -1;
        StructuredIlluminator.RunSimCalculation(f, p);
        Assert.Contains("OpenCV threads: 1", StructuredIlluminator.GetAccelerationInfo());
    }
}
