/*
 * Draws three phase-stepped float frames and their byte copies, passes them with default
 * parameters to each public StructuredIlluminator call, and prints each result's size and mean.
 * The acceleration report is printed last, after every run.
 */
using System;
using Emgu.CV;
using Emgu.CV.Structure;

// Draws three 120-degree stepped stripe frames over a disc (the in-focus object, which carries the
// stripes) on a plain background of the same mean, runs each public call and prints its result.
public static class Program
{
    public static void Main()
    {
        const int width = 256;
        const int height = 192;
        Image<Gray, float>[] frames = new Image<Gray, float>[3];
        Image<Gray, byte>[] bytes = new Image<Gray, byte>[3];

        for (int k = 0; k < 3; k++)
        {
            frames[k] = new Image<Gray, float>(width, height);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    double dx = x - width / 2.0;
                    double dy = y - height / 2.0;
                    // A disc of radius 60 px is centred in the 256 x 192 frame. Outside it every
                    // frame holds a flat 100.
                    bool inDisc = dx * dx + dy * dy < 60.0 * 60.0;
                    // The stripe period is 12 px. Frame k is shifted by k x 120 degrees, so the
                    // three stripes cancel in the sum and each pixel's mean over the frames stays
                    // 100.
                    double stripe = Math.Cos(2.0 * Math.PI * x / 12.0 + k * 2.0 * Math.PI / 3.0);
                    // Values run from 50 to 150, so the byte conversion below never clamps and
                    // changes a pixel only by rounding.
                    frames[k].Data[y, x, 0] = (float)(100.0 + (inDisc ? 50.0 * stripe : 0.0));
                }
            }
            bytes[k] = frames[k].Convert<Gray, byte>();
        }

        StructuredIlluminator.SimProcessingParameters p = new StructuredIlluminator.SimProcessingParameters();

        Print("RunSimCalculation (float)", StructuredIlluminator.RunSimCalculation(frames, p));
        Print("RunSimCalculation (byte)", StructuredIlluminator.RunSimCalculation(bytes, p));
        Print("RunSimCalculation16", StructuredIlluminator.RunSimCalculation16(frames, p));
        Print("RunSimCalculation_ViewFast", StructuredIlluminator.RunSimCalculation_ViewFast(frames[0], frames[1], frames[2]));
        Print("CombineImages", StructuredIlluminator.CombineImages(frames[0], frames[1], frames[2]));
        Console.WriteLine("GetAccelerationInfo: " + StructuredIlluminator.GetAccelerationInfo());
    }

    private static void Print<TDepth>(string name, Image<Gray, TDepth> img) where TDepth : struct
    {
        // The using disposes each result right after it is printed, so one call's output is freed
        // before the next call runs.
        using (img)
            Console.WriteLine("{0}: {1}x{2}, mean {3:F1}", name, img.Width, img.Height, CvInvoke.Mean(img).V0);
    }
}
