// Stands in for Emgu.CV: the structures of Emgu.CV.Structure that src/StructuredIlluminator.cs
// uses. They only carry values to and from the OpenCvSharp calls in Image and CvInvoke.
using System;

namespace Emgu.CV.Structure
{
    // The single-channel colour: the only colour type the library's images use.
    public struct Gray
    {
        public double Intensity;

        public Gray(double intensity)
        {
            Intensity = intensity;
        }
    }

    // What CvInvoke.Mean returns: V0 is the first channel's mean.
    public struct MCvScalar
    {
        public double V0;
    }

    // Where an image's pixels are: the first row and the bytes from one row to the next.
    public struct MIplImage
    {
        public IntPtr ImageData;
        public int WidthStep;
    }
}
