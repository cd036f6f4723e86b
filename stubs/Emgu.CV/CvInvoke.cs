// Stands in for Emgu.CV: the CvInvoke calls src/StructuredIlluminator.cs makes, each handed on to
// the OpenCvSharp call of the same OpenCV function.
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using OpenCvSharp;

namespace Emgu.CV
{
    public static class CvInvoke
    {
        // OpenCV's own thread count, shared by every caller in the process.
        public static int NumThreads
        {
            get { return Cv2.GetNumThreads(); }
            set { Cv2.SetNumThreads(value); }
        }

        public static void Resize(IInputArray src, IOutputArray dst, System.Drawing.Size dsize, double fx, double fy, Inter interpolation)
        {
            Cv2.Resize(src.GetInputArray(), dst.GetOutputArray(), new OpenCvSharp.Size(dsize.Width, dsize.Height), fx, fy,
                       (InterpolationFlags)interpolation);
        }

        public static void GaussianBlur(IInputArray src, IOutputArray dst, System.Drawing.Size ksize, double sigmaX, double sigmaY, BorderType borderType)
        {
            Cv2.GaussianBlur(src.GetInputArray(), dst.GetOutputArray(), new OpenCvSharp.Size(ksize.Width, ksize.Height), sigmaX, sigmaY,
                             (BorderTypes)borderType);
        }

        public static void BilateralFilter(IInputArray src, IOutputArray dst, int d, double sigmaColor, double sigmaSpace, BorderType borderType)
        {
            Cv2.BilateralFilter(src.GetInputArray(), dst.GetOutputArray(), d, sigmaColor, sigmaSpace, (BorderTypes)borderType);
        }

        public static void MedianBlur(IInputArray src, IOutputArray dst, int ksize)
        {
            Cv2.MedianBlur(src.GetInputArray(), dst.GetOutputArray(), ksize);
        }

        public static void FastNlMeansDenoising(IInputArray src, IOutputArray dst, float h, int templateWindowSize, int searchWindowSize)
        {
            Cv2.FastNlMeansDenoising(src.GetInputArray(), dst.GetOutputArray(), h, templateWindowSize, searchWindowSize);
        }

        // dst = alpha * src1 + beta * src2 + gamma
        public static void AddWeighted(IInputArray src1, double alpha, IInputArray src2, double beta, double gamma, IOutputArray dst)
        {
            Cv2.AddWeighted(src1.GetInputArray(), alpha, src2.GetInputArray(), beta, gamma, dst.GetOutputArray());
        }

        public static void Add(IInputArray src1, IInputArray src2, IOutputArray dst)
        {
            Cv2.Add(src1.GetInputArray(), src2.GetInputArray(), dst.GetOutputArray());
        }

        public static void Subtract(IInputArray src1, IInputArray src2, IOutputArray dst)
        {
            Cv2.Subtract(src1.GetInputArray(), src2.GetInputArray(), dst.GetOutputArray());
        }

        public static void Divide(IInputArray src1, IInputArray src2, IOutputArray dst)
        {
            Cv2.Divide(src1.GetInputArray(), src2.GetInputArray(), dst.GetOutputArray());
        }

        public static void Max(IInputArray src1, IInputArray src2, IOutputArray dst)
        {
            Cv2.Max(src1.GetInputArray(), src2.GetInputArray(), dst.GetOutputArray());
        }

        public static void Min(IInputArray src1, IInputArray src2, IOutputArray dst)
        {
            Cv2.Min(src1.GetInputArray(), src2.GetInputArray(), dst.GetOutputArray());
        }

        public static void Pow(IInputArray src, double power, IOutputArray dst)
        {
            Cv2.Pow(src.GetInputArray(), power, dst.GetOutputArray());
        }

        public static void Sqrt(IInputArray src, IOutputArray dst)
        {
            Cv2.Sqrt(src.GetInputArray(), dst.GetOutputArray());
        }

        /// <summary>
        /// This stub takes no mask, unlike Emgu.CV, whose MinMaxLoc accepts an optional mask and
        /// then searches only the masked pixels.
        /// </summary>
        public static void MinMaxLoc(IInputArray arr, ref double minVal, ref double maxVal, ref System.Drawing.Point minLoc, ref System.Drawing.Point maxLoc)
        {
            OpenCvSharp.Point min;
            OpenCvSharp.Point max;
            Cv2.MinMaxLoc(arr.GetInputArray(), out minVal, out maxVal, out min, out max);
            minLoc = new System.Drawing.Point(min.X, min.Y);
            maxLoc = new System.Drawing.Point(max.X, max.Y);
        }

        /// <summary>
        /// This stub fills only V0 and takes no mask, while Emgu.CV's Mean returns one mean per
        /// channel in V0 to V3 and accepts an optional mask.
        /// </summary>
        public static MCvScalar Mean(IInputArray src)
        {
            MCvScalar mean = new MCvScalar();
            mean.V0 = Cv2.Mean(src.GetInputArray()).Val0;
            return mean;
        }
    }
}
