/*
 * Static helpers around the zalnetia camera SDK. They turn a camera's lens field of view into a
 * width or an angle, and find the settings folder from command arguments. They also format
 * spectral calibration as text and copy a camera's identity, timing and calibration data into a
 * ZalneTiaHeader. Each method queries the camera or the arguments on its own, so none of them
 * needs another to be called first.
 */
using System.Globalization;
using System.Text;
using NLog;
using Jallavia.Hardware.Device.Devices.Cameras;
using zalnetia;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;
using Camera = zalnetia.Camera;
using Logger = NLog.Logger;

namespace Jallavia.Hardware.ZalneTia;

public abstract class ZalneTiaHelper
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Get field of view
    /// </summary>
    /// <param name="camera">Input camera</param>
    /// <param name="motorType">translation or rotation</param>
    /// <returns>Returned in radians for rotation and meters for translation</returns>
    public static double GetFieldOfView(Camera camera, string motorType = "translation")
    {
        var fov = 0.0;
        // A negative SDK status from either lens query makes the method return 0 instead of a
        // partial result.
        if (camera.getLensFieldOfView(ref fov) < 0)
        {
            return 0;
        }

        if (motorType.EqualsIgnoreCase("translation"))
        {
            var workingDistance = 0.0;
            if (camera.getLensWorkingDistance(ref workingDistance) < 0)
            {
                return 0;
            }
            // For an fov of 0.5 rad and a working distance of 1.0, this gives 20 × 1.0 × tan(0.25)
            // ≈ 5.107.
            return 20.0 * workingDistance * Math.Tan(fov / 2.0);
        }
        if (motorType.EqualsIgnoreCase("rotation"))
        {
            // rad to degrees
            return fov * 57.29577951308232;
        }
        // A motor type other than the two recognised ones gets the raw lens value back unchanged.
        return fov;
    }

    public static string GetFolderOrDefault(Device.CommandArgs arguments)
    {
        var defaultHome = GetZalneTiaDefaultHome();
        var setPath = arguments.GetValue("SetFilePath", defaultHome);
        // An empty SetFilePath falls back to the default home, which can itself be empty when
        // neither candidate folder exists.
        return setPath.Length > 0 ? setPath : defaultHome;
    }
    
    public static string GetZalneTiaDefaultHome()
    {
        // The first candidate folder that exists is used, checked in the order listed.
        return new[]
        {
            "C:\\Users\\Public\\ZalneTia",
            @"C:\Users\Public\Documents\ZalneTia"
        }.FirstOrDefault(Directory.Exists) ?? "";
    }

    public static string GetWavelengthsFromVector(ConstBufferDouble spectralCalib)
    {
        DoubleVector buffer = spectralCalib.getList();
        StringBuilder spectralBands = new();
        // Values are joined with semicolons in invariant culture, so [400.5, 401] becomes
        // "400.5;401" in any locale; an empty buffer yields an empty string.
        for (var i = 0; i < buffer.Count; i++)
        {
            if (i > 0)
            {
                spectralBands.Append(';');
            }
            spectralBands.Append(buffer[i].ToString(CultureInfo.InvariantCulture));
        }
        return spectralBands.ToString();
    }

    public static ZalneTiaHeader CreateHeader(Camera camera)
    {
        calibration_parameters_t calib = camera.getCalibrationParameters();
        ZalneTiaHeader header = new(camera.getSpectralSize(), camera.getSpatialSize(), 0)
        {
            serialNumber = camera.getSerialNumber(),
            ID = camera.getId(),
            dw = (int)calib.dw,
            SF = calib.SF,
            integrationtime = camera.getIntegrationTime(),
            frameperiod = camera.getFramePeriod(),
            pixelSizeX = calib.pixelsize_x,
            pixelSizeY = calib.pixelsize_y,
            scalingFactor = calib.SF,
            apertureSize = calib.aperture_size,
            bitshift = calib.bitshift,
            imageFormat = (int)image_format_e.CF_16BIT_UNSIGNED_INT,
            shutter = (int)shutter_state_e.STATE_ON
        };

        // These values are written straight into header fields by reference, after the initializer
        // has set the others.
        camera.getSensorTemperature(ref header.temperature_start);
        camera.getParameter("Temperature_Calibration", ref header.temperature_calibration);
        camera.getParameter("default_R", ref header.defaultR);
        camera.getParameter("default_G", ref header.defaultG);
        camera.getParameter("default_B", ref header.defaultB);

        ConstBufferInt badPixels = camera.getBadPixels();
        header.nobp = (int)badPixels.size;
        // The destination array is sized to the reported bad-pixel count before the copy, so it
        // matches the source buffer.
        header.badPixels = new int[header.nobp];
        camera.getBadPixels().copyToDestination(header.badPixels);

        // Note that spectralCalib have nb spectral elements
        camera.getSpectralCalibrationPerBand().copyToDestination(header.spectralCalib);

        // Setting RE matrix
        camera.getREMatrix().copyToDestination(header.RE);
        
        // Setting QE matrix
        camera.getQEMatrix().copyToDestination(header.QE);

        // Enhancement
        header.extensionVersion = 2;
        // Slots 0 to 5 are always flagged as available; the loop below fills only slots 6 and up.
        Array.Fill(header.availableMatrices, (byte)1, 0, 6);
        header.resampled_spatial_size = camera.getResampledSpatialSize();
        header.resampled_spectral_size = camera.getResampledSpectralSize();
        
        foreach (var enumValue in Enum.GetValues<calib_matrix_e>())
        {
            var index = GetMatrixIndex(enumValue);
            // Enum values with no mapped slot get 0 and are skipped along with the fixed slots.
            // For example, CALIB_MATRIX_DARK maps to slot 8 and is copied only when the camera
            // reports it available and both buffers exist.
            if (index < 6 || !camera.getCalibrationMatrixAvailable(enumValue))
            {
                continue;
            }
            var matrix = camera.getCalibrationMatrix(enumValue);
            var buffer = header.GetMatrix(index);
            
            if (matrix == null || buffer == null)
            {
                continue;
            }
            header.availableMatrices[index] = 1;
            matrix.copyToDestination(header.GetMatrix(index));
        }
        
        return header;
    }

    /// <summary>
    /// This mapping assigns no calibration matrix to slots 7, 15 or 16, and every unlisted value
    /// falls to 0.
    /// </summary>
    private static int GetMatrixIndex(calib_matrix_e matrix)
    {
        return matrix switch
        {
            calib_matrix_e.CALIB_MATRIX_NL => 6,
            calib_matrix_e.CALIB_MATRIX_DARK => 8,
            calib_matrix_e.CALIB_MATRIX_FF => 9,
            calib_matrix_e.CALIB_MATRIX_REFLECTIVITY => 10,
            calib_matrix_e.CALIB_MATRIX_DIR_HEMIS => 11,
            calib_matrix_e.CALIB_MATRIX_HEMIS_HEMIS => 12,
            calib_matrix_e.CALIB_MATRIX_HEMIS_DIR => 13,
            calib_matrix_e.CALIB_MATRIX_DIR_DIR => 14,
            calib_matrix_e.CALIB_MATRIX_UMBRA => 17,
            calib_matrix_e.CALIB_MATRIX_EMISSIVITY => 18,
            calib_matrix_e.CALIB_MATRIX_SPECTRALON => 19,
            _ => 0
        };
    }
}
