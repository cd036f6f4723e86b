// Stands in for Emgu.CV: Mat, with the members src/StructuredIlluminator.cs calls, handed on to
// an OpenCvSharp Mat.
using System;
using System.Drawing;
using Emgu.CV.CvEnum;

namespace Emgu.CV
{
    public class Mat : IOutputArray, IDisposable
    {
        internal readonly OpenCvSharp.Mat Native;

        public Mat()
            : this(new OpenCvSharp.Mat())
        {
        }

        public Mat(int rows, int cols, DepthType type, int channels)
            : this(new OpenCvSharp.Mat(rows, cols, OpenCvSharp.MatType.MakeType((int)type, channels)))
        {
        }

        internal Mat(OpenCvSharp.Mat native)
        {
            Native = native;
        }

        public int Rows
        {
            get { return Native.Rows; }
        }

        public int Cols
        {
            get { return Native.Cols; }
        }

        public Size Size
        {
            get { return new Size(Native.Cols, Native.Rows); }
        }

        public IntPtr DataPointer
        {
            get { return Native.Data; }
        }

        // Only the depth of rtype is taken; the channel count stays that of this Mat.
        public void ConvertTo(IOutputArray dst, DepthType rtype, double scale = 1.0, double shift = 0.0)
        {
            Native.ConvertTo(dst.GetOutputArray(), (int)rtype, scale, shift);
        }

        public Mat Clone()
        {
            return new Mat(Native.Clone());
        }

        // Always copies into a new image, converting to its depth.
        public Image<TColor, TDepth> ToImage<TColor, TDepth>(bool tryShareData = false)
            where TColor : struct
            where TDepth : struct
        {
            Image<TColor, TDepth> img = new Image<TColor, TDepth>(Cols, Rows);
            Native.ConvertTo(img.Native, img.Native.Type());
            return img;
        }

        public OpenCvSharp.InputArray GetInputArray()
        {
            return Native;
        }

        public OpenCvSharp.OutputArray GetOutputArray()
        {
            return Native;
        }

        public void Dispose()
        {
            Native.Dispose();
        }
    }
}
