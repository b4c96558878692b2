/*
 * Value structs copied field by field to and from native memory by the interop marshaller,
 * carrying calculation results, a device resource string and raw slit samples.
 */
using System;
using System.Runtime.InteropServices;

namespace Thorlabs.BP2
{
    /// <summary>
    /// With no StructLayout attribute these structs use sequential layout, so field order is the
    /// native field order; reordering or inserting a field shifts every later offset.
    /// </summary>
    public struct bp2_calculations
    {
        // validity
        public UInt16 IsValid;
        // peak
        public UInt16 PeakIndex;
        public float PeakPosition;	
        public float PeakIntensity;	
        // centroid
        public UInt16 CentroidIndex; 
        public float CentroidPos;
        public float BeamWidthClip; 
        // Gaussian fit
        public float GaussianFitAmplitude;
        public float GaussianFitCentroid;
        public float GaussianFitDiameter;
        public float GaussianFitPercentage;
        /// <summary>
        /// Each ByValArray here embeds exactly 7500 four-byte floats inline, so one curve alone
        /// occupies 30000 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7500, ArraySubType = UnmanagedType.R4)]
        public float[] GaussianFitCurve;
        // Bessel fit
        public float BesselFitPercentage;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7500, ArraySubType = UnmanagedType.R4)]
        public float[] BesselFitCurve;
        // General
        public float Sigma;
        public float CalculationAreaLeftBorder;
        public float CalculationAreaRightBorder;
    }

    public struct bp2_device
    {
        /// <summary>
        /// ByValTStr stores the string inline in a 256-character buffer, so at most 255 characters
        /// plus the terminator survive.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ResourceString;
    }

    public struct bp2_slit_data
    {
        public UInt16 SlitSampleCount;
        public float SlitDarkLevel;
        /// <summary>
        /// Intensities and positions are parallel 7500-float blocks.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7500, ArraySubType = UnmanagedType.R4)]
        public float[] SlitSamplesIntensities;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7500, ArraySubType = UnmanagedType.R4)]
        public float[] SlitSamplesPositions;
        public UInt16 EncoderIncrements;
    }
}
