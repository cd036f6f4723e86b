/*
 * Turns three phase frames of one scene into a single image of the pattern's modulation amplitude,
 * returned as 8 or 16 bits. Byte frames take an integer path: optional entrance resize, optional
 * NLM on the frame mean, bilateral pre-denoise with shading removal, integer quadrature amplitude,
 * then an 8-bit EV/gamma table. Float frames either take a quantized pairwise-difference path or a
 * float path that adds adaptive smoothing of the quadrature components and baseline (lock-in)
 * reweighting. Both paths can restore the input size, sharpen, and end with a percentile stretch
 * and final smoothing. Every call clones and rescales its parameters to the working width, and
 * sets OpenCV's process-wide thread count and OpenCL flag first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading.Tasks;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

/// <summary>
/// All members are static and no fields are declared; the only state that outlives a call is the
/// OpenCV thread count and OpenCL flag written by ApplyOpenCvThreading.
/// </summary>
public class StructuredIlluminator
{
    // ============================================================
    // Helpers: Resize float/byte with Emgu 4.11
    // ============================================================
    private static Image<Gray, float> ResizeFloat(Image<Gray, float> src, Size newSize, Inter interp)
    {
        // A null source yields null, so callers can resize optional images without a check;
        // otherwise a new image of newSize is allocated, and the caller owns and disposes it.
        if (src == null) return null;

        Image<Gray, float> dst = new Image<Gray, float>(newSize);
        CvInvoke.Resize(src, dst, newSize, 0, 0, interp);
        return dst;
    }

    /// <summary>
    /// Byte counterpart of ResizeFloat with the same null rule and ownership; the fast paths use it
    /// both for the entrance resize and, with Inter.Linear, to bring the result back to the input
    /// size.
    /// </summary>
    private static Image<Gray, byte> ResizeByte(Image<Gray, byte> src, Size newSize, Inter interp)
    {
        if (src == null) return null;

        Image<Gray, byte> dst = new Image<Gray, byte>(newSize);
        CvInvoke.Resize(src, dst, newSize, 0, 0, interp);
        return dst;
    }
    #region Acceleration helpers

    /// <summary>
    /// Reports OpenCL availability and thread count without changing either. The property is looked
    /// up by reflection, so the code still loads against builds that lack it, and any exception is
    /// folded into the returned text instead of propagating.
    /// </summary>
    public static string GetAccelerationInfo()
    {
        try
        {
            bool hasUseOpenClProperty = false;
            bool useOpenCl = false;

            var p = typeof(CvInvoke).GetProperty("UseOpenCL",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

            // The property must be exactly bool before the cast below; a missing, write-only or
            // differently typed property leaves both flags false.
            if (p != null && p.CanRead && p.PropertyType == typeof(bool))
            {
                hasUseOpenClProperty = true;
                useOpenCl = (bool)p.GetValue(null, null);
            }

            return "OpenCV/OpenCL property available: " + hasUseOpenClProperty +
                   ", UseOpenCL: " + useOpenCl +
                   ", OpenCV threads: " + CvInvoke.NumThreads;
        }
        catch (Exception ex)
        {
            return "Acceleration info unavailable: " + ex.Message;
        }
    }

    #endregion

    #region Main processing API compatible with CameraControl.cs

    /// <summary>
    /// Every tuning knob is a public mutable field. Processing never writes to the caller's
    /// instance: PrepareScaledParameters works on a Clone, and that scaled copy is what the filters
    /// read.
    /// </summary>
    public class SimProcessingParameters
    {
        public SimProcessingParameters Clone()
        {
            // MemberwiseClone gives an independent copy because every member is a value type or
            // enum, so the clone shares nothing mutable with the original.
            return (SimProcessingParameters)this.MemberwiseClone();
        }
        // 1) Input denoise before Live view RMS combination
        public bool EnableImageDenoiseBeforeRMS = true;

        // XY adaptive denoise right after sinusoidal amplitude/phase recovery:
        // noise-dominant -> smooth, structure-dominant -> preserve.
        // This is denoise only; no Gaussian/HPF shading correction is applied.
        // Smaller values here preserve high-frequency Moire/stripe detail for
        // SIM-style reconstruction; larger values improve surface smoothness.
        public bool DenoiseXY = true;
        /// <summary>
        /// Multiplies the smoothed term in AdaptiveDenoise_NoShading rather than acting as a 0..1
        /// blend weight, so in flat areas the output is roughly this factor times the smoothed
        /// value.
        /// </summary>
        public float XySmoothStrength = 0.55f;
        /// <summary>
        /// Sigma of the first, small Gaussian in AdaptiveDenoise_NoShading; PrepareScaledParameters
        /// multiplies it by the resolution scale, so 0.7 becomes 1.4 at twice ScaleRefWidth.
        /// </summary>
        public double XyNoiseSigma = 0.7;
        /// <summary>
        /// Window for the local mean and local variance that decide, per pixel, how much unsmoothed
        /// signal is kept; it is scaled with resolution like XyNoiseSigma.
        /// </summary>
        public double XyStructureSigma = 1.6;
        /// <summary>
        /// Sigma of the wide Gaussian subtracted from each denoised frame before demodulation;
        /// scaled with resolution, so a 2048-wide frame with ScaleRefWidth 1024 uses 36.
        /// </summary>
        public double ShadingSigma = 18.0;

        // 2) Resolution-aware bilateral denoising
        public int BilateralRefWidth = 1024;
        /// <summary>
        /// Diameter at BilateralRefWidth. The filter scales it by width, makes it odd and at least
        /// 3, then caps it at 2*BilateralMaxSigmaSpace+1, which is 9 with the default 4.0.
        /// </summary>
        public int BilateralBaseD = 7;
        /// <summary>
        /// Spatial sigma at BilateralRefWidth; multiplied by width/BilateralRefWidth and then
        /// capped by BilateralMaxSigmaSpace.
        /// </summary>
        public double BilateralBaseSigmaSpace = 3.0;
        /// <summary>
        /// Range sigma in pixel-value units: 8-bit gray levels in the byte path, raw float units in
        /// the float path. It is not scaled with resolution.
        /// </summary>
        public double BilateralSigmaColor = 5.0;
        public double BilateralMaxSigmaSpace = 4.0;

        // purposely low bilateral kernel helps reduce overblur
        // Fast byte/View mode can optionally run bilateral at 1/3 scale and upscale it.
        // This is much faster for 5B while keeping smooth denoise.
        public bool EnableFastBilateralDownsample = true;
        /// <summary>
        /// Clamped to 1..4 inside the bilateral helpers; 1 runs the filter at full size even though
        /// downsampling is enabled.
        /// </summary>
        public int FastBilateralDownsampleFactor = 3;
        /// <summary>
        /// Only frames at least this wide are downsampled for the bilateral; narrower frames always
        /// get the full-size filter.
        /// </summary>
        public int FastBilateralMinWidth = 1800;

        // 3) Resolution-aware parameter scaling
        // auto scale faster makes higher resolution images more denoised, lower a little sharper, but less smooth
        public bool AutoScaleWithResolution = true;
        /// <summary>
        /// Width at which the resolution scale is 1; the applied scale is width/ScaleRefWidth
        /// clamped to MinScale..MaxScale.
        /// </summary>
        public int ScaleRefWidth = 1024;
        /// <summary>
        /// With MinScale 1.0, frames narrower than ScaleRefWidth are never scaled down, so their
        /// sigmas and NLM windows keep the listed values.
        /// </summary>
        public double MinScale = 1.0;
        public double MaxScale = 8.0;

        // 4) High-res sharpen handling
        public bool AutoDisableSharpenAtHighRes = true;
        public int AutoDisableSharpenWidth = 4000;

        // 5) Display-gain controls after final SIM result.
        //
        // Stronger visualization language: EV means exposure/log2 gain on the
        // internal optical intensity scale. The advanced code converts it to Emgu's
        // linear multiplier as gain = 2^EV. Examples: +3 EV = 8x, +10 EV ~= 1024x.
        public double DisplayEV = 0;

        // Optional display gamma after EV. 1.0 = linear EV mapping and is the
        // strongest brightness option.
        public float DisplayGamma = 1.0f;

        // keep true to avoid negative black speckle and overshoot
        public bool ClampNegativeToZero = true;

        // 6) Optional Input NLM with lock-in ratio-gain reinject
        public bool EnableInputFastNlMeans = false;
        /// <summary>
        /// With AutoScaleWithResolution on, h is multiplied by sqrt(scale) and clamped to 0.6..1.2,
        /// so the default 2.0 ends up as 1.2.
        /// </summary>
        public float InputNlmH = 2.0f;
        /// <summary>
        /// Scaled with resolution, then raised to at least 5 and made odd.
        /// </summary>
        public int InputNlmTemplateWindowSize = 5;
        /// <summary>
        /// Scaled with resolution, raised to at least 11 and made odd; 15 at scale 2 becomes 30 and
        /// then 31.
        /// </summary>
        public int InputNlmSearchWindowSize = 15;
        /// <summary>
        /// Values below 2 are raised to 2 by both NLM helpers, so the NLM itself never runs at full
        /// size.
        /// </summary>
        public int NlmDownsampleFactor = 2;
        // Thread/GPU policy
        // OpenCvThreads: exact OpenCV thread count.
        // Use -1 to force 1 thread when competing with the SIM/camera worker threads.
        public int OpenCvThreads = 2;

        // Requests OpenCV OpenCL/UMat acceleration when the installed Emgu/OpenCV build exposes it.
        public bool EnableOpenClAcceleration = true;

        // When true, ignore builds without the UMat/UseOpenCL API instead of throwing.
        public bool SuppressOpenClErrors = true;

        // Managed worker pool for extra arithmetic loops. Keep at least one core free for UI/camera.
        public bool EnableManagedParallelLoops = true;
        /// <summary>
        /// A positive value is used as the worker count as is; zero or negative selects
        /// ProcessorCount-1, with a minimum of 1.
        /// </summary>
        public int ManagedWorkerThreads = 3;
        /// <summary>
        /// Row loops go parallel only at or above this pixel count: 1024x768 (786,432) qualifies,
        /// 640x480 (307,200) does not.
        /// </summary>
        public int ParallelMinPixels = 500000;

        // Debug prints for resize-specific behavior.
        public bool DebugResizeToConsole { get; set; } = false;
        /// <summary>
        /// Each output sink flag takes effect only while DebugResizeInfo is true.
        /// </summary>
        public bool DebugResizeToDebug { get; set; } = false;

        // Master switch: resize debug output is written only when this is true and Console or Debug output is selected.
        public bool DebugResizeInfo { get; set; } = false;

        // Optional internal upscale: 1.0 = no upscale; 1.5/2.0 = you can set
        public bool EnableEntranceResize = false;
        /// <summary>
        /// Used only when EnableEntranceResize is set and this differs from 1 by more than 1e-9.
        /// New sizes are rounded and kept at least 1 pixel, so 1280x960 at 1.5 gives 1920x1440.
        /// </summary>
        public double EntranceResizeScale = 1.0;
        /// <summary>
        /// Applies to the entrance resize only; the resize back to input size always uses
        /// Inter.Linear.
        /// </summary>
        public Inter EntranceResizeInterpolation = Inter.Area;

        // If false, the final byte image is resized back to the input size.
        // If true, output stays at entrance resolution, avoiding the final resize.
        public bool OutputAtEntranceResolution = false;

        /// <summary>
        /// Runs UnsharpMask8UInPlace after an entrance resize. The byte-input path sharpens only
        /// when restoring the input size; the float paths also sharpen when output stays at
        /// entrance resolution.
        /// </summary>
        public bool AutoSharpenOnResize = true;
        public double ResizeSharpenSigma = 0.8;
        /// <summary>
        /// Unsharp weight: output = (1+amount)*pixel - amount*blur, so with 0.35 a pixel of 100
        /// over a blur of 80 becomes 107.
        /// </summary>
        public double ResizeSharpenAmount = 0.35;

        // 7) Fast Byte mode.
        // When enabled, the float entry point quantizes the 3 frames to byte and runs the classic
        // three-phase RMS, then normalizes/smooths the final byte image if enabled. This avoids the
        // heavy denoise/lock-in tree during Live view.
        public bool EnableFastByteMode = false;

        // Output normalization stretches the final 8-bit image between percentiles.
        // Normalize is useful if your camera 8-bit output is dark, but may hide absolute brightness changes.
        public bool NormalizeFastByteOutput = true;
        /// <summary>
        /// Percentiles run 0..100. The float stretch clamps the low one to 0..20 and the high one
        /// to 50..99.95; the byte histogram stretch only clamps both to 0..100.
        /// </summary>
        public double FastByteOutputLowPercentile = 0.5;
        public double FastByteOutputHighPercentile = 99.7;
        /// <summary>
        /// 8-bit level the high percentile maps to, clamped to 32..255; values above the high
        /// percentile keep rising into the margin and clip only at 255.
        /// </summary>
        public double FastByteOutputHeadroom = 245.0;

        // Byte-mode final cleanup for display. These defaults are intentionally mild:
        // median3 removes isolated speckles while light Gaussian smooths the normalized output.
        public bool FastByteOutputMedianSmooth = true;
        /// <summary>
        /// LegacyFinalSmooth8UInPlace forces this odd and into 3..7.
        /// </summary>
        public int FastByteOutputMedianKernel = 3;
        public bool FastByteOutputLightGaussian = true;
        /// <summary>
        /// The Gaussian step is skipped at or below 0.05.
        /// </summary>
        public double FastByteOutputGaussianSigma = 0.65;
        // Adaptive final denoise after Fast Byte normalization.
        // This is purely display-domain denoise; it does not do shading correction.
        // It smooths isolated salt/noise speckle before the normalized 8-bit image is shown.
        public bool EnableFinalFastDenoise = true;
        // 0 = no final denoise, 1 = replace normalized image with median/Gaussian smoothed image.
        // Values between 0.4 and 0.75 keep most contrast while reducing salt noise.
        public double FinalDenoiseBlend = 0.65;
        // Median is first line of defense for isolated bright/dark stripe pixels.
        public bool FinalDenoiseMedian = true;
        /// <summary>
        /// The final denoise always uses a 3x3 median: smaller values are raised to 3 and larger
        /// ones are cut to 3.
        /// </summary>
        public int FinalDenoiseMedianKernel = 3;
        /// <summary>
        /// Clamped to 1..3 median repetitions.
        /// </summary>
        public int FinalDenoiseMedianPasses = 1;
        // Gaussian is second line of defense for low-grade grain after median.
        public bool FinalDenoiseLightGaussian = false;
        /// <summary>
        /// Clamped to 0.05..0.55 when the Gaussian step is enabled.
        /// </summary>
        public double FinalDenoiseGaussianSigma = 0.45;
        // Optional tiny detail restore. Keep low; large values may reintroduce speckle.
        public bool FinalDenoiseRestoreDetail = false;
        public double FinalDenoiseDetailSigma = 0.75;
        /// <summary>
        /// Skipped at or below 0.001; otherwise clamped to 0..0.2.
        /// </summary>
        public double FinalDenoiseDetailAmount = 0.12;

        // 8) Lock-in style demodulation normalization. This directly addresses
        // out-of-focus vertical-band over-visibility: the recovered stripe/defocus
        // amplitude is normalized by the same-pixel illumination/wide-field baseline,
        // then reinjected multiplicatively. Bright/blur-band contrast is compressed
        // while dark backgrounds are protected by the floor.
        public bool EnableLockInDcNormalization = true;
        /// <summary>
        /// Lower bound on the blurred mean before dividing by it, so pixels whose mean is near zero
        /// divide by 2 instead of by almost nothing.
        /// </summary>
        public float LockInDcFloor = 2.0f;
        /// <summary>
        /// Mix between no reweighting (0) and full amplitude/baseline scaling (1): gain = (1-s) +
        /// s*amplitude/baseline.
        /// </summary>
        public float LockInWeightStrength = 0.85f;
        /// <summary>
        /// Blur of the baseline, applied before the floor; 0 or less uses the unblurred mean. Not
        /// scaled with resolution.
        /// </summary>
        public double LockInDcSigma = 2.0;
    }

    // Compatibility wrappers matching the CameraControl.cs calling patterns.
    public static Image<Gray, byte> RunSimCalculation(Image<Gray, float>[] imgs, SimProcessingParameters p, bool showStages = false)
    {
        // Uses the first three elements; any further entries are ignored.
        return RunSimCalculation(imgs[0], imgs[1], imgs[2], p, showStages);
    }

    public static Image<Gray, byte> CombineImages(Image<Gray, float> phase1, Image<Gray, float> phase2, Image<Gray, float> phase3, double resize01 = 1.0)
    {
        using (Image<Gray, float> meanF = (phase1 + phase2 + phase3).Mul(1.0f / 3.0f))
        {
            Image<Gray, byte> meanB = new Image<Gray, byte>(meanF.Size);
            for (int y = 0; y < meanF.Height; y++)
            {
                for (int x = 0; x < meanF.Width; x++)
                {
                    float v = meanF.Data[y, x, 0];
                    if (v < 0) v = 0;
                    if (v > 255) v = 255;
                    meanB.Data[y, x, 0] = (byte)(v + 0.5f);
                }
            }
            return meanB;
        }
    }

    public static Image<Gray, byte> CombineImages(Image<Gray, byte> phase1, Image<Gray, byte> phase2, Image<Gray, byte> phase3, double resize01 = 1.0)
    {
        // All three frames are read with phase1's width and height, so they must share its size.
        Image<Gray, byte> meanB = new Image<Gray, byte>(phase1.Size);

        int w = phase1.Width;
        int h = phase1.Height;

        byte[,,] d1 = phase1.Data;
        byte[,,] d2 = phase2.Data;
        byte[,,] d3 = phase3.Data;
        byte[,,] d = meanB.Data;

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // The int sum holds the exact 0..765 total. Adding 0.5 before truncation rounds to
                // nearest: 1+1+2=4 gives 1.33 and stores 1, and 2+2+1=5 gives 1.67 and stores 2.
                int sum = (int)d1[y, x, 0] + (int)d2[y, x, 0] + (int)d3[y, x, 0];
                int v = (int)((sum / 3.0) + 0.5);
                d[y, x, 0] = (byte)v;
            }
        }

        return meanB;
    }


    public static Image<Gray, byte> CombineImages(List<Image<Gray, float>> phase, double resize01 = 1.0)
    {
        // Forwards the first three list items.
        return CombineImages(phase[0], phase[1], phase[2], resize01);
    }

    public static Image<Gray, byte> CombineImages(List<Image<Gray, byte>> phase1)
    {
        return CombineImages(phase1[0], phase1[1], phase1[2], 1.0);
    }

    public static Image<Gray, byte> CombineImages(List<Image<Gray, float>> phase1)
    {
        return CombineImages(phase1[0], phase1[1], phase1[2], 1.0);
    }

    /// <summary>
    /// Writes only when DebugResizeInfo is set; each sink flag then adds its own output, so both,
    /// one or neither may be written.
    /// </summary>
    private static void DebugResize(SimProcessingParameters p, string message)
    {
        if (p == null || !p.DebugResizeInfo) return;
        if (p.DebugResizeToConsole) Console.WriteLine("[SIM Resize] " + message);
        if (p.DebugResizeToDebug) Debug.WriteLine("[SIM Resize] " + message);
    }

    /// <summary>
    /// Worker count shared by the row loops and by the three-way per-frame denoise.
    /// </summary>
    private static int GetWorkerCount(SimProcessingParameters p)
    {
        int requested = p != null ? p.ManagedWorkerThreads : 0;
        if (requested > 0) return Math.Max(1, requested);

        // Safe default: use all logical processors except one for UI/camera responsiveness.
        int logical = Environment.ProcessorCount;
        // A single-core machine gets one worker; an 8-core machine gets 7.
        if (logical <= 1) return 1;
        return Math.Max(1, logical - 1);
    }

    /// <summary>
    /// Parallel row loops need a parameter object, the managed-loop switch, more than one worker,
    /// and at least ParallelMinPixels pixels, where a zero or negative threshold counts as 1.
    /// </summary>
    private static bool ShouldUseParallelLoops(SimProcessingParameters p, int width, int height)
    {
        if (p == null) return false;
        if (!p.EnableManagedParallelLoops) return false;
        if (GetWorkerCount(p) <= 1) return false;

        // Multiplying as long keeps very large frames from overflowing int.
        long pixels = (long)Math.Max(0, width) * (long)Math.Max(0, height);
        return pixels >= Math.Max(1, p.ParallelMinPixels);
    }

    /// <summary>
    /// Caps concurrency at GetWorkerCount. Used both for row loops and for the Parallel.Invoke that
    /// pre-denoises the three frames.
    /// </summary>
    private static ParallelOptions MakeParallelOptions(SimProcessingParameters p)
    {
        return new ParallelOptions
        {
            MaxDegreeOfParallelism = GetWorkerCount(p)
        };
    }

    /// <summary>
    /// Writes OpenCV's thread count and OpenCL flag. CvInvoke.NumThreads is static, so the value
    /// stays in force after the call and is shared with every other OpenCV user in the process.
    /// Each processing entry calls this with its scaled parameters.
    /// </summary>
    private static void ApplyOpenCvThreading(SimProcessingParameters p)
    {
        if (p == null) return;

        // OpenCvThreads: >0 = exact thread count, -1 = force 1 thread.
        int threads = p.OpenCvThreads;
        // -1 and any other negative value become 1; zero is passed through unchanged.
        if (threads < 0) threads = 1;
        CvInvoke.NumThreads = threads;

        TrySetOpenClAcceleration(p.EnableOpenClAcceleration, p.SuppressOpenClErrors);
    }

    /// <summary>
    /// Tries a writable static bool UseOpenCL property first, then a static SetUseOpenCL(bool)
    /// method, both by reflection. When neither exists the call does nothing even with
    /// suppressErrors false; only exceptions from reflection or from the setter are rethrown.
    /// </summary>
    private static void TrySetOpenClAcceleration(bool enable, bool suppressErrors)
    {
        try
        {
            Type t = typeof(CvInvoke);

            var prop = t.GetProperty("UseOpenCL",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

            if (prop != null && prop.CanWrite && prop.PropertyType == typeof(bool))
            {
                prop.SetValue(null, enable, null);
                return;
            }

            var m = t.GetMethod("SetUseOpenCL",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                null,
                new Type[] { typeof(bool) },
                null);

            if (m != null)
            {
                m.Invoke(null, new object[] { enable });
                return;
            }
        }
        catch
        {
            // A bare throw rethrows with the original stack trace.
            if (!suppressErrors) throw;
        }
    }
    // CameraControl.cs byte-array wrapper.
    public static Image<Gray, byte> RunSimCalculation(Image<Gray, byte>[] imgs, SimProcessingParameters p, bool showStages = false)
    {
        // Checks for null and for fewer than three frames before indexing.
        if (imgs == null) throw new ArgumentNullException("imgs");
        if (imgs.Length < 3) throw new ArgumentException("Need 3 images.", "imgs");
        return RunSimCalculation(imgs[0], imgs[1], imgs[2], p, showStages);
    }

    // CameraControl.cs byte-image main call.
    // This overload lets CameraControl enable Fast Byte mode directly, without converting byte -> float in app code.
    public static Image<Gray, byte> RunSimCalculation(Image<Gray, byte> img1, Image<Gray, byte> img2, Image<Gray, byte> img3, SimProcessingParameters p, bool showStages = false)
    {
        // Byte input always goes to the integer path, whatever EnableFastByteMode says.
        return RunSimCalculation_FastByte(img1, img2, img3, p, showStages);
    }

    /// <summary>
    /// Byte pipeline: optional entrance resize, parameter scaling, optional NLM, integer
    /// demodulation, 8-bit EV/gamma table, optional restore with sharpening, then optional stretch
    /// and smoothing. wide1..wide3 hold only images this method created (resized or cloned frames),
    /// so the finally block disposes exactly those and never the caller's frames.
    /// </summary>
    private static Image<Gray, byte> RunSimCalculation_FastByte(
        Image<Gray, byte> img1,
        Image<Gray, byte> img2,
        Image<Gray, byte> img3,
        SimProcessingParameters p,
        bool showStages = false)
    {
        if (p == null) throw new ArgumentNullException("p");
        if (img1 == null) throw new ArgumentNullException("img1");
        if (img2 == null) throw new ArgumentNullException("img2");
        if (img3 == null) throw new ArgumentNullException("img3");
        // Equal sizes are required because every later per-pixel loop indexes all three frames
        // with the first frame's width and height.
        if (img1.Size != img2.Size || img1.Size != img3.Size) throw new ArgumentException("All input images must have the same size.");

        Image<Gray, byte> wide1 = null;
        Image<Gray, byte> wide2 = null;
        Image<Gray, byte> wide3 = null;

        try
        {
            Size originalSize = img1.Size;
            DebugResize(p, string.Format("[FAST BYTE] Input size: {0}x{1}", img1.Width, img1.Height));
            DebugResize(p, string.Format("[FAST BYTE] EnableEntranceResize: {0}", p.EnableEntranceResize));
            DebugResize(p, string.Format("[FAST BYTE] EntranceResizeScale: {0}", p.EntranceResizeScale));
            DebugResize(p, string.Format("[FAST BYTE] OutputAtEntranceResolution: {0}", p.OutputAtEntranceResolution));

            Image<Gray, byte> p1 = img1;
            Image<Gray, byte> p2 = img2;
            Image<Gray, byte> p3 = img3;
            bool upscaled = false;

            // Fast byte mode keeps the entrance-resize knob but defaults it off.
            // Do not use large upscale scales for 60 fps live view unless the camera/PC can handle it.
            if (p.EnableEntranceResize && Math.Abs(p.EntranceResizeScale - 1.0) > 1e-9)
            {
                double s = p.EntranceResizeScale;
                // Rounded new size with a 1-pixel minimum; scales below 1 shrink the frames and
                // scales above 1 enlarge them, e.g. 1280 at 0.5 gives 640.
                int sw = Math.Max(1, (int)Math.Round(img1.Width * s));
                int sh = Math.Max(1, (int)Math.Round(img1.Height * s));
                Size small = new Size(sw, sh);

                wide1 = ResizeByte(img1, small, p.EntranceResizeInterpolation);
                wide2 = ResizeByte(img2, small, p.EntranceResizeInterpolation);
                wide3 = ResizeByte(img3, small, p.EntranceResizeInterpolation);

                p1 = wide1;
                p2 = wide2;
                p3 = wide3;
                upscaled = true;
            }

            // Scaling is measured on the frames actually processed, so an entrance resize also
            // changes sigmas and NLM windows.
            SimProcessingParameters p1par = PrepareScaledParameters(p, p1);
            ApplyOpenCvThreading(p1par);

            // Input NLM writes into the frames it is handed, so without entrance resize it works
            // on copies and the caller's frames stay as they were.
            if (p1par.EnableInputFastNlMeans && !upscaled)
            {
                p1 = wide1 = img1.Clone();
                p2 = wide2 = img2.Clone();
                p3 = wide3 = img3.Clone();
            }
            // Does nothing unless NLM is enabled; when it runs it writes into p1..p3 in place.
            ApplyOptionalInputNlm_ByteFast(ref p1, ref p2, ref p3, p1par);

            // byteResult is disposed when this using ends, so every return below hands out a new
            // image: a Clone, a normalized copy, or a copy of restored.
            using (Image<Gray, byte> byteResult = Demodulate3Phase_ByteFast(p1, p2, p3, p1par))
            {
                // With NormalizeFastByteOutput on, the later stretch maps whatever range this
                // produces onto 0..headroom, so a pure EV gain changes the final image mainly
                // through the levels it clips at 255.
                ApplyDisplayEVGamma8UInPlace(byteResult, p1par.DisplayEV, p1par.DisplayGamma);

                // Restore only when the frames were resized and entrance-resolution output is not
                // requested; sharpening in this path runs only on the restored image.
                if (!p1par.OutputAtEntranceResolution && upscaled)
                {
                    using (Image<Gray, byte> restored = ResizeByte(byteResult, originalSize, Inter.Linear))
                    {
                        if (p1par.AutoSharpenOnResize)
                            UnsharpMask8UInPlace(restored, p1par.ResizeSharpenSigma, p1par.ResizeSharpenAmount);

                        if (p1par.NormalizeFastByteOutput)
                            return NormalizeAndSmoothFastByteOutput(restored, p1par);
                        // restored is disposed by its using, so a copy is returned.
                        return restored.Clone();
                    }
                }

                if (p1par.NormalizeFastByteOutput)
                    return NormalizeAndSmoothFastByteOutput(byteResult, p1par);
                return byteResult.Clone();
            }
        }
        finally
        {
            wide1?.Dispose();
            wide2?.Dispose();
            wide3?.Dispose();
        }
    }

    /// <summary>
    /// Float entry. With EnableFastByteMode set it hands off to the quantized path. Otherwise it
    /// optionally resizes, scales parameters, applies optional NLM, runs lock-in demodulation,
    /// EV/gamma and byte conversion, restores the input size when needed, and optionally stretches
    /// and smooths. The caller's frames are never written or disposed.
    /// </summary>
    public static Image<Gray, byte> RunSimCalculation(Image<Gray, float> img1, Image<Gray, float> img2, Image<Gray, float> img3, SimProcessingParameters p, bool showStages = false)
    {
        if (p == null) throw new ArgumentNullException("p");

        // Precondition: three non-null frames of one size.
        Size originalSize = img1.Size;

        // Fast byte mode: keep the original 8-bit SIM stripe-data logic, with optional entrance resize.
        // Direct phase and SINO/blur view use the same SineWave sinusoidal-wave/texture-
        // removal algorithm. Byte mode is still faster because it uses 8-bit integer
        // arithmetic and, optionally, internal entrance resize.
        if (p.EnableFastByteMode)
        {
           // This line goes to the console whenever DebugResizeInfo is set, independent of the two
           // sink flags used by DebugResize.
           if (p.DebugResizeInfo) Console.WriteLine("FastModeEnabled");
            return RunSimCalculation_FastOldLogic(img1, img2, img3, p, showStages);
        }
        else
        {
          if (p.DebugResizeInfo) Console.WriteLine("FastModeDisabled");
        }


        Image<Gray, float> p1 = img1;
        Image<Gray, float> p2 = img2;
        Image<Gray, float> p3 = img3;
        bool upscaled = false;

        // Original behaviour by default: no internal upscale.
        // If EnableEntranceResize=true and scale=1.5/2.0, the heavy SIM math runs at
        // the larger internal size, then the final result is usually resized back down.
        if (p.EnableEntranceResize && Math.Abs(p.EntranceResizeScale - 1.0) > 1e-9)
        {
            double s = p.EntranceResizeScale;
            int sw = Math.Max(1, (int)Math.Round(img1.Width * s));
            int sh = Math.Max(1, (int)Math.Round(img1.Height * s));
            Size big = new Size(sw, sh);

            // p1..p3 now refer to resized copies owned here and disposed in finally because
            // upscaled is true.
            p1 = ResizeFloat(img1, big, p.EntranceResizeInterpolation);
            p2 = ResizeFloat(img2, big, p.EntranceResizeInterpolation);
            p3 = ResizeFloat(img3, big, p.EntranceResizeInterpolation);

            upscaled = true;
        }

        // Detection must happen after p1/p2/p3 are known, so parameters match the processed resolution.
        SimProcessingParameters sp = PrepareScaledParameters(p, p1);
        ApplyOpenCvThreading(sp);

        // wide1..wide3 start as aliases of p1..p3; ApplyOptionalInputNlm may replace them with new
        // images, and the ReferenceEquals checks in finally dispose only those replacements.
        Image<Gray, float> wide1 = p1;
        Image<Gray, float> wide2 = p2;
        Image<Gray, float> wide3 = p3;

        try
        {
            ApplyOptionalInputNlm(ref wide1, ref wide2, ref wide3, sp);

            // sim and disp are new images released by their usings; only the byte image leaves
            // this block.
            using (Image<Gray, float> sim = Demodulate3Phase_LockInAdapted(wide1, wide2, wide3, sp))
            {
                using (Image<Gray, float> disp = ApplyDisplayEVGamma(sim, sp.DisplayEV, sp.DisplayGamma, sp.ClampNegativeToZero))
                {
                    // With normalization on, the float result is stretched here from sampled
                    // percentiles, and the bytes are stretched again from their own histogram by
                    // NormalizeAndSmoothFastByteOutput below, which also applies the final
                    // smoothing. With it off, values are only clamped to 0..255 and rounded.
                    Image<Gray, byte> byteResult = sp.NormalizeFastByteOutput
                        ? FloatToByte_NormaliseFloatOutput(disp, sp)
                        : FloatToByte_ExactLegacy(disp);

                    if (!sp.OutputAtEntranceResolution && upscaled)
                    {
                        // byteResult is released once the restored copy exists; restored is either
                        // returned or, when normalized, disposed after its normalized copy is
                        // made.
                        using (byteResult)
                        {
                            Image<Gray, byte> restored = ResizeByte(byteResult, originalSize, Inter.Linear);

                            if (sp.AutoSharpenOnResize)
                                UnsharpMask8UInPlace(restored, sp.ResizeSharpenSigma, sp.ResizeSharpenAmount);

                            if (sp.NormalizeFastByteOutput)
                            {
                                using (restored)
                                    return NormalizeAndSmoothFastByteOutput(restored, sp);
                            }

                            return restored;
                        }
                    }

                    // Sharpening also runs when the result stays at entrance resolution, as long
                    // as an entrance resize happened.
                    if (upscaled && sp.AutoSharpenOnResize)
                        UnsharpMask8UInPlace(byteResult, sp.ResizeSharpenSigma, sp.ResizeSharpenAmount);

                    if (sp.NormalizeFastByteOutput)
                    {
                        using (byteResult)
                            return NormalizeAndSmoothFastByteOutput(byteResult, sp);
                    }

                    return byteResult;
                }
            }
        }
        finally
        {
            if (!ReferenceEquals(wide1, p1) && wide1 != null) wide1.Dispose();
            if (!ReferenceEquals(wide2, p2) && wide2 != null) wide2.Dispose();
            if (!ReferenceEquals(wide3, p3) && wide3 != null) wide3.Dispose();

            // p1..p3 are resized copies only when upscaled; otherwise they are the caller's frames
            // and must stay alive.
            if (upscaled)
            {
                p1.Dispose();
                p2.Dispose();
                p3.Dispose();
            }
        }
    }

    // ============================================================
    // Optional 8-bit SIM path: inputs are quantized to byte first,
    // then combined with the classic three-phase RMS.
    // ============================================================
    private static Image<Gray, byte> RunSimCalculation_FastOldLogic(
        Image<Gray, float> img1,
        Image<Gray, float> img2,
        Image<Gray, float> img3,
        SimProcessingParameters p,
        bool showStages = false)
    {
        // All six byte images are owned here: byte1..byte3 are the quantized inputs and
        // wide1..wide3 the optional resized versions. The finally block releases whichever were
        // created.
        Image<Gray, byte> byte1 = null;
        Image<Gray, byte> byte2 = null;
        Image<Gray, byte> byte3 = null;
        Image<Gray, byte> wide1 = null;
        Image<Gray, byte> wide2 = null;
        Image<Gray, byte> wide3 = null;

        try
        {
            // Quantization clamps to 0..255 and rounds, so float detail below one level, or
            // outside that range, is gone before demodulation.
            byte1 = FloatToByte_ExactLegacy(img1);
            byte2 = FloatToByte_ExactLegacy(img2);
            byte3 = FloatToByte_ExactLegacy(img3);

            Image<Gray, byte> q1 = byte1;
            Image<Gray, byte> q2 = byte2;
            Image<Gray, byte> q3 = byte3;
            bool upscaled = false;

            Size originalSize = img1.Size;
            DebugResize(p, string.Format("[FAST OLD] Input size: {0}x{1}", img1.Width, img1.Height));
            DebugResize(p, string.Format("[FAST OLD] EnableEntranceResize: {0}", p.EnableEntranceResize));
            DebugResize(p, string.Format("[FAST OLD] EntranceResizeScale: {0}", p.EntranceResizeScale));
            DebugResize(p, string.Format("[FAST OLD] OutputAtEntranceResolution: {0}", p.OutputAtEntranceResolution));

            if (p.EnableEntranceResize && Math.Abs(p.EntranceResizeScale - 1.0) > 1e-9)
            {
                double s = p.EntranceResizeScale;
                int sw = Math.Max(1, (int)Math.Round(img1.Width * s));
                int sh = Math.Max(1, (int)Math.Round(img1.Height * s));
                Size big = new Size(sw, sh);

                wide1 = ResizeByte(byte1, big, p.EntranceResizeInterpolation);
                wide2 = ResizeByte(byte2, big, p.EntranceResizeInterpolation);
                wide3 = ResizeByte(byte3, big, p.EntranceResizeInterpolation);

                q1 = wide1;
                q2 = wide2;
                q3 = wide3;
                upscaled = true;
            }

            // In this path the scaled parameters affect only threading, EV/gamma, restore,
            // sharpening and normalization; no bilateral, NLM, adaptive or lock-in step runs.
            SimProcessingParameters p1par = PrepareScaledParameters(p, q1);
            ApplyOpenCvThreading(p1par);
            // Back to float for the OpenCV arithmetic; every value is a whole number in 0..255 at
            // this point.
            using (Image<Gray, float> f1 = q1.Convert<Gray, float>())
            using (Image<Gray, float> f2 = q2.Convert<Gray, float>())
            using (Image<Gray, float> f3 = q3.Convert<Gray, float>())
            using (Image<Gray, float> sim = CalculateStructuredLight_Blocking(f1, f2, f3))
            {
                using (Image<Gray, float> disp = ApplyDisplayEVGamma(
                    sim,
                    p1par.DisplayEV,
                    p1par.DisplayGamma,
                    p1par.ClampNegativeToZero))
                {
                    // No float-side stretch here: the amplitude is clamped to 0..255 and rounded,
                    // and only the byte histogram stretch below, if enabled, rescales it.
                    Image<Gray, byte> byteResult2 = FloatToByte_ExactLegacy(disp);

                    if (!p1par.OutputAtEntranceResolution && upscaled)
                    {
                        using (byteResult2)
                        {
                            Image<Gray, byte> restored = ResizeByte(byteResult2, originalSize, Inter.Linear);

                            if (p1par.AutoSharpenOnResize)
                                UnsharpMask8UInPlace(restored, p1par.ResizeSharpenSigma, p1par.ResizeSharpenAmount);

                            if (p1par.NormalizeFastByteOutput)
                            {
                                using (restored)
                                    return NormalizeAndSmoothFastByteOutput(restored, p1par);
                            }

                            return restored;
                        }
                    }

                    if (upscaled && p1par.AutoSharpenOnResize)
                        UnsharpMask8UInPlace(byteResult2, p1par.ResizeSharpenSigma, p1par.ResizeSharpenAmount);

                    if (p1par.NormalizeFastByteOutput)
                    {
                        using (byteResult2)
                            return NormalizeAndSmoothFastByteOutput(byteResult2, p1par);
                    }

                    return byteResult2;
                }
            }
        }
        finally
        {
            wide1?.Dispose();
            wide2?.Dispose();
            wide3?.Dispose();
            byte1?.Dispose();
            byte2?.Dispose();
            byte3?.Dispose();
        }
    }

    /// <summary>
    /// Returns a new image holding (img1-img2)^2; the subtraction allocates it and Pow squares it
    /// in place.
    /// </summary>
    private static Image<Gray, float> SimFunc1(Image<Gray, float> img1, Image<Gray, float> img2)
    {
        Image<Gray, float> result = img1 - img2;
        CvInvoke.Pow(result, 2, result);
        return result;
    }

    /// <summary>
    /// After a 3x3 Gaussian on copies, computes sqrt((A-B)^2+(A-C)^2+(B-C)^2) per pixel, which is
    /// zero where the frames agree. For three cosine samples 120 degrees apart it equals 3/sqrt(2),
    /// about 2.12, times the modulation amplitude. A=200 and B=C=100 give sqrt(20000), about 141.
    /// All temporaries are disposed before returning.
    /// </summary>
    public static Image<Gray, float> CalculateStructuredLight_Blocking(Image<Gray, float> imageA, Image<Gray, float> imageB, Image<Gray, float> imageC)
    {
        Image<Gray, float> result = new Image<Gray, float>(imageA.Size);
        Image<Gray, float> imageA2 = PreprocessImage(imageA);
        Image<Gray, float> imageB2 = PreprocessImage(imageB);
        Image<Gray, float> imageC2 = PreprocessImage(imageC);

        Image<Gray, float> temp1 = SimFunc1(imageA2, imageB2);
        Image<Gray, float> temp2 = SimFunc1(imageA2, imageC2);
        Image<Gray, float> temp3 = SimFunc1(imageB2, imageC2);

        // The blurred copies are not needed once the three squared differences exist.
        imageA2.Dispose();
        imageB2.Dispose();
        imageC2.Dispose();

        CvInvoke.Add(temp1, temp2, result);
        CvInvoke.Add(result, temp3, result);

        temp1.Dispose();
        temp2.Dispose();
        temp3.Dispose();

        // A sum of squares is never negative, so the square root is always defined.
        CvInvoke.Sqrt(result, result);
        return result;
    }

    private static Image<Gray, float> PreprocessImage(Image<Gray, float> image)
    {
        // Blurs a copy, so the caller's image is left as it was.
        Image<Gray, float> copy = image.Convert<Gray, float>();
        // A fixed 3x3 kernel with sigma 0, which OpenCV derives from the kernel size, so this
        // smoothing does not follow resolution.
        CvInvoke.GaussianBlur(copy, copy, new Size(3, 3), 0, 0, BorderType.Reflect101);
        return copy;
    }

    /// <summary>
    /// Parameter-free preview: quantizes each float frame to bytes, then computes the amplitude
    /// through a display table. There is no denoise, resize, thread setup or normalization, and the
    /// byte copies are disposed before returning.
    /// </summary>
    public static Image<Gray, byte> RunSimCalculation_ViewFast(
        Image<Gray, float> img1,
        Image<Gray, float> img2,
        Image<Gray, float> img3,
        double displayEV = 0.0,
        double displayGamma = 1.0)
    {
        if (img1 == null) throw new ArgumentNullException("img1");
        if (img2 == null) throw new ArgumentNullException("img2");
        if (img3 == null) throw new ArgumentNullException("img3");
        if (img1.Width != img2.Width || img1.Width != img3.Width ||
            img1.Height != img2.Height || img1.Height != img3.Height)
            throw new ArgumentException("All input images must have the same size.");

        using (Image<Gray, byte> byte1 = FloatToByte_ExactLegacy(img1))
        using (Image<Gray, byte> byte2 = FloatToByte_ExactLegacy(img2))
        using (Image<Gray, byte> byte3 = FloatToByte_ExactLegacy(img3))
            return Demodulate3PhasePreview_Byte(byte1, byte2, byte3, displayEV, displayGamma);
    }

    // Preview amplitude: sqrt((2a-b-c)^2 + 3(b-c)^2) / 2, mapped through the display LUT.
    private static unsafe Image<Gray, byte> Demodulate3PhasePreview_Byte(
        Image<Gray, byte> img1,
        Image<Gray, byte> img2,
        Image<Gray, byte> img3,
        double displayEV,
        double displayGamma)
    {
        int width = img1.Width;
        int height = img1.Height;
        Image<Gray, byte> result = new Image<Gray, byte>(width, height);
        // The table is built once per call, so the per-pixel loop needs a single lookup for both
        // EV and gamma.
        byte[] lut = BuildDisplayLut(displayEV, displayGamma);

        // Raw pointers walk each buffer row by row, addressed with WidthStep because rows can be
        // padded past width bytes.
        byte* base1 = (byte*)img1.MIplImage.ImageData.ToPointer();
        byte* base2 = (byte*)img2.MIplImage.ImageData.ToPointer();
        byte* base3 = (byte*)img3.MIplImage.ImageData.ToPointer();
        byte* baseOut = (byte*)result.MIplImage.ImageData.ToPointer();

        int step1 = img1.MIplImage.WidthStep;
        int step2 = img2.MIplImage.WidthStep;
        int step3 = img3.MIplImage.WidthStep;
        int stepOut = result.MIplImage.WidthStep;

        for (int y = 0; y < height; y++)
        {
            byte* row1 = base1 + y * step1;
            byte* row2 = base2 + y * step2;
            byte* row3 = base3 + y * step3;
            byte* rowOut = baseOut + y * stepOut;

            for (int x = 0; x < width; x++)
            {
                int a = row1[x];
                int b = row2[x];
                int c = row3[x];

                // g and r are the two quadrature components. For cosine samples 120 degrees apart,
                // sqrt(g^2+3r^2) is 3 times the modulation amplitude, so halving gives 1.5 times
                // it. Example: a=200 and b=c=100 give g=200, r=0, amp 200 and v 100.
                int g = 2 * a - b - c;
                int r = b - c;

                double amp = Math.Sqrt(g * g + 3.0 * r * r);
                // Math.Round rounds halves to even, so 100.5 becomes 100 and 101.5 becomes 102.
                int v = (int)Math.Round(amp * 0.5);
                if (v < 0) v = 0;
                if (v > 255) v = 255;

                rowOut[x] = lut[v];
            }
        }

        return result;
    }

    /// <summary>
    /// Maps each level i to 255*(min(i*2^EV,255)/255)^gamma, rounded. With EV 1 and gamma 1, 100
    /// maps to 200 and every level from 128 up clips to 255. A non-positive gamma falls back to 1.
    /// Unlike ApplyDisplayEVGamma8UInPlace, the power is always taken, and with gamma 1 it leaves
    /// values unchanged.
    /// </summary>
    private static byte[] BuildDisplayLut(double displayEV, double displayGamma)
    {
        if (displayGamma <= 0.0) displayGamma = 1.0;

        double gain = Math.Pow(2.0, displayEV);
        byte[] lut = new byte[256];

        for (int i = 0; i < 256; i++)
        {
            double v = i * gain;
            if (v < 0.0) v = 0.0;
            if (v > 255.0) v = 255.0;

            double n = v / 255.0;
            double g = Math.Pow(n, displayGamma);

            int o = (int)Math.Round(g * 255.0);
            if (o < 0) o = 0;
            if (o > 255) o = 255;
            lut[i] = (byte)o;
        }

        return lut;
    }

    /// <summary>
    /// Denoises the mean of the three frames at reduced resolution and adds the per-pixel
    /// correction (denoised minus mean) to each frame in place. Since all three get the same
    /// correction, it cancels in any difference between frames except where clipping at 0 or 255
    /// alters one of them.
    /// </summary>
    private static void ApplyOptionalInputNlm_ByteFast(
        ref Image<Gray, byte> img1,
        ref Image<Gray, byte> img2,
        ref Image<Gray, byte> img3,
        SimProcessingParameters p)
    {
        if (p == null || !p.EnableInputFastNlMeans) return;

        using (Image<Gray, byte> wide = Average3_8U(img1, img2, img3))
        using (Image<Gray, byte> wideDenoised = FastNlMeansHalfRes_8U(
                   wide,
                   p.InputNlmH,
                   p.InputNlmTemplateWindowSize,
                   p.InputNlmSearchWindowSize,
                   p.NlmDownsampleFactor))
        {
            ApplyDelta3_8U_InPlace(img1, img2, img3, wide, wideDenoised);
        }
    }

    /// <summary>
    /// Pre-denoises each frame on its own task, then computes an integer amplitude per pixel from
    /// the three shading-corrected frames. Returns a new image the caller disposes; the
    /// intermediates are released in finally even if demodulation throws.
    /// </summary>
    private static Image<Gray, byte> Demodulate3Phase_ByteFast(
        Image<Gray, byte> I1,
        Image<Gray, byte> I2,
        Image<Gray, byte> I3,
        SimProcessingParameters p)
    {
        if (I1 == null || I2 == null || I3 == null) return null;

        Image<Gray, byte> p1 = null, p2 = null, p3 = null;

        // Parallel.Invoke runs whatever ShouldUseParallelLoops says; only its degree is limited by
        // the worker count.
        Parallel.Invoke(
            MakeParallelOptions(p),
            () => p1 = PreDenoisePhase_ForDemod_8U(I1, p),
            () => p2 = PreDenoisePhase_ForDemod_8U(I2, p),
            () => p3 = PreDenoisePhase_ForDemod_8U(I3, p));

        try
        {
            Image<Gray, byte> out8 = new Image<Gray, byte>(I1.Size);
            byte[,,] d1 = p1.Data;
            byte[,,] d2 = p2.Data;
            byte[,,] d3 = p3.Data;
            byte[,,] d = out8.Data;

            // Integer amplitude: A = (2*I1 - I2 - I3)/3, B = (I3 - I2)/sqrt(3) with 148/256 ~ 1/sqrt(3).
            Action<int> processRow = y =>
            {
                for (int x = 0; x < out8.Width; x++)
                {
                    int a = d1[y, x, 0];
                    int b = d2[y, x, 0];
                    int c = d3[y, x, 0];

                    // DivRoundTowardZero rounds to nearest with halves away from zero, so 200/3
                    // gives 67 and -200/3 gives -67. With a=200 and b=c=100 this gives g=67, r=0
                    // and amp 67. For ideal cosine samples sqrt(g^2+r^2) equals the modulation
                    // amplitude, two thirds of the preview's scale.
                    int g = DivRoundTowardZero(2 * a - b - c, 3);
                    // 148/256 = 0.578 approximates 1/sqrt(3) = 0.577; c-b=50 gives 7400, which
                    // rounds to 29.
                    int r = DivRoundTowardZero((c - b) * 148, 256);

                    // The radicand stays small because |g| is at most 170 and |r| at most 147.
                    // IntSqrt truncates, so the amplitude is floored rather than rounded.
                    int amp = IntSqrt(g * g + r * r);
                    if (amp < 0) amp = 0;
                    if (amp > 255) amp = 255;
                    d[y, x, 0] = (byte)amp;
                }
            };

            if (ShouldUseParallelLoops(p, out8.Width, out8.Height))
            {
                Parallel.For(0, out8.Height, MakeParallelOptions(p), processRow);
            }
            else
            {
                for (int y = 0; y < out8.Height; y++)
                    processRow(y);
            }

            return out8;
        }
        finally
        {
            p1?.Dispose();
            p2?.Dispose();
            p3?.Dispose();
        }
    }

    /// <summary>
    /// Bilateral denoise, then subtraction of a ShadingSigma Gaussian of the denoised frame, stored
    /// with a 128 offset and clamped to 0..255, so residuals beyond -128..+127 clip where the float
    /// version keeps them. Returns a new image; with pre-denoise off it returns a clone, so the
    /// caller can always dispose the result.
    /// </summary>
    private static Image<Gray, byte> PreDenoisePhase_ForDemod_8U(Image<Gray, byte> src, SimProcessingParameters p)
    {
        if (src == null) return null;
        if (!p.EnableImageDenoiseBeforeRMS)
            return src.Clone();

        using (Image<Gray, byte> denoised = BilateralDenoise_SimSafe_8U(
                   src,
                   p,
                   p.BilateralRefWidth,
                   p.BilateralBaseD,
                   p.BilateralBaseSigmaSpace,
                   p.BilateralSigmaColor,
                   p.BilateralMaxSigmaSpace))
        using (Image<Gray, byte> baseLowPass = denoised.Clone())
        {
            // baseLowPass is cloned only to get the right size and type; the blur overwrites its
            // content.
            CvInvoke.GaussianBlur(denoised, baseLowPass, new Size(0, 0), p.ShadingSigma, 0,
                                  BorderType.Reflect101);

            Image<Gray, byte> out8 = new Image<Gray, byte>(src.Size);
            byte[,,] den = denoised.Data;
            byte[,,] low = baseLowPass.Data;
            byte[,,] dst = out8.Data;

            Action<int> processRow = y =>
            {
                for (int x = 0; x < out8.Width; x++)
                {
                    // Subtracting the low-pass removes shading. In 8 bits the signed residual is kept
                    // around mid-grey (128); the demodulation uses only differences between phases,
                    // so the offset drops out, as in the signed float path.
                    int v = den[y, x, 0] - low[y, x, 0] + 128;
                    if (v < 0) v = 0;
                    if (v > 255) v = 255;
                    dst[y, x, 0] = (byte)v;
                }
            };

            if (ShouldUseParallelLoops(p, out8.Width, out8.Height))
            {
                Parallel.For(0, out8.Height, MakeParallelOptions(p), processRow);
            }
            else
            {
                for (int y = 0; y < out8.Height; y++)
                    processRow(y);
            }

            return out8;
        }
    }

    /// <summary>
    /// Same sizing rules as the float BilateralDenoise_SimSafe applied to 8-bit frames, where
    /// sigmaColor is in gray levels. Always returns a new image.
    /// </summary>
    private static Image<Gray, byte> BilateralDenoise_SimSafe_8U(
        Image<Gray, byte> src,
        SimProcessingParameters p,
        int refWidth,
        int baseD,
        double baseSigmaSpace,
        double sigmaColor,
        double maxSigmaSpace)
    {
        if (src == null) return null;

        // Plain width ratio without the MinScale/MaxScale clamp of PrepareScaledParameters, so
        // narrow frames get smaller kernels; 512 wide with ref 1024 gives 0.5.
        double scale = (double)src.Width / (double)Math.Max(1, refWidth);

        double sigSpace = baseSigmaSpace * scale;
        if (sigSpace > maxSigmaSpace) sigSpace = maxSigmaSpace;

        // Math.Round rounds halves to even: 7*0.5 = 3.5 gives 4, which is then made odd as 5.
        int d = (int)Math.Round(baseD * scale);
        if (d < 3) d = 3;
        if ((d & 1) == 0) d++;

        // With maxSigmaSpace 4.0 the cap is 9, applied after the odd adjustment.
        int dMaxFromMaxSpace = (int)(2.0 * maxSigmaSpace + 1.0);
        if (d > dMaxFromMaxSpace) d = dMaxFromMaxSpace;

        bool canDownsample = p != null
                             && p.EnableFastBilateralDownsample
                             && src.Width >= Math.Max(1, p.FastBilateralMinWidth);

        if (canDownsample)
        {
            int f = p.FastBilateralDownsampleFactor;
            if (f < 1) f = 1;
            if (f > 4) f = 4;

            if (f <= 1)
            {
                Image<Gray, byte> full = new Image<Gray, byte>(src.Size);
                CvInvoke.BilateralFilter(
                    src,
                    full,
                    d,
                    sigmaColor,
                    sigSpace,
                    BorderType.Reflect101);
                return full;
            }

            Size smallSize = new Size(
                Math.Max(1, src.Width / f),
                Math.Max(1, src.Height / f));

            using (Image<Gray, byte> small = new Image<Gray, byte>(smallSize))
            using (Image<Gray, byte> smallDen = new Image<Gray, byte>(smallSize))
            {
                CvInvoke.Resize(src, small, smallSize, 0, 0, Inter.Area);

                // d/f is integer division, so d=9 and f=3 give 3; the reduced diameter is made odd
                // and capped at 5.
                int dSmall = Math.Max(3, d / f);
                if ((dSmall & 1) == 0) dSmall++;
                if (dSmall > 5) dSmall = 5;

                double sigSpaceSmall = Math.Max(1.0, sigSpace / f);

                CvInvoke.BilateralFilter(
                    small,
                    smallDen,
                    dSmall,
                    sigmaColor,
                    sigSpaceSmall,
                    BorderType.Reflect101);

                Image<Gray, byte> full = new Image<Gray, byte>(src.Size);
                CvInvoke.Resize(smallDen, full, src.Size, 0, 0, Inter.Linear);
                return full;
            }
        }

        Image<Gray, byte> outImg = new Image<Gray, byte>(src.Size);
        CvInvoke.BilateralFilter(
            src,
            outImg,
            d,
            sigmaColor,
            sigSpace,
            BorderType.Reflect101);

        return outImg;
    }

    /// <summary>
    /// Area-downsamples by at least 2, removes single-pixel outliers with a 3x3 median, runs
    /// OpenCV's 8-bit NLM, and upsamples linearly to the input size. A 1920x1080 frame with factor
    /// 2 is processed at 960x540. The returned image is new; the reduced images are disposed here.
    /// </summary>
    private static Image<Gray, byte> FastNlMeansHalfRes_8U(
        Image<Gray, byte> src,
        float h,
        int templateWindowSize,
        int searchWindowSize,
        int downsampleFactor)
    {
        if (src == null) return null;

        int df = downsampleFactor;
        if (df < 2) df = 2;

        Size smallSize = new Size(
            Math.Max(1, src.Width / df),
            Math.Max(1, src.Height / df));

        using (Image<Gray, byte> small = new Image<Gray, byte>(smallSize))
        {
            CvInvoke.Resize(src, small, smallSize, 0, 0, Inter.Area);
            CvInvoke.MedianBlur(small, small, 3);

            using (Image<Gray, byte> smallOut = new Image<Gray, byte>(smallSize))
            {
                CvInvoke.FastNlMeansDenoising(small, smallOut, h, templateWindowSize, searchWindowSize);

                Image<Gray, byte> upscaled = new Image<Gray, byte>(src.Size);
                CvInvoke.Resize(smallOut, upscaled, src.Size, 0, 0, Inter.Linear);
                return upscaled;
            }
        }
    }

    /// <summary>
    /// Linear stretch of a float image to bytes between percentiles of a strided sample. The stride
    /// total/100000, at least 1, keeps the sample near 100000 values: a 2048x2048 frame uses every
    /// 41st pixel in raster order. Positive values are preferred so a zero background does not pull
    /// the low percentile to zero.
    /// </summary>
    private static Image<Gray, byte> FloatToByte_NormaliseFloatOutput(Image<Gray, float> src, SimProcessingParameters p)
    {
        if (src == null) return null;

        int width = src.Width;
        int height = src.Height;
        // An empty image yields a new 0x0 image rather than null.
        if (width <= 0 || height <= 0) return new Image<Gray, byte>(0, 0);

        const int maxSamples = 100000;
        int total = width * height;
        int step = Math.Max(1, total / maxSamples);
        List<float> samples = new List<float>(Math.Min(total, maxSamples));
        float[,,] d = src.Data;

        // Sample positive, finite values; fall back to all finite values if too few.
        int idx = 0;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (idx % step == 0)
                {
                    float v = d[y, x, 0];
                    if (!float.IsNaN(v) && !float.IsInfinity(v) && v > 1e-6f)
                        samples.Add(v);
                }
                idx++;
            }
        }

        // Fewer than 64 positive samples means a mostly zero or negative image, so all finite
        // values are sampled instead; under 2 samples the method falls back to plain clamping.
        if (samples.Count < 64)
        {
            samples.Clear();
            idx = 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (idx % step == 0)
                    {
                        float v = d[y, x, 0];
                        if (!float.IsNaN(v) && !float.IsInfinity(v))
                            samples.Add(v);
                    }
                    idx++;
                }
            }
        }

        if (samples.Count < 2) return FloatToByte_ExactLegacy(src);

        samples.Sort();

        double lowPct = p != null ? p.FastByteOutputLowPercentile : 0.5;
        double highPct = p != null ? p.FastByteOutputHighPercentile : 99.7;
        if (lowPct < 0.0) lowPct = 0.0;
        if (lowPct > 20.0) lowPct = 20.0;
        if (highPct < 50.0) highPct = 50.0;
        if (highPct > 99.95) highPct = 99.95;
        if (highPct <= lowPct + 1.0) highPct = lowPct + 1.0;

        // Rounded index into the sorted samples; with 10001 samples, 0.5 percent is index 50 and
        // 99.7 percent is index 9970.
        float lo = samples[(int)Math.Round(lowPct / 100.0 * (samples.Count - 1))];
        float hi = samples[(int)Math.Round(highPct / 100.0 * (samples.Count - 1))];

        // A flat percentile window widens to the full sample range; if even that is flat, plain
        // clamping is used.
        if (!(hi > lo))
        {
            lo = samples[0];
            hi = samples[samples.Count - 1];
        }

        if (!(hi > lo)) return FloatToByte_ExactLegacy(src);

        double headroom = p != null ? p.FastByteOutputHeadroom : 245.0;
        if (double.IsNaN(headroom) || double.IsInfinity(headroom)) headroom = 245.0;
        if (headroom < 32.0) headroom = 32.0;
        if (headroom > 255.0) headroom = 255.0;

        // Lo 20, hi 120 and headroom 245 give scale 2.45: 120 maps to 245, and 124 maps to 254.8,
        // stored as 255.
        double scale = headroom / (hi - lo);

        Image<Gray, byte> outImg = new Image<Gray, byte>(width, height);
        byte[,,] o = outImg.Data;

        Action<int> processRow = y =>
        {
            for (int x = 0; x < width; x++)
            {
                double v = (d[y, x, 0] - lo) * scale;
                // NaN or infinite inputs become 0.
                if (double.IsNaN(v) || double.IsInfinity(v)) v = 0.0;
                if (v < 0.0) v = 0.0;
                else if (v > 255.0) v = 255.0;
                o[y, x, 0] = (byte)(v + 0.5);
            }
        };

        if (ShouldUseParallelLoops(p, width, height))
        {
            Parallel.For(0, height, MakeParallelOptions(p), processRow);
        }
        else
        {
            for (int y = 0; y < height; y++)
                processRow(y);
        }

        return outImg;
    }

    /// <summary>
    /// Stretches an 8-bit image between two histogram percentiles, then applies either the adaptive
    /// final denoise or the legacy median/Gaussian. It always returns a new image, so callers
    /// dispose both src and the result.
    /// </summary>
    private static Image<Gray, byte> NormalizeAndSmoothFastByteOutput(Image<Gray, byte> src, SimProcessingParameters p)
    {
        if (src == null) return null;
        if (p == null || !p.NormalizeFastByteOutput) return src.Clone();

        int width = src.Width;
        int height = src.Height;
        if (width <= 0 || height <= 0) return new Image<Gray, byte>(0, 0);

        int[] histAll = new int[256];
        int[] histNonZero = new int[256];
        int total = width * height;
        int nonZeroCount = 0;
        byte[,,] d = src.Data;

        if (ShouldUseParallelLoops(p, width, height))
        {
            object histLock = new object();
            // Each worker counts into its own 512-entry array, slots 0..255 for all pixels and
            // 256..511 for nonzero pixels, and takes the lock once when merging, not once per row.
            Parallel.For<int[]>(
                0,
                height,
                MakeParallelOptions(p),
                () => new int[512],
                (y, loopState, localHist) =>
                {
                    for (int x = 0; x < width; x++)
                    {
                        int v = d[y, x, 0];
                        localHist[v]++;
                        if (v > 0) localHist[256 + v]++;
                    }
                    return localHist;
                },
                localHist =>
                {
                    lock (histLock)
                    {
                        for (int i = 0; i < 256; i++)
                        {
                            histAll[i] += localHist[i];
                            histNonZero[i] += localHist[256 + i];
                            nonZeroCount += localHist[256 + i];
                        }
                    }
                });
        }
        else
        {
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int v = d[y, x, 0];
                    histAll[v]++;
                    if (v > 0)
                    {
                        histNonZero[v]++;
                        nonZeroCount++;
                    }
                }
            }
        }

        // Ignore the zero background when enough signal pixels exist.
        bool useNonZero = nonZeroCount > total / 200;
        // Nonzero statistics apply when more than 0.5 percent of pixels are nonzero; a 1000x1000
        // frame needs over 5000.
        int[] hist = useNonZero ? histNonZero : histAll;
        int count = useNonZero ? nonZeroCount : total;

        int lo = HistogramPercentileByteFast(hist, count, p.FastByteOutputLowPercentile);
        int hi = HistogramPercentileByteFast(hist, count, p.FastByteOutputHighPercentile);

        // A window of two levels or less is too narrow to stretch, so it retries on all pixels at
        // 0.1 and 99.9 percent; if that is still flat, an unchanged copy is returned with no
        // smoothing.
        if (hi <= lo + 2)
        {
            lo = HistogramPercentileByteFast(histAll, total, 0.1);
            hi = HistogramPercentileByteFast(histAll, total, 99.9);
        }

        if (hi <= lo + 2) return src.Clone();

        double headroom = p.FastByteOutputHeadroom;
        if (double.IsNaN(headroom) || double.IsInfinity(headroom)) headroom = 245.0;
        if (headroom < 32.0) headroom = 32.0;
        if (headroom > 255.0) headroom = 255.0;

        // Lo 30, hi 130 and headroom 245 give scale 2.45, so level 80 becomes 122.5 and is stored
        // as 123.
        double scale = headroom / (hi - lo);

        Image<Gray, byte> outImg = new Image<Gray, byte>(width, height);
        byte[,,] o = outImg.Data;

        Action<int> processRow = y =>
        {
            for (int x = 0; x < width; x++)
            {
                double v = (d[y, x, 0] - lo) * scale;
                if (v < 0.0) v = 0.0;
                else if (v > 255.0) v = 255.0;
                o[y, x, 0] = (byte)(v + 0.5);
            }
        };

        if (ShouldUseParallelLoops(p, width, height))
        {
            Parallel.For(0, height, MakeParallelOptions(p), processRow);
        }
        else
        {
            for (int y = 0; y < height; y++)
                processRow(y);
        }

        // Exactly one smoothing routine runs, and only after a successful stretch.
        if (p.EnableFinalFastDenoise)
            FinalFastDenoise8UInPlace(outImg, p);
        else
            LegacyFinalSmooth8UInPlace(outImg, p);

        return outImg;
    }

    /// <summary>
    /// Median, then an optional light Gaussian, both in place. The kernel is raised to 3, made odd
    /// and cut to 7, so 4 becomes 5 and 9 becomes 7.
    /// </summary>
    private static void LegacyFinalSmooth8UInPlace(Image<Gray, byte> img, SimProcessingParameters p)
    {
        if (img == null || p == null) return;

        if (p.FastByteOutputMedianSmooth)
        {
            int k = p.FastByteOutputMedianKernel;
            if (k < 3) k = 3;
            if ((k & 1) == 0) k++;
            if (k > 7) k = 7;
            CvInvoke.MedianBlur(img, img, k);
        }

        if (p.FastByteOutputLightGaussian && p.FastByteOutputGaussianSigma > 0.05)
        {
            CvInvoke.GaussianBlur(img, img, new Size(0, 0), p.FastByteOutputGaussianSigma, 0,
                                  BorderType.Reflect101);
        }
    }

    /// <summary>
    /// Builds a smoothed copy (3x3 median for one to three passes, then an optional Gaussian) and
    /// blends it back as (1-blend)*img + blend*smooth. With blend 0.65, a pixel of 200 whose
    /// smoothed value is 100 becomes 135. An optional unsharp pass afterwards restores a little
    /// detail.
    /// </summary>
    private static void FinalFastDenoise8UInPlace(Image<Gray, byte> img, SimProcessingParameters p)
    {
        if (img == null || p == null) return;

        double blend = p.FinalDenoiseBlend;
        // NaN or infinite blend falls back to 0.55. A blend of 0.0001 or less returns at once,
        // which also skips the detail step.
        if (double.IsNaN(blend) || double.IsInfinity(blend)) blend = 0.55;
        if (blend < 0.0) blend = 0.0;
        if (blend > 1.0) blend = 1.0;
        if (blend <= 0.0001) return;

        using (Image<Gray, byte> smooth = img.Clone())
        {
            if (p.FinalDenoiseMedian)
            {
                int k = p.FinalDenoiseMedianKernel;
                if (k < 3) k = 3;
                if ((k & 1) == 0) k++;
                if (k > 3) k = 3;

                int passes = p.FinalDenoiseMedianPasses;
                if (passes < 1) passes = 1;
                if (passes > 3) passes = 3;

                for (int i = 0; i < passes; i++)
                    CvInvoke.MedianBlur(smooth, smooth, k);
            }

            if (p.FinalDenoiseLightGaussian && p.FinalDenoiseGaussianSigma > 0.05)
            {
                double sigma = p.FinalDenoiseGaussianSigma;
                if (double.IsNaN(sigma) || double.IsInfinity(sigma)) sigma = 0.35;
                if (sigma < 0.05) sigma = 0.05;
                if (sigma > 0.55) sigma = 0.55;
                CvInvoke.GaussianBlur(smooth, smooth, new Size(0, 0), sigma, 0,
                                      BorderType.Reflect101);
            }

            // AddWeighted writes straight into img; the element-wise operation allows the output
            // to alias an input.
            CvInvoke.AddWeighted(img, 1.0 - blend, smooth, blend, 0.0, img);
        }

        if (p.FinalDenoiseRestoreDetail && p.FinalDenoiseDetailAmount > 0.001)
        {
            double amount = p.FinalDenoiseDetailAmount;
            if (double.IsNaN(amount) || double.IsInfinity(amount)) amount = 0.12;
            if (amount < 0.0) amount = 0.0;
            // Detail restore is limited to 0..0.2, with sigma FinalDenoiseDetailSigma.
            if (amount > 0.2) amount = 0.2;
            UnsharpMask8UInPlace(img, p.FinalDenoiseDetailSigma, amount);
        }
    }

    /// <summary>
    /// Returns the first level whose running count exceeds round(p/100*(count-1)). Count 1001 at 50
    /// percent targets 500, giving the level that holds the 501st smallest pixel. A null or short
    /// histogram, or a count of 0, gives 0; 255 is returned when the bins never pass the target.
    /// </summary>
    private static int HistogramPercentileByteFast(int[] hist, int count, double percentile)
    {
        if (hist == null || hist.Length < 256 || count <= 0) return 0;

        if (percentile < 0.0) percentile = 0.0;
        if (percentile > 100.0) percentile = 100.0;

        int target = (int)Math.Round(percentile / 100.0 * Math.Max(1, count - 1));
        int cumulative = 0;
        for (int i = 0; i < 256; i++)
        {
            cumulative += hist[i];
            if (cumulative > target) return i;
        }

        return 255;
    }

    /// <summary>
    /// Builds a 256-entry table once and remaps every pixel in place; EV 0 and gamma 1 give an
    /// identity table. With EV 1 and gamma 0.5, level 100 doubles to 200, normalizes to 0.784, and
    /// its square root times 255 rounds to 226.
    /// </summary>
    private static void ApplyDisplayEVGamma8UInPlace(Image<Gray, byte> img, double ev, float gamma)
    {
        if (img == null) return;

        byte[] lut = new byte[256];
        double gain = Math.Abs(ev) > 1e-9 ? Math.Pow(2.0, ev) : 1.0;
        bool applyGamma = Math.Abs(gamma - 1.0f) > 1e-6f;

        for (int i = 0; i < 256; i++)
        {
            double v = i * gain;
            if (v < 0.0) v = 0.0;
            if (v > 255.0) v = 255.0;

            if (applyGamma)
            {
                double n = v / 255.0;
                n = Math.Pow(n, gamma);
                v = n * 255.0;
            }

            int o = (int)Math.Round(v);
            if (o < 0) o = 0;
            if (o > 255) o = 255;
            lut[i] = (byte)o;
        }

        byte[,,] d = img.Data;
        for (int y = 0; y < img.Height; y++)
        {
            for (int x = 0; x < img.Width; x++)
                d[y, x, 0] = lut[d[y, x, 0]];
        }
    }

    private static Image<Gray, byte> Average3_8U(Image<Gray, byte> a, Image<Gray, byte> b, Image<Gray, byte> c)
    {
        Image<Gray, byte> result = new Image<Gray, byte>(a.Size);
        byte[,,] da = a.Data;
        byte[,,] db = b.Data;
        byte[,,] dc = c.Data;
        byte[,,] d = result.Data;

        for (int y = 0; y < result.Height; y++)
        {
            for (int x = 0; x < result.Width; x++)
            {
                int v = da[y, x, 0] + db[y, x, 0] + dc[y, x, 0];
                // Integer (sum+1)/3 rounds to nearest: 4 gives 1 and 5 gives 2.
                v = (v + 1) / 3;
                if (v < 0) v = 0;
                if (v > 255) v = 255;
                d[y, x, 0] = (byte)v;
            }
        }

        return result;
    }

    /// <summary>
    /// Adds denoised minus original mean to each frame in place, clamped to 0..255; a mean of 100
    /// denoised to 96 lowers all three frames by 4 at that pixel. All five images must share i1's
    /// size.
    /// </summary>
    private static void ApplyDelta3_8U_InPlace(
        Image<Gray, byte> i1,
        Image<Gray, byte> i2,
        Image<Gray, byte> i3,
        Image<Gray, byte> wide,
        Image<Gray, byte> wideD)
    {
        byte[,,] d1 = i1.Data;
        byte[,,] d2 = i2.Data;
        byte[,,] d3 = i3.Data;
        byte[,,] dw = wide.Data;
        byte[,,] dwd = wideD.Data;

        int height = i1.Height;
        int width = i1.Width;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int delta = dwd[y, x, 0] - dw[y, x, 0];

                int v1 = d1[y, x, 0] + delta;
                int v2 = d2[y, x, 0] + delta;
                int v3 = d3[y, x, 0] + delta;

                if (v1 < 0) v1 = 0; else if (v1 > 255) v1 = 255;
                if (v2 < 0) v2 = 0; else if (v2 > 255) v2 = 255;
                if (v3 < 0) v3 = 0; else if (v3 > 255) v3 = 255;

                d1[y, x, 0] = (byte)v1;
                d2[y, x, 0] = (byte)v2;
                d3[y, x, 0] = (byte)v3;
            }
        }
    }

    /// <summary>
    /// Rounds num/den to nearest with halves away from zero for a positive den: 5/2 gives 3, -5/2
    /// gives -3 and 4/3 gives 1. A zero denominator returns 0.
    /// </summary>
    private static int DivRoundTowardZero(int num, int den)
    {
        if (den == 0) return 0;
        if (num >= 0) return (num + den / 2) / den;
        return -((-num + den / 2) / den);
    }

    /// <summary>
    /// Truncated square root through double: 50 and 63 give 7, 64 gives 8, and non-positive input
    /// gives 0.
    /// </summary>
    private static int IntSqrt(int x)
    {
        if (x <= 0) return 0;

        int r = (int)Math.Sqrt((double)x);
        if (r < 0) r = 0;
        return r;
    }

    /// <summary>
    /// Sharpens in place as (1+amount)*img - amount*blur in float, then converts back with
    /// saturation to 0..255. With amount 0.4, pixel 100 over blur 80 gives 108, and pixel 250 over
    /// blur 200 gives 270, stored as 255. Sigma is raised to at least 0.2, and a non-positive
    /// amount does nothing.
    /// </summary>
    private static void UnsharpMask8UInPlace(Image<Gray, byte> img, double sigma = 0.8, double amount = 0.4)
    {
        if (img == null) return;
        if (amount <= 0.0) return;
        if (sigma < 0.2) sigma = 0.2;

        using (Image<Gray, byte> blur = img.Clone())
        {
            CvInvoke.GaussianBlur(img, blur, new Size(0, 0), sigma, 0,
                                  BorderType.Reflect101);

            using (Mat srcF = new Mat())
            using (Mat blurF = new Mat())
            using (Mat sharpF = new Mat())
            {
                img.Mat.ConvertTo(srcF, DepthType.Cv32F);
                blur.Mat.ConvertTo(blurF, DepthType.Cv32F);
                CvInvoke.AddWeighted(srcF, 1.0 + amount, blurF, -amount, 0.0, sharpF);
                sharpF.ConvertTo(img.Mat, DepthType.Cv8U);
            }
        }
    }

    public static Image<Gray, ushort> RunSimCalculation16(Image<Gray, float>[] imgs, SimProcessingParameters p, bool preserve12BitContainer = true, bool showStages = false)
    {
        // Uses the first three array elements.
        return RunSimCalculation16(imgs[0], imgs[1], imgs[2], p, preserve12BitContainer, showStages);
    }

    /// <summary>
    /// 16-bit variant of the float path with no fast mode, entrance resize or EV/gamma; the lock-in
    /// result goes straight to FloatToU16. NLM replacements of the inputs are disposed in finally,
    /// while the caller's frames are left alone.
    /// </summary>
    public static Image<Gray, ushort> RunSimCalculation16(Image<Gray, float> img1, Image<Gray, float> img2,
                                                          Image<Gray, float> img3, SimProcessingParameters p, bool preserve12BitContainer = true, bool showStages = false)
    {
        if (p == null) throw new ArgumentNullException("p");

        SimProcessingParameters sp = PrepareScaledParameters(p, img1);
        ApplyOpenCvThreading(sp);

        Image<Gray, float> w1 = img1;
        Image<Gray, float> w2 = img2;
        Image<Gray, float> w3 = img3;
        ApplyOptionalInputNlm(ref w1, ref w2, ref w3, sp);

        try
        {
            using (Image<Gray, float> sim = Demodulate3Phase_LockInAdapted(w1, w2, w3, sp))
            {
                return FloatToU16(sim, preserve12BitContainer);
            }
        }
        finally
        {
            if (!ReferenceEquals(w1, img1) && w1 != null) w1.Dispose();
            if (!ReferenceEquals(w2, img2) && w2 != null) w2.Dispose();
            if (!ReferenceEquals(w3, img3) && w3 != null) w3.Dispose();
        }
    }

    /// <summary>
    /// Raises values below 1 to 1 and even values by one, so 10 becomes 11.
    /// </summary>
    private static int MakeOdd(int v)
    {
        if (v < 1) v = 1;
        if ((v & 1) == 0) v++;
        return v;
    }

    /// <summary>
    /// Each frame is pre-denoised and shading-corrected in parallel. g=(2/3)(p1-(p2+p3)/2) and
    /// r=(p3-p2)/sqrt(3) are optionally smoothed, and sqrt(g^2+r^2) gives the amplitude, which for
    /// ideal 120-degree cosine samples equals the modulation depth. That amplitude is then
    /// reweighted by its ratio to a blurred, floored mean of the frames. Returns a new image.
    /// </summary>
    private static Image<Gray, float> Demodulate3Phase_LockInAdapted(
        Image<Gray, float> I1,
        Image<Gray, float> I2,
        Image<Gray, float> I3,
        SimProcessingParameters p)
    {
        if (I1 == null || I2 == null || I3 == null) return null;

        Image<Gray, float> p1 = null, p2 = null, p3 = null;

        Parallel.Invoke(
            MakeParallelOptions(p),
            () => p1 = PreDenoisePhase_ForDemod(I1, p),
            () => p2 = PreDenoisePhase_ForDemod(I2, p),
            () => p3 = PreDenoisePhase_ForDemod(I3, p));

        try
        {
            // The baseline (wide) comes from I1..I3 as passed in, after optional NLM but before
            // bilateral and shading removal, so it keeps the illumination level the residuals
            // p1..p3 no longer carry.
            using (Image<Gray, float> b = (p2 + p3).Mul(0.5))
            using (Image<Gray, float> g = (p1 - b).Mul(2.0f / 3.0f))
            using (Image<Gray, float> r = (p3 - p2).Mul((float)(1.0 / Math.Sqrt(3.0))))
            using (Image<Gray, float> wide = (I1 + I2 + I3).Mul(1.0f / 3.0f))
            {
                Image<Gray, float> smoothG = null;
                Image<Gray, float> smoothR = null;

                try
                {
                    if (p.DenoiseXY)
                    {
                        smoothG = AdaptiveDenoise_NoShading(
                            g,
                            p.XyNoiseSigma,
                            p.XyStructureSigma,
                            p.XySmoothStrength);

                        smoothR = AdaptiveDenoise_NoShading(
                            r,
                            p.XyNoiseSigma,
                            p.XyStructureSigma,
                            p.XySmoothStrength);
                    }
                    else
                    {
                        smoothG = g.Clone();
                        smoothR = r.Clone();
                    }

                    using (Image<Gray, float> gg = smoothG.Mul(smoothG))
                    using (Image<Gray, float> rr = smoothR.Mul(smoothR))
                    {
                        Image<Gray, float> phase = gg + rr;
                        CvInvoke.Sqrt(phase, phase);

                        // Without lock-in the plain amplitude is returned and the caller owns it;
                        // with lock-in it is disposed once the reweighted copy exists.
                        if (!p.EnableLockInDcNormalization)
                            return phase;

                        using (phase)
                        using (Image<Gray, float> dc = wide.Clone())
                        {
                            if (p.LockInDcSigma > 0)
                                CvInvoke.GaussianBlur(dc, dc, new Size(0, 0), p.LockInDcSigma, 0,
                                                      BorderType.Reflect101);

                            // The floor is applied after the blur, so only the blurred baseline is
                            // bounded.
                            CvInvoke.Max(dc, new ScalarArray((double)p.LockInDcFloor), dc);

                            using (Image<Gray, float> ratio = new Image<Gray, float>(phase.Size))
                            using (Image<Gray, float> gain = new Image<Gray, float>(phase.Size))
                            {
                                CvInvoke.Divide(phase, dc, ratio);
                                gain.SetValue(1.0);

                                // With strength 0.85, amplitude 30 over baseline 100 gives ratio
                                // 0.3, gain 0.15+0.255=0.405 and result 12.15. The same amplitude
                                // over baseline 10 gives ratio 3, gain 2.7 and result 81. At
                                // strength 0.0001 or less the gain stays 1.
                                if (p.LockInWeightStrength > 0.0001f)
                                {
                                    using (Image<Gray, float> w = ratio.Clone())
                                    {
                                        w._Mul((double)p.LockInWeightStrength);
                                        gain._Mul((double)(1.0f - p.LockInWeightStrength));
                                        CvInvoke.Add(gain, w, gain);
                                    }
                                }

                                Image<Gray, float> result = phase.Mul(gain);
                                // This clamp follows ClampNegativeToZero only in the lock-in
                                // branch; the branch without lock-in returns the square root,
                                // which is non-negative already.
                                if (p.ClampNegativeToZero)
                                    CvInvoke.Max(result, new ScalarArray(0.0), result);

                                return result;
                            }
                        }
                    }
                }
                finally
                {
                    if (smoothG != null) smoothG.Dispose();
                    if (smoothR != null) smoothR.Dispose();
                }
            }
        }
        finally
        {
            if (p1 != null) p1.Dispose();
            if (p2 != null) p2.Dispose();
            if (p3 != null) p3.Dispose();
        }
    }

    /// <summary>
    /// Returns a scaled clone, so the caller's parameters stay untouched. Bilateral settings are
    /// not scaled here; the bilateral helpers scale them by width themselves.
    /// </summary>
    private static SimProcessingParameters PrepareScaledParameters<TDepth>(SimProcessingParameters p, Image<Gray, TDepth> refImg)
        where TDepth : struct
    {
        if (p == null) throw new ArgumentNullException("p");
        // A null reference image returns p itself rather than a copy.
        if (refImg == null) return p;

        SimProcessingParameters sp = p.Clone();
        if (!sp.AutoScaleWithResolution) return sp;

        // Width 2048 with ScaleRefWidth 1024 gives 2, doubling ShadingSigma to 36 and XyNoiseSigma
        // to 1.4; width 640 gives 0.625, which is raised to MinScale 1.0.
        double scale = (double)refImg.Width / (double)Math.Max(1, sp.ScaleRefWidth);
        if (scale < sp.MinScale) scale = sp.MinScale;
        if (scale > sp.MaxScale) scale = sp.MaxScale;

        sp.ShadingSigma *= scale;
        sp.XyNoiseSigma *= scale;
        sp.XyStructureSigma *= scale;

        // At scale 2 the template window 5 becomes 10 and then 11 via MakeOdd; the search window
        // 15 becomes 30 and then 31.
        int tw = (int)Math.Round(sp.InputNlmTemplateWindowSize * scale);
        int sw = (int)Math.Round(sp.InputNlmSearchWindowSize * scale);
        tw = Math.Max(5, tw);
        sw = Math.Max(11, sw);
        sp.InputNlmTemplateWindowSize = MakeOdd(tw);
        sp.InputNlmSearchWindowSize = MakeOdd(sw);

        // h grows with the square root of the scale and is then clamped to 0.6..1.2, so the
        // default 2.0 gives 1.2 at any scale of 1 or more.
        double hscale = Math.Sqrt(scale);
        sp.InputNlmH = (float)Math.Max(0.6, Math.Min(sp.InputNlmH * hscale, 1.2));

        return sp;
    }

    /// <summary>
    /// Replaces img1..img3 with new images equal to each frame plus (denoised mean - mean); the
    /// caller's images are not modified, and the caller disposes the replacements when they differ
    /// from what it passed. The shared correction drops out of any plain difference between frames
    /// and changes their mean, which is what the lock-in baseline uses.
    /// </summary>
    private static void ApplyOptionalInputNlm(
        ref Image<Gray, float> img1,
        ref Image<Gray, float> img2,
        ref Image<Gray, float> img3,
        SimProcessingParameters p)
    {
        if (p == null || !p.EnableInputFastNlMeans) return;

        using (Image<Gray, float> wide = (img1 + img2 + img3).Mul(1.0f / 3.0f))
        using (Image<Gray, float> wideDenoised = FastNlMeansHalfRes(
                   wide,
                   p.InputNlmH,
                   p.InputNlmTemplateWindowSize,
                   p.InputNlmSearchWindowSize,
                   p.NlmDownsampleFactor,
                   DebugDenoiseMode.NlMeans))
        using (Image<Gray, float> wideDelta = wideDenoised - wide)
        {
            Image<Gray, float> d1 = img1 + wideDelta;
            Image<Gray, float> d2 = img2 + wideDelta;
            Image<Gray, float> d3 = img3 + wideDelta;
            img1 = d1;
            img2 = d2;
            img3 = d3;
        }
    }

    /// <summary>
    /// Thresholded unsharp mask in place: detail=img-blur,
    /// mask=clamp((|detail|-threshold)/softness,0,1) blurred with sigma 0.8, then img +=
    /// amount*mask*detail. With threshold 2 and softness 1.5, |detail| 2 gets mask 0, 2.75 gets 0.5
    /// and 3.5 or more gets 1, so noise-level detail is not boosted.
    /// </summary>
    private static void ApplyCrispInPlace(Image<Gray, float> img, double sigma, float amount, float threshold, float softness = 1.5f, bool clampNegativeToZero = true)
    {
        if (img == null) return;
        if (amount <= 0f) return;
        if (sigma < 0.2) sigma = 0.2;

        using (Image<Gray, float> blur = img.Clone())
        {
            CvInvoke.GaussianBlur(img, blur, new Size(0, 0), sigma, 0,
                                  BorderType.Reflect101);

            using (Image<Gray, float> detail = img - blur)
            using (Image<Gray, float> absDetail = detail.AbsDiff(new Gray(0.0)))
            using (Image<Gray, float> mask = new Image<Gray, float>(img.Size))
            {
                // The softness floor keeps the division finite when softness is zero or negative.
                double soft = Math.Max(1e-6, softness);

                CvInvoke.Subtract(absDetail, new ScalarArray((double)threshold), mask);
                CvInvoke.Divide(mask, new ScalarArray(soft), mask);
                CvInvoke.Max(mask, new ScalarArray(0.0), mask);
                CvInvoke.Min(mask, new ScalarArray(1.0), mask);
                CvInvoke.GaussianBlur(mask, mask, new Size(0, 0), 0.8, 0,
                                      BorderType.Reflect101);

                using (Image<Gray, float> boosted = detail.Mul(mask).Mul((double)amount))
                    img.Add(boosted);
            }
        }

        if (clampNegativeToZero)
            CvInvoke.Max(img, new ScalarArray(0.0), img);
    }

    /// <summary>
    /// Float counterpart of FastNlMeansHalfRes_8U with a selectable filter at reduced size.
    /// Bilateral and Gaussian use fixed small kernels and ignore h and the window sizes; NlMeans
    /// and any other value go through FastNlMeansDenoiseFloat. smallOut is disposed in finally
    /// whichever branch ran.
    /// </summary>
    private static Image<Gray, float> FastNlMeansHalfRes(
        Image<Gray, float> src,
        float h,
        int templateWindowSize,
        int searchWindowSize,
        int downsampleFactor,
        DebugDenoiseMode debugMode = DebugDenoiseMode.NlMeans)
    {
        if (src == null) return null;

        int df = downsampleFactor;
        if (df < 2) df = 2;

        Size smallSize = new Size(
            Math.Max(1, src.Width / df),
            Math.Max(1, src.Height / df));

        using (Image<Gray, float> small = new Image<Gray, float>(smallSize))
        {
            CvInvoke.Resize(src, small, smallSize, 0, 0, Inter.Area);
            CvInvoke.MedianBlur(small, small, 3);

            Image<Gray, float> smallOut = null;

            try
            {
                switch (debugMode)
                {
                    case DebugDenoiseMode.Bilateral:
                        smallOut = new Image<Gray, float>(small.Size);
                        CvInvoke.BilateralFilter(small, smallOut, 3, 5.0, 2.0,
                                                 BorderType.Reflect101);
                        break;

                    case DebugDenoiseMode.Gaussian:
                        smallOut = new Image<Gray, float>(small.Size);
                        CvInvoke.GaussianBlur(small, smallOut, new Size(3, 3), 1.0, 0,
                                              BorderType.Reflect101);
                        break;

                    case DebugDenoiseMode.NlMeans:
                    default:
                        smallOut = FastNlMeansDenoiseFloat(small, h, templateWindowSize, searchWindowSize);
                        break;
                }

                Image<Gray, float> upscaled = new Image<Gray, float>(src.Size);
                CvInvoke.Resize(smallOut, upscaled, src.Size, 0, 0, Inter.Linear);
                return upscaled;
            }
            finally
            {
                if (smallOut != null) smallOut.Dispose();
            }
        }
    }

    /// <summary>
    /// OpenCV's fast NLM here works on 8 bits, so the image is linearly mapped from min..max to
    /// 0..255, denoised and mapped back, and h acts on that stretched scale. With min 10 and max
    /// 1010, 510 maps to 127.5, stored as 128, and returns as about 512, so output moves in steps
    /// of range/255, about 3.9 here. A constant image returns as a clone.
    /// </summary>
    private static Image<Gray, float> FastNlMeansDenoiseFloat(Image<Gray, float> src, float h,
                                                              int templateWindowSize, int searchWindowSize)
    {
        if (src == null) return null;

        double minVal = 0.0;
        double maxVal = 0.0;
        Point minLoc = new Point();
        Point maxLoc = new Point();
        CvInvoke.MinMaxLoc(src, ref minVal, ref maxVal, ref minLoc, ref maxLoc);

        double range = maxVal - minVal;
        if (range < 1e-12) return src.Clone();

        using (Mat srcMat = src.Mat)
        using (Mat u8 = new Mat(srcMat.Rows, srcMat.Cols, DepthType.Cv8U, 1))
        {
            double scale = 255.0 / range;
            double offset = -minVal * scale;
            srcMat.ConvertTo(u8, DepthType.Cv8U, scale, offset);

            using (Mat denoisedU8 = new Mat(u8.Rows, u8.Cols, DepthType.Cv8U, 1))
            {
                CvInvoke.FastNlMeansDenoising(u8, denoisedU8, h, templateWindowSize, searchWindowSize);
                using (Mat outF = new Mat(denoisedU8.Rows, denoisedU8.Cols, DepthType.Cv32F, 1))
                {
                    denoisedU8.ConvertTo(outF, DepthType.Cv32F, range / 255.0, minVal);
                    return outF.ToImage<Gray, float>(false);
                }
            }
        }
    }

    /// <summary>
    /// Same pre-denoise, quadrature components and optional smoothing as
    /// Demodulate3Phase_LockInAdapted, returning sqrt(g^2+r^2) with no baseline reweighting or
    /// clamp.
    /// </summary>
    private static Image<Gray, float> Demodulate3Phase_New(Image<Gray, float> I1, Image<Gray, float> I2,
                                                           Image<Gray, float> I3, SimProcessingParameters p)
    {
        if (I1 == null || I2 == null || I3 == null) return null;

        Image<Gray, float> p1 = null, p2 = null, p3 = null;

        try
        {
            System.Threading.Tasks.Parallel.Invoke(
                MakeParallelOptions(p),
                () => p1 = PreDenoisePhase_ForDemod(I1, p),
                () => p2 = PreDenoisePhase_ForDemod(I2, p),
                () => p3 = PreDenoisePhase_ForDemod(I3, p));

            // Fringe-removal logic on the pre-denoised phases:
            //
            // A = (2/3) * (I1 - 0.5*(I2 + I3))
            // B = (1/sqrt(3)) * (I3 - I2)
            //
            // Stable structured-light amplitude:
            //   SIM_optical_intensity = sqrt(A^2 + B^2)
            using (Image<Gray, float> mean = (p2 + p3).Mul(0.5))
            using (Image<Gray, float> g = (p1 - mean).Mul(2.0f / 3.0f))
            using (Image<Gray, float> r = (p3 - p2).Mul((float)(1.0 / System.Math.Sqrt(3.0))))
            {
                Image<Gray, float> smoothG = null;
                Image<Gray, float> smoothR = null;

                try
                {
                    if (p.DenoiseXY)
                    {
                        smoothG = AdaptiveDenoise_NoShading(
                            g,
                            p.XyNoiseSigma,
                            p.XyStructureSigma,
                            p.XySmoothStrength);

                        smoothR = AdaptiveDenoise_NoShading(
                            r,
                            p.XyNoiseSigma,
                            p.XyStructureSigma,
                            p.XySmoothStrength);
                    }
                    else
                    {
                        smoothG = g.Clone();
                        smoothR = r.Clone();
                    }

                    using (Image<Gray, float> gg = smoothG.Mul(smoothG))
                    using (Image<Gray, float> rr = smoothR.Mul(smoothR))
                    {
                        Image<Gray, float> phase = gg + rr;
                        CvInvoke.Sqrt(phase, phase);
                        return phase;
                    }
                }
                finally
                {
                    if (smoothG != null) smoothG.Dispose();
                    if (smoothR != null) smoothR.Dispose();
                }
            }
        }
        finally
        {
            if (p1 != null) p1.Dispose();
            if (p2 != null) p2.Dispose();
            if (p3 != null) p3.Dispose();
        }
    }

    // Denoise the input phase first (bilateral), then remove the low-frequency
    // shading before amplitude demodulation.
    private static Image<Gray, float> PreDenoisePhase_ForDemod(
    Image<Gray, float> src,
    SimProcessingParameters p)
    {
        // With pre-denoise off the frame is cloned, so the caller can dispose the result in every
        // case.
        if (!p.EnableImageDenoiseBeforeRMS)
            return src.Clone();

        using (Image<Gray, float> denoised =
                   BilateralDenoise_SimSafeOrPyramid(src, p))
        using (Image<Gray, float> baseLowPass = denoised.Clone())
        {
            CvInvoke.GaussianBlur(denoised, baseLowPass, new Size(0, 0), p.ShadingSigma, 0,
                                  BorderType.Reflect101);
            // Returns a new signed image: positive where the frame is brighter than its
            // ShadingSigma neighbourhood, negative where darker, with no clipping.
            return denoised - baseLowPass;
        }
    }

    /// <summary>
    /// Unsharp mask whose threshold follows measured noise. Noise sigma comes from the detail band;
    /// detail below thresholdK*sigma is left alone, and the boost rises linearly to full at
    /// (thresholdK+softK)*sigma. Sigma 2 with defaults gives T0=5 and T1=8, so |detail| 6.5 gets
    /// half the boost.
    /// </summary>
    private static void SmartSharpenInPlace(
        Image<Gray, float> img,
        double sigma,
        float amount,
        float thresholdK = 2.5f,   // soft-threshold center = thresholdK * noiseSigma
        float softK = 1.5f,        // soft range = softK * noiseSigma
        bool clampNegativeToZero = true)
    {
        if (img == null) return;
        if (amount <= 0f) return;
        // Sigma is raised to at least 0.3 before blurring.
        if (sigma < 0.3) sigma = 0.3;

        using (Image<Gray, float> blur = img.Clone())
        {
            CvInvoke.GaussianBlur(img, blur, new Size(0, 0), sigma, 0, BorderType.Reflect101);

            using (Image<Gray, float> detail = img - blur)
            {
                // Estimate noise from current detail band.
                double noiseSigma = EstimateDetailNoiseSigma(detail);
                if (noiseSigma < 1e-6) noiseSigma = 1e-6;

                // Soft-threshold:
                // mask = clamp((abs(detail) - T0)/(T1 - T0), 0, 1)
                double T0 = thresholdK * noiseSigma;
                double T1 = (thresholdK + softK) * noiseSigma;
                double denom = Math.Max(1e-9, T1 - T0);

                using (Image<Gray, float> absDetail = detail.AbsDiff(new Gray(0.0)))
                using (Image<Gray, float> mask = new Image<Gray, float>(img.Size))
                {
                    CvInvoke.Subtract(absDetail, new ScalarArray(T0), mask);
                    CvInvoke.Divide(mask, new ScalarArray(denom), mask);
                    CvInvoke.Max(mask, new ScalarArray(0.0), mask);
                    CvInvoke.Min(mask, new ScalarArray(1.0), mask);

                    // light safety blur to avoid isolated pixel flicker
                    CvInvoke.GaussianBlur(mask, mask, new Size(0, 0), 0.8, 0, BorderType.Reflect101);

                    using (Image<Gray, float> sharpMask = detail.Mul(mask).Mul(amount))
                        img.Add(sharpMask);
                }
            }
        }

        if (clampNegativeToZero)
            CvInvoke.Max(img, new ScalarArray(0.0), img);
    }

    /// <summary>
    /// Median of |detail| divided by 0.6745, the median absolute value of a unit normal, gives a
    /// sigma estimate that a few large edges barely move. Frames wider than sampleWidth are
    /// area-resized to that width, keeping the aspect ratio, so 2048x1536 becomes 512x384.
    /// </summary>
    private static double EstimateDetailNoiseSigma(Image<Gray, float> detail, int sampleWidth = 512)
    {
        Mat small = null;
        try
        {
            if (detail.Width <= sampleWidth)
            {
                small = detail.Mat.Clone();
            }
            else
            {
                int h = Math.Max(1, (int)Math.Round(detail.Height * (sampleWidth / (double)detail.Width)));
                small = new Mat(h, sampleWidth, DepthType.Cv32F, 1);
                CvInvoke.Resize(detail, small, small.Size, 0, 0, Inter.Area);
            }

            int n = small.Rows * small.Cols;
            if (n <= 0) return 0.0;

            float[] a = new float[n];
            // The clone and the newly allocated resize target are continuous, so n floats from
            // DataPointer cover the whole image.
            Marshal.Copy(small.DataPointer, a, 0, n);

            for (int i = 0; i < n; i++)
                a[i] = Math.Abs(a[i]);

            Array.Sort(a);
            // For even n this takes the upper middle element, index n/2.
            float med = a[n / 2];

            // robust noise estimate from median(abs(detail))
            return med / 0.6745;
        }
        finally
        {
            if (small != null) small.Dispose();
        }
    }



    private static Image<Gray, float> BilateralDenoise_SimSafeOrPyramid(Image<Gray, float> src, SimProcessingParameters p)
    {
        // Forwards the five bilateral settings of p unchanged.
        return BilateralDenoise_SimSafe(
            src,
            p,
            p.BilateralRefWidth,
            p.BilateralBaseD,
            p.BilateralBaseSigmaSpace,
            p.BilateralSigmaColor,
            p.BilateralMaxSigmaSpace);
    }

    /// <summary>
    /// Scales the bilateral to the frame width and optionally runs it on a reduced copy. Width 2592
    /// with ref 1024 gives scale 2.53: sigma 7.6 is capped at 4, diameter 18 becomes 19 and is then
    /// capped at 9. With factor 3 the filter runs at 864 wide with diameter 3 and sigma 1.33, then
    /// upsamples.
    /// </summary>
    private static Image<Gray, float> BilateralDenoise_SimSafe(
        Image<Gray, float> src,
        SimProcessingParameters p,
        int refWidth,
        int baseD,
        double baseSigmaSpace,
        double sigmaColor,
        double maxSigmaSpace)
    {
        if (src == null) return null;

        // Plain width ratio with no MinScale clamp, so frames narrower than refWidth get smaller
        // sigma and diameter.
        double scale = (double)src.Width / (double)Math.Max(1, refWidth);

        double sigSpace = baseSigmaSpace * scale;
        if (sigSpace > maxSigmaSpace) sigSpace = maxSigmaSpace;

        int d = (int)Math.Round(baseD * scale);
        if (d < 3) d = 3;
        if ((d & 1) == 0) d++;

        int dMaxFromMaxSpace = (int)(2.0 * maxSigmaSpace + 1.0);
        // The cap follows the odd adjustment, so it decides the final diameter; 4.0 gives 9.
        if (d > dMaxFromMaxSpace) d = dMaxFromMaxSpace;

        bool canDownsample = p != null
                             && p.EnableFastBilateralDownsample
                             && src.Width >= Math.Max(1, p.FastBilateralMinWidth);

        if (canDownsample)
        {
            int f = p.FastBilateralDownsampleFactor;
            if (f < 1) f = 1;
            if (f > 4) f = 4;

            if (f <= 1)
            {
                Image<Gray, float> full = new Image<Gray, float>(src.Size);
                CvInvoke.BilateralFilter(
                    src,
                    full,
                    d,
                    sigmaColor,
                    sigSpace,
                    BorderType.Reflect101);
                return full;
            }

            Size smallSize = new Size(
                Math.Max(1, src.Width / f),
                Math.Max(1, src.Height / f));

            using (Image<Gray, float> small = new Image<Gray, float>(smallSize))
            using (Image<Gray, float> smallDen = new Image<Gray, float>(smallSize))
            {
                CvInvoke.Resize(src, small, smallSize, 0, 0, Inter.Area);

                // Keep at least 3x3 smoothing at the reduced 1/f scale.
                int dSmall = Math.Max(3, d / f);
                if ((dSmall & 1) == 0) dSmall++;
                if (dSmall > 5) dSmall = 5;

                // Spatial sigma shrinks with the scale but stays at least 1, so 4/3 gives 1.33 and
                // 2/3 gives 1.
                double sigSpaceSmall = Math.Max(1.0, sigSpace / f);

                CvInvoke.BilateralFilter(
                    small,
                    smallDen,
                    dSmall,
                    sigmaColor,
                    sigSpaceSmall,
                    BorderType.Reflect101);

                Image<Gray, float> full = new Image<Gray, float>(src.Size);
                // Linear upsampling returns the result at the source size, so callers never see
                // the reduced resolution.
                CvInvoke.Resize(smallDen, full, src.Size, 0, 0, Inter.Linear);
                return full;
            }
        }

        Image<Gray, float> outImg = new Image<Gray, float>(src.Size);
        CvInvoke.BilateralFilter(
            src,
            outImg,
            d,
            sigmaColor,
            sigSpace,
            BorderType.Reflect101);

        return outImg;
    }

    /// <summary>
    /// Blends each pixel between itself and a smoothed version by local structure.
    /// alpha=var/(var+noiseVar) keeps the signal where local variance is high, and beta=1-alpha
    /// weights a twice-blurred copy. Returns a new image; all intermediates are disposed.
    /// </summary>
    private static Image<Gray, float> AdaptiveDenoise_NoShading(
        Image<Gray, float> src,
        double noiseSigma,
        double structureSigma,
        float smoothStrength)
    {
        using (Image<Gray, float> smallBlur = src.Clone())
        using (Image<Gray, float> largeBlur = src.Clone())
        {
            CvInvoke.GaussianBlur(src, smallBlur, new Size(0, 0), noiseSigma, 0,
                                  BorderType.Reflect101);
            CvInvoke.GaussianBlur(src, largeBlur, new Size(0, 0), structureSigma, 0,
                                  BorderType.Reflect101);

            using (Image<Gray, float> srcSq = src.Mul(src))
            using (Image<Gray, float> meanSq = srcSq.Clone())
            {
                CvInvoke.GaussianBlur(srcSq, meanSq, new Size(0, 0), structureSigma, 0,
                                      BorderType.Reflect101);

                // Local variance as E[x^2]-E[x]^2 over the structureSigma window.
                using (Image<Gray, float> varLocal = meanSq - largeBlur.Mul(largeBlur))
                {
                    // varNoise is 0.8 times the image-wide mean local variance plus 1e-6, so the
                    // threshold adapts per call: a pixel whose variance equals the mean gets alpha
                    // = 1/1.8, about 0.56.
                    double noiseMean = CvInvoke.Mean(varLocal).V0;
                    double varNoise = noiseMean * 0.8 + 1e-6;

                    using (Image<Gray, float> den = new Image<Gray, float>(varLocal.Size))
                    {
                        CvInvoke.Add(varLocal, new ScalarArray(varNoise), den);
                        using (Image<Gray, float> alpha = new Image<Gray, float>(varLocal.Size))
                        {
                            CvInvoke.Divide(varLocal, den, alpha);
                            // Blurring the weight map keeps neighbouring pixels' weights close, so
                            // the switch between kept and smoothed pixels is gradual.
                            CvInvoke.GaussianBlur(alpha, alpha, new Size(0, 0), 1.0, 0,
                                                  BorderType.Reflect101);

                            using (Image<Gray, float> beta = new Image<Gray, float>(alpha.Size))
                            {
                                beta.SetValue(1.0);
                                CvInvoke.Subtract(beta, alpha, beta);

                                using (Image<Gray, float> smallBlurWork = smallBlur.Clone())
                                {
                                    CvInvoke.GaussianBlur(smallBlur, smallBlurWork, new Size(0, 0), 2.0, 0,
                                                          BorderType.Reflect101);

                                    // Weights sum to alpha+beta*smoothStrength, not 1. In flat
                                    // areas (alpha near 0) the output is about smoothStrength
                                    // times the twice-blurred value, so 100 becomes 55; strong
                                    // structure (alpha near 1) passes src through.
                                    return src.Mul(alpha) + smallBlurWork.Mul(beta).Mul(smoothStrength);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    // ============================================================
    // Existing helpers: percentile / display EV / float->byte / float->16
    // ============================================================
    private static double EstimatePercentile(Image<Gray, float> src, double percentile, int targetWidth)
    {
        // Sorts a copy, area-resized to targetWidth (at least 32) when wider, and returns the
        // value at round(p/100*(n-1)). A 2048x1536 image with targetWidth 256 is sampled at
        // 256x192 = 49,152 values, and the 99th percentile is index 48,659.
        if (src == null) throw new ArgumentNullException("src");
        if (targetWidth < 32) targetWidth = 32;
        if (percentile <= 0) percentile = 0;
        if (percentile >= 100) percentile = 100;

        Mat work = null;

        try
        {
            if (src.Width <= targetWidth)
            {
                work = src.Mat.Clone();
            }
            else
            {
                int targetHeight = Math.Max(1, (int)Math.Round(src.Height * (targetWidth / (double)src.Width)));
                work = new Mat(targetHeight, targetWidth, DepthType.Cv32F, 1);
                CvInvoke.Resize(src, work, work.Size, 0, 0, Inter.Area);
            }

            int n = work.Rows * work.Cols;
            if (n <= 0) return 0;

            float[] data = new float[n];
            Marshal.Copy(work.DataPointer, data, 0, n);
            Array.Sort(data);

            int idx = (int)Math.Round((percentile / 100.0) * (n - 1));
            if (idx < 0) idx = 0;
            if (idx >= n) idx = n - 1;

            return data[idx];
        }
        finally
        {
            if (work != null) work.Dispose();
        }
    }

    /// <summary>
    /// Returns a new float image: optional clamp of negatives, multiply by 2^EV (EV 3 is 8x), then
    /// a power of gamma on the raw values. Gamma is not normalized to 0..255 here, so 160 with
    /// gamma 0.5 becomes about 12.6, while the 8-bit tables map the same level to about 202.
    /// Negatives are always clamped before the gamma step.
    /// </summary>
    private static Image<Gray, float> ApplyDisplayEVGamma(
        Image<Gray, float> src,
        double ev,
        float gamma,
        bool clampNegativeToZero)
    {
        if (src == null) return null;

        Image<Gray, float> outImg = src.Clone();

        if (clampNegativeToZero)
            CvInvoke.Max(outImg, new ScalarArray(0.0), outImg);

        if (Math.Abs(ev) > 1e-9)
        {
            double gain = Math.Pow(2.0, ev);
            outImg._Mul((float)gain);
        }

        if (Math.Abs(gamma - 1.0f) > 1e-6f)
        {
            CvInvoke.Max(outImg, new ScalarArray(0.0), outImg);
            CvInvoke.Pow(outImg, gamma, outImg);
        }

        return outImg;
    }

    public static Image<Gray, byte> FloatToByte_ExactLegacy(Image<Gray, float> img)
    {
        if (img == null) throw new ArgumentNullException("img");

        using (Image<Gray, float> tmp = img.Clone())
        {
            // Clamps to 0..255 before conversion; the conversion to 8 bits rounds to nearest.
            CvInvoke.Max(tmp, new ScalarArray(0.0), tmp);
            CvInvoke.Min(tmp, new ScalarArray(255.0), tmp);

            Image<Gray, byte> outImg = new Image<Gray, byte>(img.Size);
            tmp.Mat.ConvertTo(outImg.Mat, DepthType.Cv8U);
            return outImg;
        }
    }

    /// <summary>
    /// With preserve12BitContainer, values are clamped to 0..4095 and truncated, keeping the
    /// numeric scale: 12.9 stores 12 and 5000 stores 4095. Otherwise the image is stretched
    /// min-to-max over 0..65535 with rounding: min 10 and max 410 make 210 become 32768. A constant
    /// image maps to 0, since the 1e-9 range floor keeps the division finite.
    /// </summary>
    public static Image<Gray, ushort> FloatToU16(Image<Gray, float> img, bool preserve12BitContainer)
    {
        if (img == null) return null;

        Image<Gray, ushort> outImg = new Image<Gray, ushort>(img.Width, img.Height);
        float[,,] src = img.Data;
        ushort[,,] dst = outImg.Data;

        if (preserve12BitContainer)
        {
            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    float v = src[y, x, 0];
                    if (v < 0) v = 0;
                    if (v > 4095.0f) v = 4095.0f;
                    dst[y, x, 0] = (ushort)v;
                }
            }
        }
        else
        {
            double maxv = double.NegativeInfinity;
            double minv = double.PositiveInfinity;

            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    double v = src[y, x, 0];
                    if (v < minv) minv = v;
                    if (v > maxv) maxv = v;
                }
            }

            double range = maxv - minv;
            if (range < 1e-9) range = 1e-9;

            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    double v = (src[y, x, 0] - (float)minv) / range;
                    if (v < 0.0) v = 0.0;
                    if (v > 1.0) v = 1.0;
                    dst[y, x, 0] = (ushort)Math.Round(v * 65535.0);
                }
            }
        }

        return outImg;
    }

    /// <summary>
    /// Returns v limited to lo..hi; NaN fails both comparisons and is returned unchanged.
    /// </summary>
    private static double Clamp(double v, double lo, double hi)
    {
        if (v < lo) return lo;
        if (v > hi) return hi;
        return v;
    }

    /// <summary>
    /// Selects the reduced-size filter in FastNlMeansHalfRes; ApplyOptionalInputNlm passes NlMeans.
    /// </summary>
    public enum DebugDenoiseMode
    {
        NlMeans = 0,
        Bilateral = 1,
        Gaussian = 2
    }

    #endregion
}
