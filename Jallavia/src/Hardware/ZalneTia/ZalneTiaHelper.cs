/*
 * Reads values from a zalnetia camera and turns them into what the rest of the program uses: a
 * field-of-view figure for a motor type, a settings folder, a semicolon-separated wavelength
 * string and a filled ZalneTiaHeader. All members are static and keep no state. CreateHeader
 * relies on GetMatrixIndex to choose the header slot for each calibration matrix.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Jallavia.Breeze;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Util;
using Jallavia.Breeze.Util.Items;
using Jallavia.Hardware;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using zalnetia;
using NLog;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.ExceptionTypes;

using Jallavia.Hardware.Device;

namespace Jallavia.Hardware.ZalneTia
{
    public class ZalneTiaHelper
    {
        /// <summary>
        /// Any negative camera return code yields 0.0. For "translation" the result is 20 × working
        /// distance × tan(half the lens angle); e.g. angle 0.5 and distance 100 give 2000 ×
        /// tan(0.25) ≈ 510.7. For "rotation" the angle is multiplied by 180/π, so 0.5 becomes about
        /// 28.65. Any other motor type returns the lens angle unchanged.
        /// </summary>
        public static double GetFieldOfView(zalnetia.Camera camera, string motorType = "translation")
        {
            double lensFieldOfView = 0.0;
            if (camera.getLensFieldOfView(ref lensFieldOfView) < 0)
                return 0.0;

            if (StringHelper.EqualsIgnoreCase(motorType, "translation"))
            {
                double workingDistance = 0.0;
                if (camera.getLensWorkingDistance(ref workingDistance) < 0)
                    return 0.0;
                
                return 20.0 * workingDistance * Math.Tan(lensFieldOfView / 2.0);
            }

            if (StringHelper.EqualsIgnoreCase(motorType, "rotation"))
            {
                return lensFieldOfView * 57.29577951308232;
            }

            return lensFieldOfView;
        }

        /// <summary>
        /// A non-empty "SetFilePath" argument wins; an empty value falls back to the detected home,
        /// which is itself empty when no known folder exists.
        /// </summary>
        public static string ZalneTiaDefaultHome(CommandArgs arguments)
        {
            string zalneTiaDefaultHome = GetZalneTiaDefaultHome();
            string valueIgnoreCase = arguments.GetValue("SetFilePath", zalneTiaDefaultHome);

            if (valueIgnoreCase.Length > 0) return valueIgnoreCase;

            return zalneTiaDefaultHome;
        }

        /// <summary>
        /// Checks the two folders in order and returns the first that exists, or an empty string
        /// when neither does.
        /// </summary>
        public static string GetZalneTiaDefaultHome()
        {
            string[] directories = { "C:\\Users\\Public\\ZalneTia", "C:\\Users\\Public\\Documents\\ZalneTia" };
            return directories.FirstOrDefault(Directory.Exists) ?? string.Empty;
        }

        /// <summary>
        /// Values are joined with ';' and no trailing separator, in the invariant culture so the
        /// decimal point stays '.'; e.g. [400.5, 401] gives "400.5;401", and an empty list gives
        /// "".
        /// </summary>
        public static string GetWavelengthsFromVector(ConstBufferDouble spectralCalib)
        {
            DoubleVector vectorToList = spectralCalib.getList();
            StringBuilder stringBuilder = new StringBuilder();

            for (int index = 0; index < vectorToList.Count; ++index)
            {
                if (index > 0)
                    stringBuilder.Append(';');

                stringBuilder.Append(vectorToList[index].ToString(CultureInfo.InvariantCulture));
            }

            return stringBuilder.ToString();
        }

        public static ZalneTiaHeader CreateHeader(zalnetia.Camera camera, string settingsFolderPath)
        {
            // The calibration parameters are read once, and SF goes into both SF and
            // scalingFactor.
            calibration_parameters_t calibrationParameters = camera.getCalibrationParameters();
            ZalneTiaHeader header = new(camera.getSpectralSize(), camera.getSpatialSize(), 0)
            {
                serialNumber = camera.getSerialNumber(),
                ID = camera.getId(),
                dw = (int)calibrationParameters.dw,
                SF = calibrationParameters.SF,
                integrationtime = camera.getIntegrationTime(),
                frameperiod = camera.getFramePeriod(),
                pixelSizeX = calibrationParameters.pixelsize_x,
                pixelSizeY = calibrationParameters.pixelsize_y,
                scalingFactor = calibrationParameters.SF,
                apertureSize = calibrationParameters.aperture_size,
                bitshift = calibrationParameters.bitshift,
                imageFormat = 0,
                shutter = 1,
            };
            camera.getSensorTemperature(ref header.temperature_start);
            camera.getParameter("Temperature_Calibration", ref header.temperature_calibration);
            camera.getParameter("default_R", ref header.defaultR);
            camera.getParameter("default_G", ref header.defaultG);
            camera.getParameter("default_B", ref header.defaultB);
            // The bad-pixel count sets the array length; the pixels are then copied from a second
            // getBadPixels call into that array.
            ConstBufferInt badPixels = camera.getBadPixels();
            header.nobp = (int)badPixels.size;
            header.badPixels = new int[header.nobp];
            camera.getBadPixels().copyToDestination(header.badPixels);

           
           camera.getSpectralCalibrationPerBand().copyToDestination(header.spectralCalib);
            camera.getREMatrix().copyToDestination(header.RE);
            camera.getQEMatrix().copyToDestination(header.QE);
            
                
            header.extensionVersion = 2;
            // Slots 0 to 5 are always flagged available; the loop below only fills slots 6 and up.
            Array.Fill(header.availableMatrices, (byte)1, 0, 6);
            header.resampled_spatial_size = camera.getResampledSpatialSize();
            header.resampled_spectral_size = camera.getResampledSpectralSize();

            // Values that GetMatrixIndex maps to 0 fail the >= 6 test and are skipped, as are
            // matrices the camera reports unavailable. A null camera matrix or null header slot
            // skips the value without setting its flag, so a 1 means data was copied; e.g. DF goes
            // to slot 17.
            calib_matrix_e[] values = (calib_matrix_e[])Enum.GetValues(typeof(calib_matrix_e));
            for (int i = 0; i < values.Length; ++i)
            {
                int matrixIndex = GetMatrixIndex(values[i]);
                if (matrixIndex >= 6 && camera.getCalibrationMatrixAvailable(values[i]))
                {
                    var x = camera.getCalibrationMatrix(values[i]);
                    var y = header.GetMatrix(matrixIndex);
                    if (x == null || y == null) continue;
                
                    header.availableMatrices[matrixIndex] = 1;
                    x.copyToDestination(header.GetMatrix(matrixIndex));
                }
            
            }

            return header;
        }

        public static int GetMatrixIndex(calib_matrix_e matrix)
        {
#pragma warning disable CS8524 // The switch expression does not handle some values of its input type (it is not exhaustive) involving an unnamed enum value.
            return matrix switch
            {
                calib_matrix_e.SNR_sensorModel => 6,
                calib_matrix_e.BPR => 8,
                calib_matrix_e.MCT => 9,
                calib_matrix_e.GCOEFF => 10,
                calib_matrix_e.IDEAL_SPEC_CALIB => 11,
                calib_matrix_e.SVS => 12,
                calib_matrix_e.IDEAL_SPAT_CALIB => 13,
                calib_matrix_e.PROT_CHROM => 14,
                calib_matrix_e.DF => 17,
                calib_matrix_e.DSM => 18,
                calib_matrix_e.VNORM => 19,
                _ => 0,
            };
#pragma warning restore CS8524 // The switch expression does not handle some values of its input type (it is not exhaustive) involving an unnamed enum value.
        }
    }
}
