// Stands in for Emgu.CV: the input/output array types that CvInvoke takes, and ScalarArray.
// Each hands OpenCvSharp the array that OpenCV reads or writes.
namespace Emgu.CV
{
    // Anything CvInvoke reads from: an image, a Mat or a scalar.
    public interface IInputArray
    {
        OpenCvSharp.InputArray GetInputArray();
    }

    // Anything CvInvoke writes into. A destination of the right size and type is written in
    // place, so an image passed here keeps its own buffer.
    public interface IOutputArray : IInputArray
    {
        OpenCvSharp.OutputArray GetOutputArray();
    }

    // One value used as the second operand of an element-wise call, as OpenCV does with a scalar.
    public class ScalarArray : IInputArray
    {
        private readonly double value;

        public ScalarArray(double value)
        {
            this.value = value;
        }

        public OpenCvSharp.InputArray GetInputArray()
        {
            return OpenCvSharp.InputArray.Create(new OpenCvSharp.Scalar(value));
        }
    }
}
