/*
 * Builds header data for ZalneTia files from a zalnetia.Camera and resolves related settings.
 * CreateHeader reads sizes, calibration parameters, bad pixels and calibration matrices into a
 * ZalneTiaHeader, and uses GetMatrixIndex to place each optional matrix in its header slot.
 * GetFieldOfView turns lens readings into a field-of-view value. GetWavelengthsFromVector writes
 * the spectral calibration as text, and the home-folder methods pick a save location from the
 * arguments or from known public folders.
 */
using Jallavia.HardwareSDK.Device;
using Jallavia.HardwareSDK.Device.Devices.Cameras;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Jallavia.HardwareSDK.ZalneTia
{
    public class ZalneTiaHelper
    {
        /// <summary>
        /// Returns 0 whenever a lens query reports a negative error code, so a failed query looks
        /// the same as a zero field of view.
        /// </summary>
        public static double GetFieldOfView(zalnetia.Camera camera, bool translationStage = true)
        {
            double fieldOfView = 0;
            zalnetia.ErrorCode retVal = camera.getLensFieldOfView(ref fieldOfView);

            if ((int)retVal < 0)
                return 0;

            if (translationStage)
            {
                double workingDistance = 0;
                retVal = camera.getLensWorkingDistance(ref workingDistance);

                if ((int)retVal < 0)
                    return 0;

                // Halves the lens angle for the tangent, multiplies by working distance and scales
                // by 20; e.g. 0.2 rad at distance 100 gives 20*100*tan(0.1) ≈ 200.67.
                return 20 * workingDistance * Math.Tan(fieldOfView / 2);
            }
            else
                return fieldOfView * 57.29577951308232;
        }
        public static string ZalneTiaDefaultHome(CommandArgs arguments)
        {
            var defaultSaveLocation = GetZalneTiaDefaultHome();
            var homeFolder = arguments.GetValue<string>("SetFilePath", defaultSaveLocation);

            // An empty SetFilePath value falls back to the default, which is itself empty when
            // neither public folder exists.
            return homeFolder.Length > 0 ? homeFolder : defaultSaveLocation;
        }

        public static string GetZalneTiaDefaultHome()
        {
            // Candidates are checked in order, so the first folder wins if both exist.
            return (new []
            {
                @"C:\Users\Public\ZalneTia",
                @"C:\Users\Public\Documents\ZalneTia",
            }).FirstOrDefault(Directory.Exists) ?? "";
        }

        public static string GetWavelengthsFromVector(zalnetia.ConstBufferDouble spectralCalib)
        {
            var list = spectralCalib.getList();
            var stringBuilder = new StringBuilder();

            // Values are joined with ';' in the invariant culture, so the decimal separator does
            // not depend on locale; e.g. 400.5 and 401 give "400.5;401".
            for (var b = 0; b < list.Count; b++)
            {
                if (b > 0)
                    stringBuilder.Append(';');
                stringBuilder.Append(list[b].ToString(CultureInfo.InvariantCulture));
            }

            return stringBuilder.ToString();
        }
        public static ZalneTiaHeader CreateHeader(zalnetia.Camera camera, string settingsFolderPath)
        {
            var calibParams = camera.getCalibrationParameters();
            // SF from the calibration parameters fills both SF and scalingFactor.
            var header = new ZalneTiaHeader(camera.getSpectralSize(), camera.getSpatialSize(), 0)
            {
                serialNumber = camera.getSerialNumber(),
                ID = camera.getId(),
                dw = (int)calibParams.dw,
                SF = calibParams.SF,
                integrationtime = camera.getIntegrationTime(),
                frameperiod = camera.getFramePeriod(),
                pixelSizeX = calibParams.pixelsize_x,
                pixelSizeY = calibParams.pixelsize_y,
                scalingFactor = calibParams.SF,
                apertureSize = calibParams.aperture_size,
                bitshift = calibParams.bitshift,
                imageFormat = 3,
                shutter = 1,
            };

            camera.getSensorTemperature(ref header.temperature_start);
            camera.getParameter(@"default_R", ref header.defaultR);
            camera.getParameter(@"default_G", ref header.defaultG);
            camera.getParameter(@"default_B", ref header.defaultB);

            var noBP = camera.getBadPixels();
            header.nobp = (int)noBP.size;
            // The array is sized from the reported bad-pixel count before the copy fills it.
            header.badPixels = new int[header.nobp];
            camera.getBadPixels().copyToDestination(header.badPixels);

            camera.getSpectralCalibrationPerBand().copyToDestination(header.spectralCalib);
            camera.getREMatrix().copyToDestination(header.RE);
            camera.getQEMatrix().copyToDestination(header.QE);

            header.extensionVersion = 2;
            // The first six matrix slots are flagged available without asking the camera; the loop
            // below only handles higher slots.
            Array.Fill(header.availableMatrices, (byte)1, 0, 6);

            header.resampled_spatial_size = camera.getResampledSpatialSize();
            header.resampled_spectral_size = camera.getResampledSpectralSize();

            foreach (zalnetia.calib_matrix_e matrix in Enum.GetValues(typeof(zalnetia.calib_matrix_e)))
            {
                var idx = GetMatrixIndex(matrix);

                // Skips kinds mapped below 6, including unlisted kinds that map to 0.
                if (idx < 6)
                    continue;

                if (camera.getCalibrationMatrixAvailable(matrix) == false)
                    continue;

                var buffer = camera.getCalibrationMatrix(matrix);
                var data = header.GetMatrix(idx);
                // Skipped when the camera returns no buffer or the header has no storage for the
                // slot, which leaves its flag unset.
                if (buffer is null || data is null)
                    continue;

                header.availableMatrices[idx] = 1;
                buffer.copyToDestination(header.GetMatrix(idx));
            }

            return header;
        }

        /// <summary>
        /// Maps a calibration matrix kind to its slot in the header; unlisted kinds return 0, which
        /// CreateHeader does not copy.
        /// </summary>
        public static int GetMatrixIndex(zalnetia.calib_matrix_e matrix)
        {
            return matrix switch
            {
                zalnetia.calib_matrix_e.CALIB_RE_X => 6,
                zalnetia.calib_matrix_e.CALIB_RE_DARK => 8,
                zalnetia.calib_matrix_e.QE_X => 9,
                zalnetia.calib_matrix_e.QE_OUT_DARK => 10,
                zalnetia.calib_matrix_e.QE_OUT_LIGHT => 11,
                zalnetia.calib_matrix_e.QE_IN_DARK => 12,
                zalnetia.calib_matrix_e.QE_IN_LIGHT => 13,
                zalnetia.calib_matrix_e.QE_IN_BRIGHT => 14,
                zalnetia.calib_matrix_e.CDF1_ROWS => 17,
                zalnetia.calib_matrix_e.CDF1_COLUMNS => 18,
                zalnetia.calib_matrix_e.CDF2_COLUMNS => 19,
                _ => 0
            };
        }
    }
}
