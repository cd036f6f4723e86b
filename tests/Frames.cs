using System;
using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;

// Every run sets OpenCV's global thread count, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Small frames the tests draw, and the measures they read back.
internal static class Frames
{
    public const int Width = 128;
    public const int Height = 64;

    // cos of a stripe of the given period across x, at phase step k of 120 degrees.
    public static double Stripe(int x, int k, double period)
    {
        return Math.Cos(2.0 * Math.PI * x / period + k * 2.0 * Math.PI / 3.0);
    }

    // Three frames whose pixel (x, y) in frame k is value(x, y, k).
    public static Image<Gray, float>[] Draw(Func<int, int, int, double> value)
    {
        Image<Gray, float>[] frames = new Image<Gray, float>[3];
        for (int k = 0; k < 3; k++)
        {
            frames[k] = new Image<Gray, float>(Width, Height);
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    frames[k].Data[y, x, 0] = (float)value(x, y, k);
        }
        return frames;
    }

    // Left half striped with amplitude 40 around 100, right half plain 100: the same mean.
    public static Image<Gray, float>[] StripedLeftHalf()
    {
        return Draw((x, y, k) => x < Width / 2 ? 100.0 + 40.0 * Stripe(x, k, 12.0) : 100.0);
    }

    public static Image<Gray, byte>[] ToByte(Image<Gray, float>[] frames)
    {
        return new[] { frames[0].Convert<Gray, byte>(), frames[1].Convert<Gray, byte>(), frames[2].Convert<Gray, byte>() };
    }

    // Mean of columns x0..x1-1 over all rows.
    public static double Mean<TDepth>(Image<Gray, TDepth> img, int x0, int x1) where TDepth : struct
    {
        double sum = 0;
        for (int y = 0; y < img.Height; y++)
            for (int x = x0; x < x1; x++)
                sum += Convert.ToDouble(img.Data[y, x, 0]);
        return sum / (img.Height * (x1 - x0));
    }

    // Striped (left) half against plain (right) half, away from the middle and the borders.
    public static double LeftMean<TDepth>(Image<Gray, TDepth> img) where TDepth : struct
    {
        return Mean(img, 8, Width / 2 - 8);
    }

    public static double RightMean<TDepth>(Image<Gray, TDepth> img) where TDepth : struct
    {
        return Mean(img, Width / 2 + 8, Width - 8);
    }
}
