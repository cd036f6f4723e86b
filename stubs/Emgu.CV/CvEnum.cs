// Stands in for Emgu.CV: the enums of Emgu.CV.CvEnum that src/StructuredIlluminator.cs names.
// Their values are OpenCV's own codes, so they hand on to OpenCvSharp unchanged.
namespace Emgu.CV.CvEnum
{
    public enum Inter
    {
        Linear = 1,
        Area = 3
    }

    public enum BorderType
    {
        Reflect101 = 4
    }

    public enum DepthType
    {
        Cv8U = 0,
        Cv32F = 5
    }
}
