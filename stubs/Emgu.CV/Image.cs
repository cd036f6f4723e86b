// Stands in for Emgu.CV: Image<TColor, TDepth>, with the members src/StructuredIlluminator.cs
// calls, handed on to OpenCvSharp. Single-channel images of byte, ushort or float only.
using System;
using System.Drawing;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public class Image<TColor, TDepth> : IOutputArray, IDisposable
        where TColor : struct
        where TDepth : struct
    {
        private static readonly OpenCvSharp.MatType NativeType = GetNativeType();

        private readonly TDepth[,,] data;

        // The header OpenCV reads and writes. It points at data, which it keeps pinned until it is
        // disposed, so Data, MIplImage and every CvInvoke call see the same pixels.
        internal readonly OpenCvSharp.Mat Native;

        public Image(int width, int height)
        {
            data = new TDepth[height, width, 1];
            Native = OpenCvSharp.Mat.FromPixelData(height, width, NativeType, data);
        }

        public Image(Size size)
            : this(size.Width, size.Height)
        {
        }

        private static OpenCvSharp.MatType GetNativeType()
        {
            if (typeof(TDepth) == typeof(byte)) return OpenCvSharp.MatType.CV_8UC1;
            if (typeof(TDepth) == typeof(ushort)) return OpenCvSharp.MatType.CV_16UC1;
            if (typeof(TDepth) == typeof(float)) return OpenCvSharp.MatType.CV_32FC1;
            throw new NotSupportedException("Image depth " + typeof(TDepth).Name + " is not supported.");
        }

        public int Width
        {
            get { return data.GetLength(1); }
        }

        public int Height
        {
            get { return data.GetLength(0); }
        }

        public Size Size
        {
            get { return new Size(Width, Height); }
        }

        public TDepth[,,] Data
        {
            get { return data; }
        }

        // A new header on the same pixels: writing through it changes this image, and disposing it
        // leaves this image whole.
        public Mat Mat
        {
            get { return new Mat(OpenCvSharp.Mat.FromPixelData(Height, Width, NativeType, data)); }
        }

        public MIplImage MIplImage
        {
            get
            {
                MIplImage ipl = new MIplImage();
                ipl.ImageData = Native.Data;
                ipl.WidthStep = (int)Native.Step();
                return ipl;
            }
        }

        public Image<TColor, TDepth> Clone()
        {
            Image<TColor, TDepth> result = new Image<TColor, TDepth>(Size);
            Native.CopyTo(result.Native);
            return result;
        }

        // Converts the depth, rounding and saturating as OpenCV does.
        public Image<TOtherColor, TOtherDepth> Convert<TOtherColor, TOtherDepth>()
            where TOtherColor : struct
            where TOtherDepth : struct
        {
            Image<TOtherColor, TOtherDepth> result = new Image<TOtherColor, TOtherDepth>(Size);
            Native.ConvertTo(result.Native, result.Native.Type());
            return result;
        }

        public static Image<TColor, TDepth> operator +(Image<TColor, TDepth> a, Image<TColor, TDepth> b)
        {
            return a.Add(b);
        }

        public static Image<TColor, TDepth> operator -(Image<TColor, TDepth> a, Image<TColor, TDepth> b)
        {
            Image<TColor, TDepth> result = new Image<TColor, TDepth>(a.Size);
            OpenCvSharp.Cv2.Subtract(a.Native, b.Native, result.Native);
            return result;
        }

        // Returns the sum as a new image; this image is unchanged.
        public Image<TColor, TDepth> Add(Image<TColor, TDepth> other)
        {
            Image<TColor, TDepth> result = new Image<TColor, TDepth>(Size);
            OpenCvSharp.Cv2.Add(Native, other.Native, result.Native);
            return result;
        }

        public Image<TColor, TDepth> Mul(double scale)
        {
            Image<TColor, TDepth> result = new Image<TColor, TDepth>(Size);
            Native.ConvertTo(result.Native, NativeType, scale);
            return result;
        }

        // Element-wise product.
        public Image<TColor, TDepth> Mul(Image<TColor, TDepth> other)
        {
            Image<TColor, TDepth> result = new Image<TColor, TDepth>(Size);
            OpenCvSharp.Cv2.Multiply(Native, other.Native, result.Native);
            return result;
        }

        // Scales this image in place.
        public void _Mul(double scale)
        {
            Native.ConvertTo(Native, NativeType, scale);
        }

        public Image<TColor, TDepth> AbsDiff(Gray color)
        {
            Image<TColor, TDepth> result = new Image<TColor, TDepth>(Size);
            OpenCvSharp.Cv2.Absdiff(Native, OpenCvSharp.InputArray.Create(new OpenCvSharp.Scalar(color.Intensity)), result.Native);
            return result;
        }

        public void SetValue(double value)
        {
            Native.SetTo(new OpenCvSharp.Scalar(value));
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
