/*
 * Reads and writes the binary header of a ZalneTia camera file, keeping every header field as a
 * public member. Parsing runs from a file path or byte array into Parse(Stream), which reads the
 * 8-byte name and picks a layout: a short NOFIMA S/C form, an empty NOFIMA R form, or the full
 * ZALNETIA form, whose fixed fields are followed by calibration arrays sized from spectralSize and
 * spatialSize. In the ZALNETIA form the 200-byte supplier block may hold an extension with
 * per-array presence flags in availableMatrices, and reading, writing and GetMatrix all use the
 * same index order for those arrays. CreateHeader writes the ZALNETIA form back and patches its
 * total length in, and the remaining methods derive values from the calibration fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Jallavia.Hardware.Device.Devices.Cameras;

/// <summary>
/// Derives from ZalneTiaHelper so the array and string read/write helpers and GetBadPixelMap can be
/// called unqualified.
/// </summary>
public class ZalneTiaHeader : ZalneTiaHelper
{
    /// <summary>
    /// Holds the 8-byte tag read first, with trailing NULs trimmed, which decides the layout Parse
    /// follows.
    /// </summary>
    public string name;
    /// <summary>
    /// Total byte length of the written header, arrays included; CreateHeader sets it from the
    /// stream position and stores it at byte offset 8.
    /// </summary>
    public uint headerSize;
    public uint serialNumber;
    public string configFile;
    public string settingFile;
    public double scalingFactor;
    public int numberOfBackground;
    /// <summary>
    /// Together with spatialSize this sets the length of every calibration array: per-band arrays
    /// hold spectralSize values and per-pixel arrays hold spectralSize * spatialSize values.
    /// </summary>
    public uint spectralSize;
    public uint spatialSize;
    public int numberOfFrames;
    public int electronics;
    public int comsettingsElectronics;
    public string comportElectronics;
    public int fanSpeed;
    public int backTemperature;
    public int Pback;
    public int Iback;
    public int Dback;
    public string comport;
    public string detectstring;
    public string sensor;
    public double temperature_end;
    public double temperature_start;
    public double temperature_calibration;
    public string framegrabber;
    public string ID;
    public string supplier;
    public string leftGain;
    public string rightGain;
    public string comment;
    public string backgroundFile;
    public string recordHD;
    public int unknownPOINTER;
    public int serverIndex;
    public int comsettings;
    public int binning;
    public int detected;
    public uint frameperiod;
    public uint defaultR;
    public uint defaultG;
    public uint defaultB;
    public int bitshift;
    public int temperatureOffset;
    public int shutter;
    public int backgroundPresent;
    public int power;
    public int current;
    public int bias;
    public int bandwidth;
    public int vin;
    public int vref;
    public int sensorVin;
    public int sensorVref;
    public int coolingTemperature;
    public int windowStart;
    public int windowStop;
    public int readoutTime;
    public int p;
    public int i;
    public int d;
    /// <summary>
    /// Number of ints read into and written from badPixels, whatever length badPixels has.
    /// </summary>
    public int nobp;
    public int dw;
    public int mEQ;
    public int lens;
    public int FOVexp;
    public int scanningMode;
    public int calibAvailable;
    public int numberOfAvg;
    public double SF;
    public double apertureSize;
    public double pixelSizeX;
    public double pixelSizeY;
    public double temperature;
    public int spectralCalibPOINTER;
    public int REPOINTER;
    public int QEPOINTER;
    public int backgroundPOINTER;
    public int badPixelsPOINTER;
    public int imageFormat;
    public double[] spectralCalib;
    public double[] QE;
    public double[] RE;
    public double[] background;
    /// <summary>
    /// One-based indices into a frame of spatialSize by spectralSize pixels, as GetBadPixelMap
    /// interprets them.
    /// </summary>
    public int[] badPixels;
    public double[] backgroundLast;
    public int extensionVersion;
    public uint resampled_spectral_size;
    public uint resampled_spatial_size;
    public double[] spectral_fwhm;
    public double[] spectral_fwhm_all;
    public double[] spectral_calibration_matrix;
    public double[] qe_all;
    public double[] temperature_compensation;
    public double[] sensormodel;
    public double[] spatial_calibration_matrix;
    public double[] resampled_central_pixels;
    public double[] resampled_central_wavelengths;
    public double[] first_background_std_deviation;
    public double[] second_background_std_deviation;
    public double[] spectral_calib_delta;
    public double[] resampled_central_wavelengths_delta;
    public double[] spectral_calibration_matrix_delta;
    /// <summary>
    /// Defaults stay in place for NOFIMA headers and for the test constructor; the ZALNETIA branch
    /// of Parse overwrites them.
    /// </summary>
    public double maxFramerate = 5000d;
    /// <summary>
    /// Measured in microseconds, since GetScalingComp divides it by 1,000,000 to get seconds; the
    /// default 10000 gives 0.01 s.
    /// </summary>
    public uint integrationtime = 10000u;
    /// <summary>
    /// One flag byte per array, in the order Parse reads them: 0 spectralCalib, 1 QE, 2 RE, 3
    /// background, 4 badPixels, 5 backgroundLast, 6 to 19 the extension arrays. An array whose flag
    /// is zero is neither read nor written.
    /// </summary>
    public byte[] availableMatrices = new byte[32];
    /// <summary>
    /// Copied in from the extension block and written back unchanged; nothing else in this class
    /// reads it.
    /// </summary>
    public byte[] methodUsed = new byte[16];
    /// <summary>
    /// Carries the unused tail of the 200-byte extension block so a header that is read and written
    /// again keeps that block at 200 bytes.
    /// </summary>
    public byte[] rest = new byte[104];
    // Kept with the header in memory only; the binary layout has no place for them.
    public int data_ignore_value;
    public Hyspexdate_t acquisition_date;
    public Hyspextime_t acquisition_starttime;

    /// <summary>
    /// Now takes year, month and day from the local clock.
    /// </summary>
    public record struct Hyspexdate_t(int Year, int Month, int Day)
    {
        public static Hyspexdate_t Now => new(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
    }

    public record struct Hyspextime_t(int Hour, int Minute, int Second)
    {
        public static Hyspextime_t Now => new(DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
    }

    /// <summary>
    /// Turns any failure into null: a null or empty array, an unknown name, or a stream too short
    /// for the fields all end up returning null instead of throwing.
    /// </summary>
    public static ZalneTiaHeader Parse(byte[] binaryHeader)
    {
        try
        {
            if (binaryHeader != null && binaryHeader.Length > 0)
            {
                return new ZalneTiaHeader(binaryHeader);
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Compared with the 32-bit integer at offset 32 of the supplier block to tell the extended
    /// layout from the plain one, and written at that spot when extensionVersion is positive.
    /// </summary>
    private static readonly int extensionMarker = 0xBEEF;
    
    /// <summary>
    /// Throws if the file cannot be opened or its header is not understood; only the static
    /// Parse(byte[]) swallows errors.
    /// </summary>
    public ZalneTiaHeader(string file)
    {
        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read))
        {
            Parse(fs);
        }
    }

    /// <summary>
    /// Reads the header from the start of the array; bytes after the header are left unread.
    /// </summary>
    public ZalneTiaHeader(byte[] data)
    {
        using (var ms = new MemoryStream(data))
        {
            Parse(ms);
        }
    }

    /// <summary>
    /// Reads fields strictly in stream order, so each read depends on the one before it. Disposing
    /// the BinaryReader also closes the stream passed in, so callers cannot use that stream
    /// afterwards.
    /// </summary>
    public void Parse(Stream fs)
    {
        using (var buffer = new BinaryReader(fs))
        {
            // Reads exactly 8 bytes whatever the layout; in the ZALNETIA layout headerSize follows
            // at offset 8.
            name = ReadString(buffer, 8);
            // The NOFIMA S and C layouts hold only sizes, pixel sizes and four arrays, with no
            // length-prefixed fields.
            if (name.Equals("NOFIMA S") || name.Equals("NOFIMA C"))
            {
                // The sizes are read before the arrays because the array lengths depend on them;
                // for example spectralSize 4 and spatialSize 3 give 4 values each for
                // spectralCalib and QE and 12 each for RE and background.
                spectralSize = buffer.ReadUInt32();
                spatialSize = buffer.ReadUInt32();
                pixelSizeX = buffer.ReadDouble();
                pixelSizeY = buffer.ReadDouble();
                spectralCalib = ReadDoubleArray(buffer, spectralSize);
                QE = ReadDoubleArray(buffer, spectralSize);
                RE = ReadDoubleArray(buffer, spectralSize * spatialSize);
                background = ReadDoubleArray(buffer, spectralSize * spatialSize);
            }
            else if (name.Equals("NOFIMA R"))
            {
            }
            else if (name.StartsWith("ZALNETIA"))
            {
                // The stored length is read but not checked; Parse reads exactly the fields and
                // arrays the other values call for.
                headerSize = buffer.ReadUInt32();
                serialNumber = buffer.ReadUInt32();
                configFile = ReadString(buffer, 200);
                settingFile = ReadString(buffer, 120);
                scalingFactor = buffer.ReadDouble();
                electronics = buffer.ReadInt32();
                comsettingsElectronics = buffer.ReadInt32();
                comportElectronics = ReadString(buffer, 44);
                fanSpeed = buffer.ReadInt32();
                backTemperature = buffer.ReadInt32();
                Pback = buffer.ReadInt32();
                Iback = buffer.ReadInt32();
                Dback = buffer.ReadInt32();
                comport = ReadString(buffer, 64);
                detectstring = ReadString(buffer, 200);
                sensor = ReadString(buffer, 176);
                temperature_end = buffer.ReadDouble();
                temperature_start = buffer.ReadDouble();
                temperature_calibration = buffer.ReadDouble();
                framegrabber = ReadString(buffer, 200);
                ID = ReadString(buffer, 200);
                // The 200-byte supplier block is read as raw bytes because its shape depends on
                // whether the extension marker is present.
                var temp = buffer.ReadBytes(200);
                // Extension layout by byte offset: 0 to 31 supplier, 32 marker, 36
                // extensionVersion, 40 to 71 availableMatrices, 72 to 87 methodUsed, 88 and 92 the
                // resampled sizes, 96 to 199 rest; 32+4+4+32+16+4+4+104 makes 200.
                if (BitConverter.ToInt32(temp, 32) == extensionMarker)
                {
                    supplier = Encoding.UTF8.GetString(temp, 0, 32).TrimEnd('\0');
                    extensionVersion = BitConverter.ToInt32(temp, 36);
                    // Copies exactly 32 and 16 bytes, the fixed lengths of availableMatrices and
                    // methodUsed.
                    Array.Copy(temp, 40, availableMatrices, 0, availableMatrices.Length);
                    Array.Copy(temp, 72, methodUsed, 0, methodUsed.Length);
                    resampled_spectral_size = BitConverter.ToUInt32(temp, 88);
                    resampled_spatial_size = BitConverter.ToUInt32(temp, 92);
                    Array.Copy(temp, 96, rest, 0, rest.Length);
                }
                else
                {
                    // Without the marker the whole block is supplier text, and the first six flags
                    // are set so the six base arrays are read exactly as the plain layout stores
                    // them; extensionVersion stays at its value, 0 on a new object, so no
                    // extension arrays are read.
                    supplier = Encoding.UTF8.GetString(temp, 0, 200).TrimEnd('\0');
                    Array.Fill(availableMatrices, (byte)1, 0, 6);
                }

                // Fixed-length strings are read through ReadString, which trims trailing NULs; a
                // stream ending early makes it throw.
                leftGain = ReadString(buffer, 32);
                rightGain = ReadString(buffer, 32);
                comment = ReadString(buffer, 200);
                backgroundFile = ReadString(buffer, 200);
                // Reads one byte as a string.
                recordHD = ReadString(buffer, 1);
                unknownPOINTER = buffer.ReadInt32();
                serverIndex = buffer.ReadInt32();
                comsettings = buffer.ReadInt32();
                numberOfBackground = buffer.ReadInt32();
                // In this layout the sizes come only after the text fields, yet all arrays read
                // below still depend on them.
                spectralSize = buffer.ReadUInt32();
                spatialSize = buffer.ReadUInt32();
                binning = buffer.ReadInt32();
                detected = buffer.ReadInt32();
                integrationtime = buffer.ReadUInt32();
                frameperiod = buffer.ReadUInt32();
                defaultR = buffer.ReadUInt32();
                defaultG = buffer.ReadUInt32();
                defaultB = buffer.ReadUInt32();
                bitshift = buffer.ReadInt32();
                temperatureOffset = buffer.ReadInt32();
                shutter = buffer.ReadInt32();
                backgroundPresent = buffer.ReadInt32();
                power = buffer.ReadInt32();
                current = buffer.ReadInt32();
                bias = buffer.ReadInt32();
                bandwidth = buffer.ReadInt32();
                vin = buffer.ReadInt32();
                vref = buffer.ReadInt32();
                sensorVin = buffer.ReadInt32();
                sensorVref = buffer.ReadInt32();
                coolingTemperature = buffer.ReadInt32();
                windowStart = buffer.ReadInt32();
                windowStop = buffer.ReadInt32();
                readoutTime = buffer.ReadInt32();
                p = buffer.ReadInt32();
                i = buffer.ReadInt32();
                d = buffer.ReadInt32();
                numberOfFrames = buffer.ReadInt32();
                nobp = buffer.ReadInt32();
                dw = buffer.ReadInt32();
                mEQ = buffer.ReadInt32();
                lens = buffer.ReadInt32();
                FOVexp = buffer.ReadInt32();
                scanningMode = buffer.ReadInt32();
                calibAvailable = buffer.ReadInt32();
                numberOfAvg = buffer.ReadInt32();
                SF = buffer.ReadDouble();
                apertureSize = buffer.ReadDouble();
                pixelSizeX = buffer.ReadDouble();
                pixelSizeY = buffer.ReadDouble();
                temperature = buffer.ReadDouble();
                maxFramerate = buffer.ReadDouble();
                // These offsets are stored and written back but not used for seeking; the arrays
                // are read one after another straight after imageFormat.
                spectralCalibPOINTER = buffer.ReadInt32();
                REPOINTER = buffer.ReadInt32();
                QEPOINTER = buffer.ReadInt32();
                backgroundPOINTER = buffer.ReadInt32();
                badPixelsPOINTER = buffer.ReadInt32();
                imageFormat = buffer.ReadInt32();
                
                // This is just an index used to look up availableMatrices[x]
                int x = 0;

                // Each x++ moves to the next flag, so the order of these reads must stay the same
                // as in CreateHeader and GetMatrix.
                spectralCalib = ReadDoubleArray(buffer, spectralSize, x++);
                QE = ReadDoubleArray(buffer, spectralSize, x++);
                RE = ReadDoubleArray(buffer, spectralSize * spatialSize, x++);
                background = ReadDoubleArray(buffer, spectralSize * spatialSize, x++);
                // Bad pixels are ints, not doubles, so flag 4 is tested here directly, and the
                // index still advances when the flag is clear.
                if (availableMatrices[x++] > 0)
                {
                    badPixels = ReadIntArray(buffer, nobp);
                }

                // Flag 5; with no marker this is the last array read.
                backgroundLast = ReadDoubleArray(buffer, spectralSize * spatialSize, x++);

                // Extension arrays are read only when the version is exactly 2; x starts here at
                // 6.
                if (extensionVersion == 2)
                {
                    spectral_fwhm = ReadDoubleArray(buffer, spectralSize, x++);
                    spectral_fwhm_all = ReadDoubleArray(buffer, spectralSize * spatialSize, x++);
                    spectral_calibration_matrix = ReadDoubleArray(buffer, spectralSize * spatialSize, x++);
                    qe_all = ReadDoubleArray(buffer, spectralSize * spatialSize, x++);
                    // Holds two values per band, so spectralSize 4 gives 8 doubles.
                    temperature_compensation = ReadDoubleArray(buffer, 2 * spectralSize, x++);
                    sensormodel = ReadDoubleArray(buffer, spectralSize, x++);
                    spatial_calibration_matrix = ReadDoubleArray(buffer, spectralSize * spatialSize, x++);

                    // Sized from the resampled sizes taken from the extension block, not from
                    // spectralSize or spatialSize.
                    resampled_central_pixels = ReadDoubleArray(buffer, resampled_spatial_size, x++);
                    resampled_central_wavelengths = ReadDoubleArray(buffer, resampled_spectral_size, x++);
                    first_background_std_deviation = ReadDoubleArray(buffer, spectralSize * spatialSize, x++);
                    second_background_std_deviation = ReadDoubleArray(buffer, spectralSize * spatialSize, x++);
                    spectral_calib_delta = ReadDoubleArray(buffer, spectralSize, x++);
                    resampled_central_wavelengths_delta = ReadDoubleArray(buffer, resampled_spectral_size, x++);
                    spectral_calibration_matrix_delta =
                        ReadDoubleArray(buffer, spectralSize * spatialSize, x++);
                }
            }
            else
            {
                // Propagates out of the constructors; only the static Parse(byte[]) turns it into
                // null.
                throw new Exception("Unknow ZalneTia header name: " + name);
            }
        }
    }

    /// <summary>
    /// Ceates a ZalneTia header. Used for testing purposes
    /// </summary>
    /// <param name="spectralSize"></param>
    /// <param name="spatialSize"></param>
    public ZalneTiaHeader(uint spectralSize, uint spatialSize, int numberOfFrames = 0)
    {
        // The trailing NUL is stripped again on read, so this name round-trips as "ZALNETIA" and
        // passes the StartsWith check.
        name = "ZALNETIA\0";
        // extensionVersion stays 0, so CreateHeader writes this header in the plain layout with
        // all six base arrays.
        this.spectralSize = spectralSize;
        this.spatialSize = spatialSize;
        this.numberOfFrames = numberOfFrames;
        // Arrays are sized to match the dimensions because CreateHeader writes each non-null array
        // at its own length.
        spectralCalib = new double[spectralSize];
        QE = new double[spectralSize];
        RE = new double[spectralSize * spatialSize];
        background = new double[spectralSize * spatialSize];
        backgroundLast = new double[spectralSize * spatialSize];
    }

    /// <summary>
    /// Always consumes size bytes and trims trailing NULs, so "AB" padded to 8 bytes reads back as
    /// "AB".
    /// </summary>
    public static string ReadString(BinaryReader buffer, int size)
    {
        byte[] tempbuffer = buffer.ReadBytes(size);
        // If fewer than size bytes remain, ReadBytes returns a shorter array and GetString throws
        // because the range runs past its end.
        return Encoding.UTF8.GetString(tempbuffer, 0, size).TrimEnd('\0');
    }

    /// <summary>
    /// Returns null and consumes nothing when the flag is clear, so reading stays in step only if
    /// the same flags governed the write.
    /// </summary>
    public double[] ReadDoubleArray(BinaryReader buffer, uint size, int index)
    {
        // index must be below 32, the length of availableMatrices.
        if (availableMatrices[index] > 0)
        {
            return ReadDoubleArray(buffer, size);
        }
        
        return null;
    }

    /// <summary>
    /// Writes nothing when the flag is clear, the counterpart of ReadDoubleArray's null result.
    /// </summary>
    public void PutDoubleArray(BinaryWriter buffer, double[] value, uint size, int index)
    {
        if (availableMatrices[index] > 0)
        {
            PutDoubleArray(buffer, value, size);
        }
    }

    /// <summary>
    /// Writes only the header bytes, replacing any existing file.
    /// </summary>
    public void Save(string file)
    {
        File.WriteAllBytes(file, CreateHeader());
    }

    /// <summary>
    /// Builds the ZALNETIA layout in memory in the same field order Parse reads it. A non-null
    /// array is written at its own length, so its length must equal the size passed, or every later
    /// field shifts on read.
    /// </summary>
    public byte[] CreateHeader()
    {
        MemoryStream stream = new MemoryStream();
        using (BinaryWriter buffer = new BinaryWriter(stream))
        {
            // Only the "ZALNETIA" layout is written, so a header parsed from a "NOFIMA" source is
            // saved in a different shape from the one it was read from.
            PutBytes(buffer, name, 8);
            // Space for header size, we will write it later.
            buffer.Write(0);
            // Fixed-length strings are written through PutBytes, which pads with zeros up to the
            // field width.
            buffer.Write(serialNumber);
            PutBytes(buffer, configFile, 200);
            PutBytes(buffer, settingFile, 120);
            buffer.Write(scalingFactor);
            buffer.Write(electronics);
            buffer.Write(comsettingsElectronics);
            PutBytes(buffer, comportElectronics, 44);
            buffer.Write(fanSpeed);
            buffer.Write(backTemperature);
            buffer.Write(Pback);
            buffer.Write(Iback);
            buffer.Write(Dback);
            PutBytes(buffer, comport, 64);
            PutBytes(buffer, detectstring, 200);
            PutBytes(buffer, sensor, 176);
            buffer.Write(temperature_end);
            buffer.Write(temperature_start);
            buffer.Write(temperature_calibration);
            PutBytes(buffer, framegrabber, 200);
            PutBytes(buffer, ID, 200);
            // Original versions had supplier in 200 bytes.
            if (extensionVersion > 0)
            {
                // The extended form writes supplier as 32 bytes followed by the marker and
                // extension fields at the offsets Parse expects inside the 200-byte block.
                PutBytes(buffer, supplier, 32);
                // Written as a 4-byte int at offset 32 of the block, where Parse looks for it.
                buffer.Write(extensionMarker);
                buffer.Write(extensionVersion);
                // Writes all 32 flag bytes and then the 16 methodUsed bytes, however they were
                // filled.
                buffer.Write(availableMatrices);
                buffer.Write(methodUsed);
                buffer.Write(resampled_spectral_size);
                buffer.Write(resampled_spatial_size);
                // Rest delevert to keep size.
                buffer.Write(rest);
            }
            else
            {
                // With extensionVersion 0 or less no marker is written, so Parse treats the full
                // 200 bytes as supplier text.
                PutBytes(buffer, supplier, 200);
            }
            
            PutBytes(buffer, leftGain, 32);
            PutBytes(buffer, rightGain, 32);
            PutBytes(buffer, comment, 200);
            PutBytes(buffer, backgroundFile, 200);
            PutBytes(buffer, recordHD, 1);
            buffer.Write(unknownPOINTER);
            buffer.Write(serverIndex);
            buffer.Write(comsettings);
            buffer.Write(numberOfBackground);
            // Written in the same position as in Parse; the array lengths below follow these
            // values.
            buffer.Write(spectralSize);
            buffer.Write(spatialSize);
            buffer.Write(binning);
            buffer.Write(detected);
            buffer.Write(integrationtime);
            buffer.Write(frameperiod);
            buffer.Write(defaultR);
            buffer.Write(defaultG);
            buffer.Write(defaultB);
            buffer.Write(bitshift);
            buffer.Write(temperatureOffset);
            buffer.Write(shutter);
            buffer.Write(backgroundPresent);
            buffer.Write(power);
            buffer.Write(current);
            buffer.Write(bias);
            buffer.Write(bandwidth);
            buffer.Write(vin);
            buffer.Write(vref);
            buffer.Write(sensorVin);
            buffer.Write(sensorVref);
            buffer.Write(coolingTemperature);
            buffer.Write(windowStart);
            buffer.Write(windowStop);
            buffer.Write(readoutTime);
            buffer.Write(p);
            buffer.Write(i);
            buffer.Write(d);
            buffer.Write(numberOfFrames);
            buffer.Write(nobp);
            buffer.Write(dw);
            buffer.Write(mEQ);
            buffer.Write(lens);
            buffer.Write(FOVexp);
            buffer.Write(scanningMode);
            buffer.Write(calibAvailable);
            buffer.Write(numberOfAvg);
            buffer.Write(SF);
            buffer.Write(apertureSize);
            buffer.Write(pixelSizeX);
            buffer.Write(pixelSizeY);
            buffer.Write(temperature);
            buffer.Write(maxFramerate);
            buffer.Write(spectralCalibPOINTER);
            buffer.Write(REPOINTER);
            buffer.Write(QEPOINTER);
            buffer.Write(backgroundPOINTER);
            buffer.Write(badPixelsPOINTER);
            buffer.Write(imageFormat);
            
            // In the extended layout the first six arrays follow availableMatrices, as Parse reads
            // them. In the plain layout they are always written. Null arrays are written as zeros
            // of the given size.
            if (extensionVersion > 0)
            {
                // The base arrays go through the flags in the same order Parse reads them, and m++
                // moves past each flag even when nothing is written.
                int m = 0;

                PutDoubleArray(buffer, spectralCalib, spectralSize, m++);
                PutDoubleArray(buffer, QE, spectralSize, m++);
                PutDoubleArray(buffer, RE, spectralSize * spatialSize, m++);
                PutDoubleArray(buffer, background, spectralSize * spatialSize, m++);
                // Flag 4 covers the int bad pixel array, written with nobp entries when badPixels
                // is null.
                if (availableMatrices[m++] > 0)
                {
                    PutIntArray(buffer, badPixels, nobp);
                }

                PutDoubleArray(buffer, backgroundLast, spectralSize * spatialSize, m++);
            }
            else
            {
                // With no extension, Parse sets the first six flags itself, so all six arrays must
                // be present here.
                PutDoubleArray(buffer, spectralCalib, spectralSize);
                PutDoubleArray(buffer, QE, spectralSize);
                PutDoubleArray(buffer, RE, spectralSize * spatialSize);
                PutDoubleArray(buffer, background, spectralSize * spatialSize);
                // Writes nobp zeros when badPixels is null, keeping the layout Parse expects.
                PutIntArray(buffer, badPixels, nobp);
                PutDoubleArray(buffer, backgroundLast, spectralSize * spatialSize);
            }

            if (extensionVersion >= 2)
            {
                // This is just an index used to look up availableMatrices[x]
                int x = 6;

                // Extension arrays start at flag 6, right after the six base ones.
                PutDoubleArray(buffer, spectral_fwhm, spectralSize, x++);
                PutDoubleArray(buffer, spectral_fwhm_all, spectralSize * spatialSize, x++);
                PutDoubleArray(buffer, spectral_calibration_matrix, spectralSize * spatialSize, x++);
                PutDoubleArray(buffer, qe_all, spectralSize * spatialSize, x++);
                PutDoubleArray(buffer, temperature_compensation, 2 * spectralSize, x++);
                PutDoubleArray(buffer, sensormodel, spectralSize, x++);
                PutDoubleArray(buffer, spatial_calibration_matrix, spectralSize * spatialSize, x++);
                PutDoubleArray(buffer, resampled_central_pixels, resampled_spatial_size, x++);
                PutDoubleArray(buffer, resampled_central_wavelengths, resampled_spectral_size, x++);
                PutDoubleArray(buffer, first_background_std_deviation, spectralSize * spatialSize, x++);
                PutDoubleArray(buffer, second_background_std_deviation, spectralSize * spatialSize, x++);

                PutDoubleArray(buffer, spectral_calib_delta, spectralSize, x++);
                PutDoubleArray(buffer, resampled_central_wavelengths_delta, resampled_spectral_size, x++);
                PutDoubleArray(buffer, spectral_calibration_matrix_delta, spectralSize * spatialSize, x++);
            }

            // The position here is the full header length, arrays included.
            headerSize = (uint)stream.Position;

            // Seek back to headerSize and write it
            stream.Seek(8, SeekOrigin.Begin);
            // Offset 8 is right after the 8-byte name, where the zero placeholder was written.
            buffer.Write(headerSize);

            // Seek back to the end of the stream to allow the user of this method to append to the new header
            stream.Seek(0, SeekOrigin.End);

            // ToArray returns the whole stream whatever the current position.
            return stream.ToArray();
        }
    }
    
    /// <summary>
    /// Index order matches availableMatrices and Parse. Each case stores its result back in the
    /// field, so a null or wrongly sized array is replaced by a zeroed one of the current size; for
    /// example QE of length 4 with spectralSize 5 becomes a new 5-element array and its old values
    /// are dropped.
    /// </summary>
    public double[] GetMatrix(int index)
    {
        switch (index)
        {
            case 0:
                return spectralCalib = GetOrCreate(spectralCalib, spectralSize);
            case 1:
                return QE = GetOrCreate(QE, spectralSize);
            case 2:
                return RE = GetOrCreate(RE, spectralSize * spatialSize);
            case 3:
                return background = GetOrCreate(background, spectralSize * spatialSize);
            case 4:
                // Index 4 is the bad pixel list, which is int[] and so has no double array to
                // return.
                return null;
            case 5:
                return backgroundLast = GetOrCreate(backgroundLast, spectralSize * spatialSize);
            case 6:
                return spectral_fwhm = GetOrCreate(spectral_fwhm, spectralSize);
            case 7:
                return spectral_fwhm_all = GetOrCreate(spectral_fwhm_all, spectralSize * spatialSize);
            case 8:
                return spectral_calibration_matrix = GetOrCreate(spectral_calibration_matrix, spectralSize * spatialSize);
            case 9:
                return qe_all = GetOrCreate(qe_all, spectralSize * spatialSize);
            case 10:
                return temperature_compensation = GetOrCreate(temperature_compensation, 2 * spectralSize);
            case 11:
                return sensormodel = GetOrCreate(sensormodel, spectralSize);
            case 12:
                return spatial_calibration_matrix = GetOrCreate(spatial_calibration_matrix, spectralSize * spatialSize);
            case 13:
                return resampled_central_pixels = GetOrCreate(resampled_central_pixels, resampled_spatial_size);
            case 14:
                return resampled_central_wavelengths = GetOrCreate(resampled_central_wavelengths, resampled_spectral_size);
            case 15:
                return first_background_std_deviation = GetOrCreate(first_background_std_deviation, spectralSize * spatialSize);
            case 16:
                return second_background_std_deviation = GetOrCreate(second_background_std_deviation, spectralSize * spatialSize);
            case 17:
                return spectral_calib_delta = GetOrCreate(spectral_calib_delta, spectralSize);
            case 18:
                return resampled_central_wavelengths_delta = GetOrCreate(resampled_central_wavelengths_delta, resampled_spectral_size);
            case 19:
                return spectral_calibration_matrix_delta = GetOrCreate(spectral_calibration_matrix_delta, spectralSize * spatialSize);
        }

        // Any index outside 0 to 19 returns null without touching a field.
        return null;
    }

    /// <summary>
    /// Keeps the existing array only if its length equals size; otherwise returns a new zeroed
    /// array of that size.
    /// </summary>
    private static double[] GetOrCreate(double[] data, uint size)
    { 
        if (data != null && data.Length == size)
        {
            return data;
        }
        
        return new double[size];
    }

    /// <summary>
    /// Estimates the wavelength step per band from spectralCalib, which must not be null. Arrays of
    /// length 2 or less give an empty result.
    /// </summary>
    public double[] CalcSpectralDelta()
    {
        if (spectralCalib.Length <= 2)
        {
            return Array.Empty<double>();
        }

        double[] res = new double[spectralCalib.Length];
        int i = 0;

        // The first band uses a forward difference; for [400, 402, 406, 412] this gives 2.
        res[i++] = spectralCalib[1] - spectralCalib[0];

        // Inner bands use the central difference divided by 2: for the same input, (406-400)/2 = 3
        // and (412-402)/2 = 5.
        for (int x = 1; x < spectralCalib.Length - 1; x++)
        {
            res[i++] = (spectralCalib[x + 1] - spectralCalib[x - 1]) / 2;
        }

        // The last band uses a backward difference, 412-406 = 6, so the result is [2, 3, 5, 6],
        // the same length as the input.
        res[i++] = spectralCalib[spectralCalib.Length - 1] - spectralCalib[spectralCalib.Length - 2];

        return res;
    }

    /// <summary>
    /// Combines SF, integration time in seconds, aperture area and pixel area, and divides by
    /// Planck's constant times the speed of light.
    /// </summary>
    public double GetScalingComp()
    {
        double pixelArea = pixelSizeX * pixelSizeY;
        double intTimeSec = integrationtime / 1000000.0; // microsec to sec
        // The aperture area is apertureSize squared times pi, then multiplied by the pixel area
        // from pixelSizeX and pixelSizeY.
        double circArea = apertureSize * apertureSize * Math.PI * pixelArea;
        double cmToMeter = 1E-9;
        double hPlanck = 6.62607004E-34;
        double cSpeed = 2.99792458E+8;

        // With integrationtime 10000, intTimeSec is 0.01, and the denominator h times c is about
        // 1.986E-25.
        return SF * intTimeSec * circArea * cmToMeter / (hPlanck * cSpeed);
    }

    /// <summary>
    /// Maps a list of bad pixel indices to a list of BadPixels.
    /// </summary>
    public List<BadPixel> BadPixelMap => GetBadPixelMap(badPixels, nobp, (int)spatialSize, (int)spectralSize);
}
